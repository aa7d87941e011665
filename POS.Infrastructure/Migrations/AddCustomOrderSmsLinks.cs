/*
 * Extends short links and SMS routing to custom orders. It lets CustomerShortLinks.DocumentType
 * take 'Order' and maps eight ZB_ORDER_* template codes to the CUSTOM_ORDERS module. It also adds
 * three nonunique indexes for date-ordered reads over status events, payments and public
 * submissions. Up can run again without failing, because it reconciles rows that already exist and
 * skips indexes that are already there. Down undoes each piece but refuses while any 'Order' link
 * remains.
 */
using System; using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations
{
 [DbContext(typeof(PosDbContext)), Migration("20260917100000_AddCustomOrderSmsLinks")]
 public sealed class AddCustomOrderSmsLinks : Migration { protected override void Up(MigrationBuilder m){
// The old check constraint is found by searching check definitions for DocumentType, not by name,
// so whatever name an installation gave it is dropped through dynamic SQL with QUOTENAME before
// CK_CustomerShortLinks_Type is added. The mappings run as an UPDATE and then an INSERT filtered
// by NOT EXISTS, so a code already present gets its module corrected and a missing code is added.
// For example, an existing ZB_ORDER_QUOTE row under another module becomes CUSTOM_ORDERS instead
// of hitting the primary key.
m.Sql(@"-- Cloud-owned delivery/link configuration plus nonunique indexes; business row payloads are unchanged.
DECLARE @constraint sysname;
SELECT @constraint=name FROM sys.check_constraints
WHERE parent_object_id=OBJECT_ID('dbo.CustomerShortLinks') AND definition LIKE '%DocumentType%';
IF @constraint IS NOT NULL
BEGIN
 DECLARE @drop nvarchar(max)='ALTER TABLE dbo.CustomerShortLinks DROP CONSTRAINT '+QUOTENAME(@constraint);
 EXEC sys.sp_executesql @drop;
END;
ALTER TABLE dbo.CustomerShortLinks ADD CONSTRAINT CK_CustomerShortLinks_Type CHECK(DocumentType IN('Repair','Invoice','Order'));
-- Some earlier installations registered these template codes before this migration
-- was added to their migration history. Reconcile those rows instead of failing the
-- entire upgrade on the SmsEventModules primary key.
UPDATE target SET ModuleCode=source.ModuleCode
FROM dbo.SmsEventModules target
JOIN(VALUES
 ('ZB_ORDER_QUOTE','CUSTOM_ORDERS'),('ZB_ORDER_CONFIRMED','CUSTOM_ORDERS'),
 ('ZB_ORDER_PROOF','CUSTOM_ORDERS'),('ZB_ORDER_READY','CUSTOM_ORDERS'),
 ('ZB_ORDER_DISPATCHED','CUSTOM_ORDERS'),('ZB_ORDER_COMPLETED','CUSTOM_ORDERS'),
 ('ZB_ORDER_CANCELLED','CUSTOM_ORDERS'),('ZB_ORDER_PAYMENT','CUSTOM_ORDERS')
)source(TemplateCode,ModuleCode) ON source.TemplateCode=target.TemplateCode;
INSERT dbo.SmsEventModules(TemplateCode,ModuleCode)
SELECT source.TemplateCode,source.ModuleCode
FROM(VALUES
 ('ZB_ORDER_QUOTE','CUSTOM_ORDERS'),('ZB_ORDER_CONFIRMED','CUSTOM_ORDERS'),
 ('ZB_ORDER_PROOF','CUSTOM_ORDERS'),('ZB_ORDER_READY','CUSTOM_ORDERS'),
 ('ZB_ORDER_DISPATCHED','CUSTOM_ORDERS'),('ZB_ORDER_COMPLETED','CUSTOM_ORDERS'),
 ('ZB_ORDER_CANCELLED','CUSTOM_ORDERS'),('ZB_ORDER_PAYMENT','CUSTOM_ORDERS')
)source(TemplateCode,ModuleCode)
WHERE NOT EXISTS(SELECT 1 FROM dbo.SmsEventModules target WHERE target.TemplateCode=source.TemplateCode);
-- Nonunique read indexes do not change the replicated row payload or capture schema.
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('outlet.CustomOrderStatusEvents') AND name='IX_CustomOrderStatusEvents_SmsDate')
 CREATE INDEX IX_CustomOrderStatusEvents_SmsDate ON outlet.CustomOrderStatusEvents(ChangedAtUtc)
  INCLUDE(ClientTenantId,OutletId,CustomOrderId,ToStatus);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('outlet.CustomOrderPayments') AND name='IX_CustomOrderPayments_SmsDate')
 CREATE INDEX IX_CustomOrderPayments_SmsDate ON outlet.CustomOrderPayments(ReceivedAtUtc)
  INCLUDE(ClientTenantId,OutletId,CustomOrderId,Amount);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.CustomOrderPublicSubmissions') AND name='IX_CustomOrderPublicSubmissions_ScopeDate')
 CREATE INDEX IX_CustomOrderPublicSubmissions_ScopeDate ON dbo.CustomOrderPublicSubmissions(ClientTenantId,OutletId,CreatedAtUtc DESC);");
}
 /// <summary>
 /// Down throws 51000 while any link has DocumentType 'Order', since re-adding the narrower
 /// Repair/Invoice check would reject those rows. After that check, it deletes every mapping whose
 /// module is CUSTOM_ORDERS, drops the three indexes and restores the two-value constraint.
 /// </summary>
 protected override void Down(MigrationBuilder m){m.Sql(@"IF EXISTS(SELECT 1 FROM dbo.CustomerShortLinks WHERE DocumentType='Order')
 THROW 51000,'Custom order customer links exist. Retain this additive migration.',1;
DELETE dbo.SmsEventModules WHERE ModuleCode='CUSTOM_ORDERS';
DROP INDEX IX_CustomOrderStatusEvents_SmsDate ON outlet.CustomOrderStatusEvents;
DROP INDEX IX_CustomOrderPayments_SmsDate ON outlet.CustomOrderPayments;
DROP INDEX IX_CustomOrderPublicSubmissions_ScopeDate ON dbo.CustomOrderPublicSubmissions;
ALTER TABLE dbo.CustomerShortLinks DROP CONSTRAINT CK_CustomerShortLinks_Type;
ALTER TABLE dbo.CustomerShortLinks ADD CONSTRAINT CK_CustomerShortLinks_Type CHECK(DocumentType IN('Repair','Invoice'));");}
}}

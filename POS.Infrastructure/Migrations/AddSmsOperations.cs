/*
 * Adds per-template SMS preferences, plan and client spending limits, per-message usage
 * reservations, an audit log and delivery receipts, and extends SmsOutbox with provider, retry and
 * test columns. The outbox gate now calls fn_SmsMessageAllowed, which adds a preference check on
 * top of fn_SmsAllowed. A preference trigger suppresses queued messages when a template is
 * switched off. Generated triggers log each SMS on/off change to SmsAudit, and Down undoes all of
 * this in dependency order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260908110000_AddSmsOperations")]
public sealed class AddSmsOperations : Migration
{
 protected override void Up(MigrationBuilder m)
 {
 // OutletId 0 in SmsPreferences means the preference covers every outlet of the client. A
 // reservation is keyed by its outbox row, so each message reserves once. The INCLUDE columns let
 // monthly totals per tenant be summed from the index alone. The new outbox columns get defaults
 // so existing rows are filled.
 m.Sql("""
CREATE TABLE dbo.SmsPreferences(ClientTenantId int NOT NULL REFERENCES dbo.ClientTenants(Id),OutletId int NOT NULL DEFAULT(0),
 TemplateCode nvarchar(80) NOT NULL,Enabled bit NOT NULL,PRIMARY KEY(ClientTenantId,OutletId,TemplateCode));
CREATE TABLE dbo.SmsPlanLimits(PlanCode nvarchar(40) NOT NULL PRIMARY KEY REFERENCES dbo.SubscriptionPlans(Code),
 MonthlySegments int NOT NULL CHECK(MonthlySegments>=0),SegmentPrice decimal(18,4) NULL CHECK(SegmentPrice>=0));
CREATE TABLE dbo.SmsClientBudgets(ClientTenantId int NOT NULL PRIMARY KEY REFERENCES dbo.ClientTenants(Id),
 MonthlySpendLimit decimal(18,4) NOT NULL CHECK(MonthlySpendLimit>=0));
CREATE TABLE dbo.SmsUsageReservations(OutboxId bigint NOT NULL PRIMARY KEY REFERENCES dbo.SmsOutbox(Id),ClientTenantId int NOT NULL,
 MonthStart date NOT NULL,Segments int NOT NULL,ReservedCost decimal(18,4) NOT NULL);
CREATE INDEX IX_SmsUsage_TenantMonth ON dbo.SmsUsageReservations(ClientTenantId,MonthStart) INCLUDE(Segments,ReservedCost);
CREATE TABLE dbo.SmsAudit(Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,Actor nvarchar(180) NOT NULL,
 Action nvarchar(100) NOT NULL,Detail nvarchar(2000) NOT NULL,CreatedAt datetime2 NOT NULL DEFAULT(SYSUTCDATETIME()));
CREATE INDEX IX_SmsAudit_Tenant ON dbo.SmsAudit(ClientTenantId,Id);
ALTER TABLE dbo.SmsOutbox ADD ProviderReference nvarchar(160) NOT NULL DEFAULT(''),RetryNumber int NOT NULL DEFAULT(0),
 ParentId bigint NULL,IsTest bit NOT NULL DEFAULT(0);
""", suppressTransaction: false);
 // The retry index lets an outbox row be the parent of at most one retry. ProviderReference is
 // unique only when non-empty, so rows that kept the default '' do not collide. A receipt
 // repeating an existing EventId fails on the primary key.
 m.Sql("""
CREATE UNIQUE INDEX UX_SmsOutbox_RetryParent ON dbo.SmsOutbox(ParentId) WHERE ParentId IS NOT NULL;
CREATE UNIQUE INDEX IX_SmsOutbox_Provider ON dbo.SmsOutbox(ProviderReference) WHERE ProviderReference<>'';
CREATE TABLE dbo.SmsDeliveryReceipts(EventId nvarchar(160) NOT NULL PRIMARY KEY,ProviderReference nvarchar(160) NOT NULL,
 Status nvarchar(40) NOT NULL,ReasonCode nvarchar(60) NOT NULL,ReceivedAt datetime2 NOT NULL DEFAULT(SYSUTCDATETIME()));
CREATE INDEX IX_SmsReceipts_Provider ON dbo.SmsDeliveryReceipts(ProviderReference,Status,ReceivedAt) INCLUDE(ReasonCode);
""", suppressTransaction: false);
 // CREATE FUNCTION must be first in its batch, hence a separate call. A missing preference row
 // counts as enabled. A null outlet becomes 0, so only client-wide rows apply. For client 5,
 // outlet 3, a disabled row (5,0,code) blocks every outlet, while (5,3,code) blocks only outlet 3.
 m.Sql("""
CREATE FUNCTION dbo.fn_SmsMessageAllowed(@Tenant int,@Outlet int,@Code nvarchar(80)) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsAllowed(@Tenant,@Outlet)=0 RETURN 0;
 IF EXISTS(SELECT 1 FROM dbo.SmsPreferences WHERE ClientTenantId=@Tenant AND TemplateCode=@Code
 AND OutletId IN(0,COALESCE(@Outlet,0)) AND Enabled=0) RETURN 0;
 RETURN 1;
END
""", suppressTransaction: false);
 // The row is still inserted and then marked Suppressed with its SecretPayload cleared, rather
 // than being rejected.
 m.Sql("""
ALTER TRIGGER dbo.tr_SmsOutbox_ServiceGate ON dbo.SmsOutbox AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 UPDATE q SET Status='Suppressed',SecretPayload=NULL,Detail='SMS is disabled by service or message preferences.'
 FROM dbo.SmsOutbox q JOIN inserted i ON i.Id=q.Id WHERE dbo.fn_SmsMessageAllowed(i.ClientTenantId,i.OutletId,i.TemplateCode)=0;
END
""", suppressTransaction: false);
 // Only disabling acts: queued Pending or 'Awaiting configuration' rows for that client and
 // template are suppressed, and an OutletId of 0 matches all outlets. Re-enabling restores
 // nothing.
 m.Sql("""
CREATE TRIGGER dbo.tr_SmsPreferences_Cancel ON dbo.SmsPreferences AFTER INSERT,UPDATE AS
BEGIN
 SET NOCOUNT ON;
 UPDATE q SET Status='Suppressed',SecretPayload=NULL,Detail='Message preference was disabled before delivery.'
 FROM dbo.SmsOutbox q JOIN inserted i ON i.ClientTenantId=q.ClientTenantId AND i.TemplateCode=q.TemplateCode
 WHERE i.Enabled=0 AND (i.OutletId=0 OR i.OutletId=q.OutletId) AND q.Status IN('Awaiting configuration','Pending');
END
""", suppressTransaction: false);
 // Generates one audit trigger per table; they differ in join key, flag column, filter and message
 // prefix.
 foreach(string t in new[]{"TenantFeatures","OutletSmsSettings"})
 {
 string join=t=="TenantFeatures"?"i.ClientTenantId=d.ClientTenantId AND i.FeatureCode=d.FeatureCode":"i.OutletId=d.OutletId";
 string column=t=="TenantFeatures"?"IsEnabled":"Enabled";
 // The trailing AND chains onto the change test, while for outlets it is empty so every changed
 // row is logged.
 string where=t=="TenantFeatures"?"i.FeatureCode='SMS_NOTIFICATIONS' AND":"";
 string subject=t=="TenantFeatures"?"'Client SMS: '":"CONCAT('Outlet ',i.OutletId,' SMS: ')";
 // On insert, d is null, so each new row is logged. On update, only rows whose flag changed are
 // logged. The actor comes from SESSION_CONTEXT 'SmsActor', else 'System'. For example, outlet 7
 // going from 0 to 1 logs 'Outlet 7 SMS: enabled'.
 m.Sql($"""
CREATE TRIGGER dbo.tr_{t}_SmsAudit ON dbo.{t} AFTER INSERT,UPDATE AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsAudit(ClientTenantId,Actor,Action,Detail)
 SELECT i.ClientTenantId,COALESCE(CONVERT(nvarchar(180),SESSION_CONTEXT(N'SmsActor')),'System'),'Service choices',
 CONCAT({subject},CASE WHEN i.{column}=1 THEN 'enabled' ELSE 'disabled' END)
 FROM inserted i LEFT JOIN deleted d ON {join}
 WHERE {where} (d.{column} IS NULL OR i.{column}<>d.{column});
END
""", suppressTransaction:false);
 }
 // The FULL JOIN also catches deletes, with a missing IsIncluded read as 0. Deleting an included
 // row logs 'excluded', and deleting an excluded row logs nothing. ClientTenantId 0 marks an entry
 // not tied to any client.
 m.Sql("""
CREATE TRIGGER dbo.tr_SubscriptionPlanFeatures_SmsAudit ON dbo.SubscriptionPlanFeatures AFTER INSERT,UPDATE,DELETE AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsAudit(ClientTenantId,Actor,Action,Detail)
 SELECT 0,COALESCE(CONVERT(nvarchar(180),SESSION_CONTEXT(N'SmsActor')),'System'),'Plan SMS entitlement',
 CONCAT(COALESCE(i.PlanCode,d.PlanCode),': ',CASE WHEN COALESCE(i.IsIncluded,0)=1 THEN 'included' ELSE 'excluded' END)
 FROM inserted i FULL JOIN deleted d ON i.PlanCode=d.PlanCode AND i.FeatureCode=d.FeatureCode
 WHERE COALESCE(i.FeatureCode,d.FeatureCode)='SMS_NOTIFICATIONS' AND COALESCE(i.IsIncluded,0)<>COALESCE(d.IsIncluded,0);
END
""", suppressTransaction:false);
 }
 protected override void Down(MigrationBuilder m)
 {
 m.Sql("DROP TRIGGER dbo.tr_TenantFeatures_SmsAudit;DROP TRIGGER dbo.tr_OutletSmsSettings_SmsAudit;DROP TRIGGER dbo.tr_SubscriptionPlanFeatures_SmsAudit;DROP TRIGGER dbo.tr_SmsPreferences_Cancel;");
 // Restores the gate to fn_SmsAllowed alone before fn_SmsMessageAllowed, which it would call, is
 // dropped.
 m.Sql("""
ALTER TRIGGER dbo.tr_SmsOutbox_ServiceGate ON dbo.SmsOutbox AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 UPDATE q SET Status='Suppressed',SecretPayload=NULL,Detail='SMS is disabled for this client, outlet or subscription.'
 FROM dbo.SmsOutbox q JOIN inserted i ON i.Id=q.Id WHERE dbo.fn_SmsAllowed(i.ClientTenantId,i.OutletId)=0;
END
""", suppressTransaction: false);
 // The defaults added in Up have generated names, so they are found in sys.default_constraints and
 // dropped by dynamic SQL before DROP COLUMN, which fails while a default is bound. ParentId has
 // no default and is left out of that lookup.
 m.Sql("DROP FUNCTION dbo.fn_SmsMessageAllowed;DROP TABLE dbo.SmsPreferences,dbo.SmsPlanLimits,dbo.SmsClientBudgets,dbo.SmsUsageReservations,dbo.SmsAudit,dbo.SmsDeliveryReceipts;DROP INDEX UX_SmsOutbox_RetryParent ON dbo.SmsOutbox;DROP INDEX IX_SmsOutbox_Provider ON dbo.SmsOutbox;DECLARE @sql nvarchar(max)='';SELECT @sql+=N'ALTER TABLE dbo.SmsOutbox DROP CONSTRAINT '+QUOTENAME(d.name)+N';' FROM sys.default_constraints d JOIN sys.columns c ON c.default_object_id=d.object_id WHERE d.parent_object_id=OBJECT_ID('dbo.SmsOutbox') AND c.name IN('ProviderReference','RetryNumber','IsTest');EXEC sp_executesql @sql;ALTER TABLE dbo.SmsOutbox DROP COLUMN ProviderReference,RetryNumber,ParentId,IsTest;");
 }
}

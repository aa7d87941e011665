/*
 * Defines the custom order studio schema. An outlet.CustomOrders row owns lines, attachments,
 * payments, status events, production tasks, account entries and commands. Each of these child
 * tables references the order by order id, tenant and outlet together, so a child row cannot point
 * at an order under a different tenant or outlet. Per-outlet booking channels and the public
 * submissions they receive sit in dbo, and submissions are deduplicated per channel by request
 * hash. Down's tenant loop visits all tenants, while Up's enables the features only for tenants
 * whose business profile is BAKERY.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

/// <summary>
/// Schema migration that adds the custom order studio tables and grants the new permissions, roles
/// and features. Everything is done in raw SQL in a single batch string.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260913120000_AddCustomOrderStudio")]
public sealed class AddCustomOrderStudio : Migration
{
    /// <summary>
    /// Creates the tables, then seeds permissions, roles, plan features and bakery tenant features.
    /// Each seed step skips rows that already exist, so running it again adds no duplicates.
    /// </summary>
    protected override void Up(MigrationBuilder m)
    {
        // CREATE SCHEMA runs through EXEC because SQL Server requires it to be alone in its batch.
        // The filtered index lets any number of orders have no SourceSubmissionId but allows only
        // one order per submission within an outlet. The CommandId indexes stop a repeated command
        // from recording a second payment, or a second entry with the same account code and type.
        // OWNER and MANAGER get all eight customorders codes, CASHIER three, CAKE_ARTIST two and
        // DELIVERY_RIDER one. A rerun finds each pair present and adds none. Every subscription
        // plan gets both features, and the caller's tenant is restored whether the loop finishes
        // or fails.
        m.Sql(@"IF SCHEMA_ID(N'outlet') IS NULL EXEC(N'CREATE SCHEMA outlet');

CREATE TABLE outlet.CustomOrders(
 Id uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL, SourceSubmissionId uniqueidentifier NULL, CustomerToken uniqueidentifier NOT NULL,
 OrderNumber nvarchar(40) NOT NULL, Source nvarchar(30) NOT NULL, Status nvarchar(30) NOT NULL,
 CustomerName nvarchar(160) NOT NULL, Mobile nvarchar(30) NOT NULL, Email nvarchar(254) NOT NULL,
 Occasion nvarchar(80) NOT NULL, DesignTitle nvarchar(200) NOT NULL, Flavour nvarchar(120) NOT NULL,
 Shape nvarchar(80) NOT NULL, Finish nvarchar(100) NOT NULL, ColourPalette nvarchar(160) NOT NULL,
 DietaryNotes nvarchar(500) NOT NULL, CakeMessage nvarchar(300) NOT NULL, InternalNotes nvarchar(1000) NOT NULL,
 WeightKg decimal(10,3) NOT NULL, Servings int NOT NULL, PromiseAtUtc datetime2 NOT NULL,
 FulfilmentType nvarchar(30) NOT NULL, DeliveryRecipient nvarchar(160) NOT NULL, DeliveryMobile nvarchar(30) NOT NULL,
 DeliveryAddressLine1 nvarchar(250) NOT NULL, DeliveryAddressLine2 nvarchar(250) NOT NULL, DeliveryLandmark nvarchar(160) NOT NULL,
 DeliveryCity nvarchar(120) NOT NULL, DeliveryPostalCode nvarchar(20) NOT NULL, DeliveryDistanceKm decimal(18,2) NOT NULL,
 DeliveryFee decimal(18,2) NOT NULL, DeliveryWindow nvarchar(80) NOT NULL, DeliveryInstructions nvarchar(500) NOT NULL,
 DeliveryPartner nvarchar(120) NOT NULL, DeliveryTrackingReference nvarchar(120) NOT NULL,
 Subtotal decimal(18,2) NOT NULL, DiscountAmount decimal(18,2) NOT NULL, TaxAmount decimal(18,2) NOT NULL,
 TotalAmount decimal(18,2) NOT NULL, AdvanceRequired decimal(18,2) NOT NULL, PaidAmount decimal(18,2) NOT NULL,
 EstimatedCost decimal(18,2) NOT NULL, AssignedTo nvarchar(160) NOT NULL, ProofStatus nvarchar(30) NOT NULL,
 CreatedBy nvarchar(160) NOT NULL, CreatedAtUtc datetime2 NOT NULL, UpdatedAtUtc datetime2 NOT NULL,
 ConfirmedAtUtc datetime2 NULL, CompletedAtUtc datetime2 NULL, InvoiceCommandId uniqueidentifier NULL, InvoiceId int NULL, InvoiceNumber nvarchar(60) NOT NULL,
 CONSTRAINT PK_CustomOrders PRIMARY KEY(Id),
 CONSTRAINT AK_CustomOrders_Scope UNIQUE(Id,ClientTenantId,OutletId)
);
CREATE UNIQUE INDEX UX_CustomOrders_Number ON outlet.CustomOrders(ClientTenantId,OutletId,OrderNumber);
CREATE UNIQUE INDEX UX_CustomOrders_SourceSubmission ON outlet.CustomOrders(ClientTenantId,OutletId,SourceSubmissionId) WHERE SourceSubmissionId IS NOT NULL;
CREATE UNIQUE INDEX UX_CustomOrders_CustomerToken ON outlet.CustomOrders(CustomerToken);

CREATE TABLE outlet.CustomOrderLines(
 Id uniqueidentifier NOT NULL, CustomOrderId uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL,
 ProductId int NULL, ProductVariantId int NULL, Description nvarchar(300) NOT NULL, Quantity decimal(18,3) NOT NULL, UnitPrice decimal(18,2) NOT NULL,
 TaxRate decimal(9,4) NOT NULL, LineTotal decimal(18,2) NOT NULL, SortOrder int NOT NULL,
 CONSTRAINT PK_CustomOrderLines PRIMARY KEY(Id), CONSTRAINT FK_CustomOrderLines_Order FOREIGN KEY(CustomOrderId,ClientTenantId,OutletId) REFERENCES outlet.CustomOrders(Id,ClientTenantId,OutletId)
);
CREATE TABLE outlet.CustomOrderAttachments(
 Id uniqueidentifier NOT NULL, CustomOrderId uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL,
 Kind nvarchar(30) NOT NULL, StorageKey nvarchar(500) NOT NULL, FileName nvarchar(260) NOT NULL,
 ContentType nvarchar(120) NOT NULL, Sha256 char(64) NOT NULL, SizeBytes bigint NOT NULL, ContentBase64 nvarchar(max) NOT NULL, CreatedAtUtc datetime2 NOT NULL,
 CONSTRAINT PK_CustomOrderAttachments PRIMARY KEY(Id), CONSTRAINT FK_CustomOrderAttachments_Order FOREIGN KEY(CustomOrderId,ClientTenantId,OutletId) REFERENCES outlet.CustomOrders(Id,ClientTenantId,OutletId)
);
CREATE TABLE outlet.CustomOrderPayments(
 Id uniqueidentifier NOT NULL, CustomOrderId uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL,
 CommandId uniqueidentifier NOT NULL, Amount decimal(18,2) NOT NULL, Method nvarchar(40) NOT NULL,
 Reference nvarchar(160) NOT NULL, Kind nvarchar(30) NOT NULL, ReceivedAtUtc datetime2 NOT NULL, ReceivedBy nvarchar(160) NOT NULL,
 CONSTRAINT PK_CustomOrderPayments PRIMARY KEY(Id), CONSTRAINT FK_CustomOrderPayments_Order FOREIGN KEY(CustomOrderId,ClientTenantId,OutletId) REFERENCES outlet.CustomOrders(Id,ClientTenantId,OutletId)
);
CREATE UNIQUE INDEX UX_CustomOrderPayments_Command ON outlet.CustomOrderPayments(ClientTenantId,OutletId,CommandId);
CREATE TABLE outlet.CustomOrderStatusEvents(
 Id uniqueidentifier NOT NULL, CustomOrderId uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL,
 FromStatus nvarchar(30) NOT NULL, ToStatus nvarchar(30) NOT NULL, Note nvarchar(500) NOT NULL,
 ChangedBy nvarchar(160) NOT NULL, ChangedAtUtc datetime2 NOT NULL,
 CONSTRAINT PK_CustomOrderStatusEvents PRIMARY KEY(Id), CONSTRAINT FK_CustomOrderStatusEvents_Order FOREIGN KEY(CustomOrderId,ClientTenantId,OutletId) REFERENCES outlet.CustomOrders(Id,ClientTenantId,OutletId)
);
CREATE TABLE outlet.CustomOrderProductionTasks(
 Id uniqueidentifier NOT NULL, CustomOrderId uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL,
 Stage nvarchar(30) NOT NULL, Title nvarchar(200) NOT NULL, AssignedTo nvarchar(160) NOT NULL,
 Status nvarchar(30) NOT NULL, Sequence int NOT NULL, DueAtUtc datetime2 NULL, CompletedAtUtc datetime2 NULL,
 CONSTRAINT PK_CustomOrderProductionTasks PRIMARY KEY(Id), CONSTRAINT FK_CustomOrderProductionTasks_Order FOREIGN KEY(CustomOrderId,ClientTenantId,OutletId) REFERENCES outlet.CustomOrders(Id,ClientTenantId,OutletId)
);
CREATE TABLE outlet.CustomOrderAccountEntries(
 Id uniqueidentifier NOT NULL, CustomOrderId uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL,
 CommandId uniqueidentifier NOT NULL, EntryType nvarchar(40) NOT NULL, AccountCode nvarchar(60) NOT NULL,
 Debit decimal(18,2) NOT NULL, Credit decimal(18,2) NOT NULL, PaymentMethod nvarchar(40) NOT NULL, PostedAtUtc datetime2 NOT NULL,
 CONSTRAINT PK_CustomOrderAccountEntries PRIMARY KEY(Id), CONSTRAINT FK_CustomOrderAccountEntries_Order FOREIGN KEY(CustomOrderId,ClientTenantId,OutletId) REFERENCES outlet.CustomOrders(Id,ClientTenantId,OutletId)
);
CREATE UNIQUE INDEX UX_CustomOrderAccountEntries_CommandAccount ON outlet.CustomOrderAccountEntries(ClientTenantId,OutletId,CommandId,AccountCode,EntryType);
CREATE TABLE outlet.CustomOrderCommands(
 Id uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL, CustomOrderId uniqueidentifier NOT NULL,
 Kind nvarchar(40) NOT NULL, RequestHash char(64) NOT NULL, AppliedAtUtc datetime2 NOT NULL,
 CONSTRAINT PK_CustomOrderCommands PRIMARY KEY(Id), CONSTRAINT FK_CustomOrderCommands_Order FOREIGN KEY(CustomOrderId,ClientTenantId,OutletId) REFERENCES outlet.CustomOrders(Id,ClientTenantId,OutletId)
);

CREATE TABLE dbo.CustomOrderBookingChannels(
 Id uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL, DisplayName nvarchar(160) NOT NULL,
 IsActive bit NOT NULL, MinimumLeadHours int NOT NULL, MinimumAdvancePercent decimal(5,2) NOT NULL,
 FreeDeliveryRadiusKm decimal(10,2) NOT NULL, DeliveryFeePerKm decimal(18,2) NOT NULL, DailyCapacity int NOT NULL,
 AllowPickup bit NOT NULL, AllowHomeDelivery bit NOT NULL, ProofApprovalRequired bit NOT NULL,
 BrandProfileReady bit NOT NULL, OrderingRulesReady bit NOT NULL, DeliveryReady bit NOT NULL, PaymentsReady bit NOT NULL,
 TeamPermissionsReady bit NOT NULL, NotificationsReady bit NOT NULL, TestOrderReady bit NOT NULL, DefaultProductId int NULL, UpdatedAtUtc datetime2 NOT NULL,
 CONSTRAINT PK_CustomOrderBookingChannels PRIMARY KEY(Id), CONSTRAINT FK_CustomOrderBookingChannels_Outlets FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
 CONSTRAINT UX_CustomOrderBookingChannels_Scope UNIQUE(ClientTenantId,OutletId)
);
CREATE TABLE dbo.CustomOrderPublicSubmissions(
 Id uniqueidentifier NOT NULL, BookingChannelId uniqueidentifier NOT NULL, ClientTenantId int NOT NULL, OutletId int NOT NULL,
 RequestHash char(64) NOT NULL, PayloadJson nvarchar(max) NOT NULL, Status nvarchar(30) NOT NULL,
 CreatedAtUtc datetime2 NOT NULL, ImportedAtUtc datetime2 NULL,
 CONSTRAINT PK_CustomOrderPublicSubmissions PRIMARY KEY(Id),
 CONSTRAINT FK_CustomOrderPublicSubmissions_Channel FOREIGN KEY(BookingChannelId) REFERENCES dbo.CustomOrderBookingChannels(Id),
 CONSTRAINT UX_CustomOrderPublicSubmissions_Dedupe UNIQUE(BookingChannelId,RequestHash)
);

DECLARE @Permissions TABLE(Code nvarchar(120),Name nvarchar(150),GroupName nvarchar(100),Description nvarchar(300),DisplayOrder int);
INSERT @Permissions VALUES
(N'customorders.view',N'View custom orders',N'Custom orders',N'View briefs, production, delivery and balances.',660),
(N'customorders.create',N'Create custom orders',N'Custom orders',N'Capture counter, phone and customer-link orders.',661),
(N'customorders.quote',N'Quote custom orders',N'Custom orders',N'Price and confirm custom orders.',662),
(N'customorders.production',N'Manage production',N'Custom orders',N'Assign and complete kitchen stages.',663),
(N'customorders.payment',N'Collect custom-order payments',N'Custom orders',N'Record advances and final payments.',664),
(N'customorders.delivery',N'Manage delivery',N'Custom orders',N'Plan dispatch, tracking and proof of delivery.',665),
(N'customorders.reports',N'View custom-order reports',N'Custom orders',N'View sales, receivables, margin and delivery reports.',666),
(N'customorders.settings',N'Manage custom-order settings',N'Custom orders',N'Configure booking, capacity, delivery and onboarding.',667);
INSERT dbo.Permissions(Code,Name,GroupName,Description,IsActive,DisplayOrder)
SELECT p.Code,p.Name,p.GroupName,p.Description,1,p.DisplayOrder FROM @Permissions p WHERE NOT EXISTS(SELECT 1 FROM dbo.Permissions x WHERE x.Code=p.Code);
MERGE dbo.Roles t USING(VALUES
(N'CAKE_ARTIST',N'Cake Artist',N'Works from approved briefs and updates production stages.'),
(N'DELIVERY_RIDER',N'Delivery Rider',N'Handles assigned dispatch and proof of delivery.')) s(Code,Name,Description)
ON t.Code=s.Code WHEN MATCHED THEN UPDATE SET Name=s.Name,Description=s.Description,IsActive=1,UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsSystem,IsActive,CreatedAt) VALUES(s.Code,s.Name,s.Description,1,1,SYSUTCDATETIME());
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p
WHERE ((r.Code IN(N'OWNER',N'MANAGER') AND p.Code LIKE N'customorders.%')
 OR (r.Code=N'CASHIER' AND p.Code IN(N'customorders.view',N'customorders.create',N'customorders.payment')))
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions x WHERE x.RoleId=r.Id AND x.PermissionId=p.Id);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p
WHERE ((r.Code=N'CAKE_ARTIST' AND p.Code IN(N'customorders.view',N'customorders.production'))
 OR (r.Code=N'DELIVERY_RIDER' AND p.Code=N'customorders.delivery'))
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions x WHERE x.RoleId=r.Id AND x.PermissionId=p.Id);
MERGE dbo.FeatureDefinitions t USING(VALUES(N'CUSTOM_ORDERS',N'Custom Order Studio',N'Quotes, proof approval, production, payments and fulfilment.'),(N'NAV_CUSTOM_ORDERS',N'Page · Custom Orders',N'GaldaNo Custom Order Studio workspace.'))s(Code,Name,Description)
ON t.Code=s.Code WHEN MATCHED THEN UPDATE SET Name=s.Name,Description=s.Description,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive) VALUES(s.Code,s.Name,s.Description,0,1);
INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded)
SELECT p.Code,f.Code,1 FROM dbo.SubscriptionPlans p CROSS JOIN dbo.FeatureDefinitions f WHERE f.Code IN(N'CUSTOM_ORDERS',N'NAV_CUSTOM_ORDERS') AND NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures x WHERE x.PlanCode=p.Code AND x.FeatureCode=f.Code);
-- A production upgrade starts without tenant context. Seed one tenant at a
-- time so both the RLS filter (including NOT EXISTS) and block predicate apply.
DECLARE @PreviousCustomOrderTenant sql_variant=SESSION_CONTEXT(N'ClientTenantId');
DECLARE @CustomOrderTenant int;
DECLARE custom_order_tenants CURSOR LOCAL FAST_FORWARD FOR
 SELECT Id FROM dbo.ClientTenants WHERE BusinessProfileCode=N'BAKERY';
BEGIN TRY
 OPEN custom_order_tenants;
 FETCH NEXT FROM custom_order_tenants INTO @CustomOrderTenant;
 WHILE @@FETCH_STATUS=0
 BEGIN
  EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@CustomOrderTenant;
  INSERT dbo.TenantFeatures(ClientTenantId,FeatureCode,IsEnabled)
  SELECT @CustomOrderTenant,f.Code,1 FROM dbo.FeatureDefinitions f
  WHERE f.Code IN(N'CUSTOM_ORDERS',N'NAV_CUSTOM_ORDERS')
   AND NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures x WHERE x.ClientTenantId=@CustomOrderTenant AND x.FeatureCode=f.Code);
  FETCH NEXT FROM custom_order_tenants INTO @CustomOrderTenant;
 END;
 CLOSE custom_order_tenants;
 DEALLOCATE custom_order_tenants;
 EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@PreviousCustomOrderTenant;
END TRY
BEGIN CATCH
 IF CURSOR_STATUS('local','custom_order_tenants')>=0 CLOSE custom_order_tenants;
 IF CURSOR_STATUS('local','custom_order_tenants')>=-1 DEALLOCATE custom_order_tenants;
 EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@PreviousCustomOrderTenant;
 THROW;
END CATCH;");
    }

    /// <summary>
    /// Removes the studio tables, then the permission, plan and tenant feature seeds.
    /// </summary>
    protected override void Down(MigrationBuilder m)
    {
        // Drop order follows the foreign keys. Submissions go before channels, and every child
        // table goes before outlet.CustomOrders, because SQL Server refuses to drop a table that
        // another table still references. RolePermissions rows are deleted before Permissions, and
        // tenant and plan feature rows before FeatureDefinitions, for the same reason.
        m.Sql(@"DROP TABLE IF EXISTS dbo.CustomOrderPublicSubmissions;
DROP TABLE IF EXISTS dbo.CustomOrderBookingChannels;
DROP TABLE IF EXISTS outlet.CustomOrderCommands;
DROP TABLE IF EXISTS outlet.CustomOrderAccountEntries;
DROP TABLE IF EXISTS outlet.CustomOrderProductionTasks;
DROP TABLE IF EXISTS outlet.CustomOrderStatusEvents;
DROP TABLE IF EXISTS outlet.CustomOrderPayments;
DROP TABLE IF EXISTS outlet.CustomOrderAttachments;
DROP TABLE IF EXISTS outlet.CustomOrderLines;
DROP TABLE IF EXISTS outlet.CustomOrders;
DELETE dbo.RolePermissions WHERE PermissionId IN(SELECT Id FROM dbo.Permissions WHERE Code LIKE N'customorders.%');
DELETE dbo.Permissions WHERE Code LIKE N'customorders.%';
-- Without tenant context the RLS filter hides tenant feature rows, so remove
-- them one tenant at a time.
DECLARE @PreviousCustomOrderTenant sql_variant=SESSION_CONTEXT(N'ClientTenantId');
DECLARE @CustomOrderTenant int;
DECLARE custom_order_tenants CURSOR LOCAL FAST_FORWARD FOR
 SELECT Id FROM dbo.ClientTenants;
BEGIN TRY
 OPEN custom_order_tenants;
 FETCH NEXT FROM custom_order_tenants INTO @CustomOrderTenant;
 WHILE @@FETCH_STATUS=0
 BEGIN
  EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@CustomOrderTenant;
  DELETE dbo.TenantFeatures WHERE ClientTenantId=@CustomOrderTenant AND FeatureCode IN(N'CUSTOM_ORDERS',N'NAV_CUSTOM_ORDERS');
  FETCH NEXT FROM custom_order_tenants INTO @CustomOrderTenant;
 END;
 CLOSE custom_order_tenants;
 DEALLOCATE custom_order_tenants;
 EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@PreviousCustomOrderTenant;
END TRY
BEGIN CATCH
 IF CURSOR_STATUS('local','custom_order_tenants')>=0 CLOSE custom_order_tenants;
 IF CURSOR_STATUS('local','custom_order_tenants')>=-1 DEALLOCATE custom_order_tenants;
 EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@PreviousCustomOrderTenant;
 THROW;
END CATCH;
DELETE dbo.SubscriptionPlanFeatures WHERE FeatureCode IN(N'CUSTOM_ORDERS',N'NAV_CUSTOM_ORDERS');
DELETE dbo.FeatureDefinitions WHERE Code IN(N'CUSTOM_ORDERS',N'NAV_CUSTOM_ORDERS');");
    }
}

/*
 * Adds a plan catalogue, billing and cancellation fields on tenant subscriptions, and a
 * subscription event log. It also widens the rule that a tenant has at most one current
 * subscription. Up runs two batches: the first creates and seeds the plans and adds the columns,
 * and the second backfills, deduplicates and rebuilds the index. Down restores the narrower index,
 * detaches the security predicates, and drops the plan and event tables. It keeps the added
 * subscription columns and leaves any rows cancelled during Up unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260723213000_ProductionSubscriptionLifecycle")]
    public class ProductionSubscriptionLifecycle : Migration
    {
        /// <summary>
        /// The backfill runs in a second batch because SQL Server compiles each batch whole.
        /// Statements that name BillingCycle or MaxDevicesPerOutlet could fail to compile in the
        /// same batch that adds those columns.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // On a match, MERGE refreshes the name, description, limits and display order only.
            // Prices, currency and IsActive already in the table are kept. Only TRIAL is seeded
            // with prices of 0; the other plans get NULL prices. The new NOT NULL columns use
            // named defaults, so existing rows get BillingCycle Trial, MaxDevicesPerOutlet 2 and
            // Version 1.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.SubscriptionPlans', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SubscriptionPlans
    (
        Code nvarchar(40) NOT NULL CONSTRAINT PK_SubscriptionPlans PRIMARY KEY,
        Name nvarchar(80) NOT NULL,
        Description nvarchar(300) NOT NULL CONSTRAINT DF_SubscriptionPlans_Description DEFAULT N'',
        MonthlyPrice decimal(18,2) NULL,
        AnnualPrice decimal(18,2) NULL,
        Currency nvarchar(3) NOT NULL CONSTRAINT DF_SubscriptionPlans_Currency DEFAULT N'INR',
        MaxOutlets int NOT NULL,
        MaxUsers int NOT NULL,
        MaxDevicesPerOutlet int NOT NULL CONSTRAINT DF_SubscriptionPlans_MaxDevices DEFAULT 2,
        IsActive bit NOT NULL CONSTRAINT DF_SubscriptionPlans_Active DEFAULT 1,
        DisplayOrder int NOT NULL CONSTRAINT DF_SubscriptionPlans_Order DEFAULT 0,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_SubscriptionPlans_Created DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_SubscriptionPlans_Updated DEFAULT SYSUTCDATETIME()
    );
END;

MERGE dbo.SubscriptionPlans AS target
USING (VALUES
 (N'TRIAL',N'Free trial',N'Evaluate GaldaNo with one outlet and a small team.',0,0,N'INR',1,5,2,1,10),
 (N'STARTER',N'Starter',N'Billing, GST and inventory for a single outlet.',NULL,NULL,N'INR',1,10,3,1,20),
 (N'BUSINESS',N'Business',N'Multi-outlet operations, controls and reporting.',NULL,NULL,N'INR',5,50,5,1,30),
 (N'ENTERPRISE',N'Enterprise',N'Custom capacity, rollout and support for larger businesses.',NULL,NULL,N'INR',100,1000,20,1,40)
) source(Code,Name,Description,MonthlyPrice,AnnualPrice,Currency,MaxOutlets,MaxUsers,MaxDevicesPerOutlet,IsActive,DisplayOrder)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,MaxOutlets=source.MaxOutlets,
 MaxUsers=source.MaxUsers,MaxDevicesPerOutlet=source.MaxDevicesPerOutlet,DisplayOrder=source.DisplayOrder,UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,MonthlyPrice,AnnualPrice,Currency,MaxOutlets,MaxUsers,MaxDevicesPerOutlet,IsActive,DisplayOrder)
 VALUES(source.Code,source.Name,source.Description,source.MonthlyPrice,source.AnnualPrice,source.Currency,source.MaxOutlets,source.MaxUsers,source.MaxDevicesPerOutlet,source.IsActive,source.DisplayOrder);

IF COL_LENGTH(N'dbo.TenantSubscriptions', N'BillingCycle') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD BillingCycle nvarchar(20) NOT NULL CONSTRAINT DF_TenantSubscriptions_BillingCycle DEFAULT N'Trial';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'Amount') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD Amount decimal(18,2) NULL;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'Currency') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD Currency nvarchar(3) NOT NULL CONSTRAINT DF_TenantSubscriptions_Currency DEFAULT N'INR';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'GraceEndsAt') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD GraceEndsAt datetime2 NULL;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'AutoRenew') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD AutoRenew bit NOT NULL CONSTRAINT DF_TenantSubscriptions_AutoRenew DEFAULT 0;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'CancelAtPeriodEnd') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD CancelAtPeriodEnd bit NOT NULL CONSTRAINT DF_TenantSubscriptions_CancelAtEnd DEFAULT 0;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'CancelledAt') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD CancelledAt datetime2 NULL;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'CancellationReason') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD CancellationReason nvarchar(500) NOT NULL CONSTRAINT DF_TenantSubscriptions_CancelReason DEFAULT N'';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'ExternalReference') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD ExternalReference nvarchar(120) NOT NULL CONSTRAINT DF_TenantSubscriptions_ExternalRef DEFAULT N'';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'Notes') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD Notes nvarchar(1000) NOT NULL CONSTRAINT DF_TenantSubscriptions_Notes DEFAULT N'';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'MaxDevicesPerOutlet') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD MaxDevicesPerOutlet int NOT NULL CONSTRAINT DF_TenantSubscriptions_MaxDevices DEFAULT 2;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'Version') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD Version bigint NOT NULL CONSTRAINT DF_TenantSubscriptions_Version DEFAULT 1;");
            // Subscriptions with a TRIAL plan code get BillingCycle Trial and all others get
            // Monthly, including codes with no plan row. For those, the LEFT JOIN and COALESCE
            // keep their current device limit. The old index is dropped, then per tenant one row
            // is kept among Trial, Active, PastDue and GracePeriod, preferring Active, then
            // GracePeriod, then PastDue, then Trial, and after that the newest UpdatedAt and the
            // highest Id. For example, an older Active row outranks a newer Trial row, so the
            // Trial row is cancelled, keeping any earlier CancelledAt or reason. The rebuilt index
            // now also counts PastDue and GracePeriod rows.
            migrationBuilder.Sql(@"
UPDATE s SET BillingCycle=CASE WHEN s.PlanCode=N'TRIAL' THEN N'Trial' ELSE N'Monthly' END,
 MaxDevicesPerOutlet=COALESCE(p.MaxDevicesPerOutlet,s.MaxDevicesPerOutlet)
FROM dbo.TenantSubscriptions s LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode;

IF OBJECT_ID(N'dbo.TenantSubscriptionEvents', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.TenantSubscriptionEvents
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_TenantSubscriptionEvents PRIMARY KEY,
        ClientTenantId int NOT NULL,
        TenantSubscriptionId int NULL,
        EventType nvarchar(40) NOT NULL,
        FromStatus nvarchar(30) NOT NULL CONSTRAINT DF_SubscriptionEvents_From DEFAULT N'',
        ToStatus nvarchar(30) NOT NULL CONSTRAINT DF_SubscriptionEvents_To DEFAULT N'',
        PlanCode nvarchar(40) NOT NULL CONSTRAINT DF_SubscriptionEvents_Plan DEFAULT N'',
        Reason nvarchar(500) NOT NULL CONSTRAINT DF_SubscriptionEvents_Reason DEFAULT N'',
        ActorUserId int NULL,
        ActorName nvarchar(160) NOT NULL CONSTRAINT DF_SubscriptionEvents_Actor DEFAULT N'System',
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_SubscriptionEvents_Created DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_SubscriptionEvents_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
        CONSTRAINT FK_SubscriptionEvents_Subscription FOREIGN KEY(TenantSubscriptionId) REFERENCES dbo.TenantSubscriptions(Id)
    );
    CREATE INDEX IX_SubscriptionEvents_Tenant_Created ON dbo.TenantSubscriptionEvents(ClientTenantId,CreatedAt DESC);
END;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.TenantSubscriptions') AND name=N'UX_TenantSubscriptions_Current')
    DROP INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions;

;WITH ranked AS
(
 SELECT Id,ROW_NUMBER() OVER(PARTITION BY ClientTenantId ORDER BY
  CASE Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 WHEN N'Trial' THEN 4 ELSE 9 END,
  UpdatedAt DESC,Id DESC) rn
 FROM dbo.TenantSubscriptions WHERE Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod')
)
UPDATE s SET Status=N'Cancelled',CancelledAt=COALESCE(CancelledAt,SYSUTCDATETIME()),
 CancellationReason=CASE WHEN CancellationReason=N'' THEN N'Superseded during subscription lifecycle upgrade' ELSE CancellationReason END
FROM dbo.TenantSubscriptions s JOIN ranked r ON r.Id=s.Id WHERE r.rn>1;

CREATE UNIQUE INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions(ClientTenantId)
WHERE Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod');

IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
AND NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.TenantSubscriptionEvents'))
BEGIN
 EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantSubscriptionEvents');
 EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantSubscriptionEvents AFTER INSERT');
END;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The narrower index covers only Trial and Active rows. Any set of rows it covers was
            // already unique under Up's wider index, so recreating it cannot hit duplicates.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.TenantSubscriptions') AND name=N'UX_TenantSubscriptions_Current')
    DROP INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions;
CREATE UNIQUE INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions(ClientTenantId) WHERE Status IN(N'Trial',N'Active');
IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
AND EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.TenantSubscriptionEvents'))
BEGIN
 ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP FILTER PREDICATE ON dbo.TenantSubscriptionEvents;
 ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP BLOCK PREDICATE ON dbo.TenantSubscriptionEvents;
END;
DROP TABLE IF EXISTS dbo.TenantSubscriptionEvents;
DROP TABLE IF EXISTS dbo.SubscriptionPlans;");
        }
    }
}

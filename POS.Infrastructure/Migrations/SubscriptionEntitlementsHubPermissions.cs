/*
 * Adds a plan-to-feature matrix, a tenant alert table under row-level security, and subscription
 * and Outlet Hub permissions with role grants. It also adds a stored procedure that moves
 * subscriptions through their lifecycle states and raises alerts. Up uses two batches because
 * CREATE OR ALTER PROCEDURE must be the first statement in its batch. Down undoes the work in
 * dependency order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260723230000_SubscriptionEntitlementsHubPermissions")]
public class SubscriptionEntitlementsHubPermissions : Migration
{
    /// <summary>
    /// The first batch needs SubscriptionPlans, FeatureDefinitions, ClientTenants,
    /// TenantSubscriptions, Roles and Permissions to exist already. Permissions are merged by Code
    /// before the grants run, since the grants join on those rows. OWNER gets subscription.view
    /// plus all four hub permissions, and MANAGER gets hub.view, hub.pair and hub.devices.manage;
    /// no role is granted subscription.manage here. The INSERT adds grants that are missing, and
    /// the UPDATE turns back on existing grants that were denied.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The MERGE over the cross join resets the whole matrix on each run, overwriting any
        // edited rows. TRIAL, BUSINESS and ENTERPRISE include every feature, STARTER includes all
        // but MULTI_OUTLET, and any other plan gets 0 for every feature. The unique
        // (TenantSubscriptionId, AlertKey) constraint allows each alert key once per subscription.
        // Filter and block predicates on ClientTenantId are attached only if the policy exists and
        // the table has none yet. The block applies after insert.
        migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.SubscriptionPlanFeatures',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.SubscriptionPlanFeatures
 (
  PlanCode nvarchar(40) NOT NULL,
  FeatureCode nvarchar(60) NOT NULL,
  IsIncluded bit NOT NULL CONSTRAINT DF_SubscriptionPlanFeatures_Included DEFAULT 1,
  CONSTRAINT PK_SubscriptionPlanFeatures PRIMARY KEY(PlanCode,FeatureCode),
  CONSTRAINT FK_SubscriptionPlanFeatures_Plan FOREIGN KEY(PlanCode) REFERENCES dbo.SubscriptionPlans(Code),
  CONSTRAINT FK_SubscriptionPlanFeatures_Feature FOREIGN KEY(FeatureCode) REFERENCES dbo.FeatureDefinitions(Code)
 );
END;

MERGE dbo.SubscriptionPlanFeatures target
USING
(
 SELECT p.Code PlanCode,f.Code FeatureCode,
  CAST(CASE
   WHEN p.Code IN(N'TRIAL',N'BUSINESS',N'ENTERPRISE') THEN 1
   WHEN p.Code=N'STARTER' AND f.Code<>N'MULTI_OUTLET' THEN 1
   ELSE 0 END AS bit) IsIncluded
 FROM dbo.SubscriptionPlans p CROSS JOIN dbo.FeatureDefinitions f
) source
ON target.PlanCode=source.PlanCode AND target.FeatureCode=source.FeatureCode
WHEN MATCHED THEN UPDATE SET IsIncluded=source.IsIncluded
WHEN NOT MATCHED THEN INSERT(PlanCode,FeatureCode,IsIncluded)
 VALUES(source.PlanCode,source.FeatureCode,source.IsIncluded);

IF OBJECT_ID(N'dbo.TenantSubscriptionAlerts',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.TenantSubscriptionAlerts
 (
  Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_TenantSubscriptionAlerts PRIMARY KEY,
  ClientTenantId int NOT NULL,
  TenantSubscriptionId int NOT NULL,
  AlertKey nvarchar(100) NOT NULL,
  AlertType nvarchar(40) NOT NULL,
  Severity nvarchar(20) NOT NULL,
  Title nvarchar(180) NOT NULL,
  Message nvarchar(700) NOT NULL,
  ActionLabel nvarchar(80) NOT NULL CONSTRAINT DF_SubscriptionAlerts_Action DEFAULT N'Review subscription',
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_SubscriptionAlerts_Created DEFAULT SYSUTCDATETIME(),
  ReadAt datetime2 NULL,
  CONSTRAINT FK_SubscriptionAlerts_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
  CONSTRAINT FK_SubscriptionAlerts_Subscription FOREIGN KEY(TenantSubscriptionId) REFERENCES dbo.TenantSubscriptions(Id),
  CONSTRAINT UX_SubscriptionAlerts_Key UNIQUE(TenantSubscriptionId,AlertKey)
 );
 CREATE INDEX IX_SubscriptionAlerts_Tenant_Unread ON dbo.TenantSubscriptionAlerts(ClientTenantId,ReadAt,CreatedAt DESC);
END;

IF OBJECT_ID(N'Security.TenantFoundationPolicy',N'SP') IS NOT NULL
AND NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.TenantSubscriptionAlerts'))
BEGIN
 EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy
  ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantSubscriptionAlerts,
  ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantSubscriptionAlerts AFTER INSERT');
END;

MERGE dbo.Permissions target
USING (VALUES
 (N'subscription.view',N'View subscription and usage',N'Subscription',N'View plan, limits, renewal status, entitlements and lifecycle alerts.',410),
 (N'subscription.manage',N'Manage tenant subscriptions',N'Subscription',N'Change commercial plan, lifecycle status, dates and capacity. Reserved for platform administration.',411),
 (N'hub.view',N'View Outlet Hub health',N'Outlet Hub',N'View local connectivity, synchronization health and trusted device status.',420),
 (N'hub.pair',N'Pair Outlet Hub and devices',N'Outlet Hub',N'Pair an outlet Hub and authorize new outlet devices with short-lived credentials.',421),
 (N'hub.devices.manage',N'Manage trusted Hub devices',N'Outlet Hub',N'View fleet health and revoke a trusted outlet device.',422),
 (N'hub.backup.manage',N'Manage Outlet Hub recovery',N'Outlet Hub',N'Create, validate and manage local recovery backups and replay failures.',423)
) source(Code,Name,GroupName,Description,DisplayOrder)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,GroupName=source.GroupName,Description=source.Description,
 DisplayOrder=source.DisplayOrder,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive)
 VALUES(source.Code,source.Name,source.GroupName,source.Description,source.DisplayOrder,1);

INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1
FROM dbo.Roles r JOIN dbo.Permissions p ON
 (r.Code=N'OWNER' AND p.Code IN(N'subscription.view',N'hub.view',N'hub.pair',N'hub.devices.manage',N'hub.backup.manage'))
 OR (r.Code=N'MANAGER' AND p.Code IN(N'hub.view',N'hub.pair',N'hub.devices.manage'))
WHERE NOT EXISTS(SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);

UPDATE rp SET IsAllowed=1
FROM dbo.RolePermissions rp JOIN dbo.Roles r ON r.Id=rp.RoleId JOIN dbo.Permissions p ON p.Id=rp.PermissionId
WHERE (r.Code=N'OWNER' AND p.Code IN(N'subscription.view',N'hub.view',N'hub.pair',N'hub.devices.manage',N'hub.backup.manage'))
   OR (r.Code=N'MANAGER' AND p.Code IN(N'hub.view',N'hub.pair',N'hub.devices.manage'));");

        // With @Now as the cutoff, an ended Trial becomes Expired, even if cancel-at-period-end is
        // set. Otherwise cancel-at-period-end gives Cancelled, an auto-renewing Active becomes
        // PastDue with seven days of grace, and anything else becomes Expired. Because that grace
        // ends later, the Suspended pass does not catch rows just set to PastDue. Changes gathered
        // in @Changed drive tenant status, events and alerts. Renewal alerts fire at 15, 7, 3 or 1
        // days; at 3 days the key is renewal-3 and the severity Warning. Status keys carry the
        // yyyymmdd date, so a subscription gets at most one alert per status per day.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_SubscriptionLifecycle_Process
AS
BEGIN
 SET NOCOUNT ON;
 EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;
 DECLARE @Now datetime2=SYSUTCDATETIME();
 DECLARE @Changed TABLE
 (
  Id int,ClientTenantId int,PlanCode nvarchar(40),FromStatus nvarchar(30),ToStatus nvarchar(30),Reason nvarchar(500)
 );

 UPDATE s WITH(UPDLOCK,ROWLOCK)
 SET Status=CASE
      WHEN s.Status=N'Trial' THEN N'Expired'
      WHEN s.CancelAtPeriodEnd=1 THEN N'Cancelled'
      WHEN s.Status=N'Active' AND s.AutoRenew=1 THEN N'PastDue'
      ELSE N'Expired' END,
     GraceEndsAt=CASE WHEN s.Status=N'Active' AND s.AutoRenew=1 THEN DATEADD(day,7,@Now) ELSE s.GraceEndsAt END,
     CancelledAt=CASE WHEN s.CancelAtPeriodEnd=1 THEN @Now ELSE s.CancelledAt END,
     CancellationReason=CASE WHEN s.CancelAtPeriodEnd=1 THEN N'Cancelled at the end of the billing period' ELSE s.CancellationReason END,
     Version=s.Version+1,UpdatedAt=@Now
 OUTPUT inserted.Id,inserted.ClientTenantId,inserted.PlanCode,deleted.Status,inserted.Status,
  CASE WHEN inserted.Status=N'PastDue' THEN N'Renewal payment is pending'
       WHEN inserted.Status=N'Cancelled' THEN N'Cancellation took effect at period end'
       ELSE N'Subscription term ended' END
 INTO @Changed
 FROM dbo.TenantSubscriptions s
 WHERE s.Status IN(N'Trial',N'Active') AND s.EndsAt IS NOT NULL AND s.EndsAt<=@Now;

 UPDATE s WITH(UPDLOCK,ROWLOCK)
 SET Status=N'Suspended',Version=s.Version+1,UpdatedAt=@Now
 OUTPUT inserted.Id,inserted.ClientTenantId,inserted.PlanCode,deleted.Status,inserted.Status,N'Payment grace period ended'
 INTO @Changed
 FROM dbo.TenantSubscriptions s
 WHERE s.Status IN(N'PastDue',N'GracePeriod') AND s.GraceEndsAt IS NOT NULL AND s.GraceEndsAt<=@Now;

 UPDATE c SET SubscriptionStatus=x.ToStatus,UpdatedAt=@Now
 FROM dbo.ClientTenants c JOIN @Changed x ON x.ClientTenantId=c.Id;

 INSERT dbo.TenantSubscriptionEvents
  (ClientTenantId,TenantSubscriptionId,EventType,FromStatus,ToStatus,PlanCode,Reason,ActorName)
 SELECT ClientTenantId,Id,N'LifecycleTransition',FromStatus,ToStatus,PlanCode,Reason,N'GaldaNo Lifecycle'
 FROM @Changed;

 INSERT dbo.TenantSubscriptionAlerts
  (ClientTenantId,TenantSubscriptionId,AlertKey,AlertType,Severity,Title,Message,ActionLabel)
 SELECT s.ClientTenantId,s.Id,CONCAT(N'renewal-',d.Days),N'Renewal',CASE WHEN d.Days<=3 THEN N'Warning' ELSE N'Info' END,
  CONCAT(N'Subscription renews in ',d.Days,N' day',CASE WHEN d.Days=1 THEN N'' ELSE N's' END),
  CONCAT(N'Your ',COALESCE(p.Name,s.PlanCode),N' plan reaches its renewal date on ',CONVERT(nvarchar(10),s.EndsAt,106),N'. Review billing now to protect service continuity.'),
  N'Review subscription'
 FROM dbo.TenantSubscriptions s LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode
 CROSS APPLY(SELECT DATEDIFF(day,CONVERT(date,@Now),CONVERT(date,s.EndsAt)) Days)d
 WHERE s.Status IN(N'Trial',N'Active') AND s.EndsAt IS NOT NULL AND d.Days IN(15,7,3,1)
 AND NOT EXISTS(SELECT 1 FROM dbo.TenantSubscriptionAlerts a WHERE a.TenantSubscriptionId=s.Id AND a.AlertKey=CONCAT(N'renewal-',d.Days));

 INSERT dbo.TenantSubscriptionAlerts
  (ClientTenantId,TenantSubscriptionId,AlertKey,AlertType,Severity,Title,Message,ActionLabel)
 SELECT x.ClientTenantId,x.Id,CONCAT(N'status-',x.ToStatus,N'-',CONVERT(nvarchar(8),@Now,112)),
  N'Lifecycle',CASE WHEN x.ToStatus=N'PastDue' THEN N'Warning' ELSE N'Critical' END,
  CASE x.ToStatus WHEN N'PastDue' THEN N'Renewal payment pending' WHEN N'Suspended' THEN N'Subscription suspended'
       WHEN N'Cancelled' THEN N'Subscription cancelled' ELSE N'Subscription expired' END,
  x.Reason,N'Review subscription'
 FROM @Changed x
 WHERE NOT EXISTS(SELECT 1 FROM dbo.TenantSubscriptionAlerts a WHERE a.TenantSubscriptionId=x.Id
  AND a.AlertKey=CONCAT(N'status-',x.ToStatus,N'-',CONVERT(nvarchar(8),@Now,112)));
END;");
    }

    /// <summary>
    /// Rolling back drops the alert history and the feature matrix along with their tables.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The procedure is dropped first, and the security predicates are detached before the
        // alert table is dropped. Grants for the six permission codes are deleted before the
        // permissions themselves, so no RolePermissions row is left pointing at a removed id.
        migrationBuilder.Sql(@"
DROP PROCEDURE IF EXISTS dbo.usp_SubscriptionLifecycle_Process;
IF OBJECT_ID(N'Security.TenantFoundationPolicy',N'SP') IS NOT NULL
AND EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.TenantSubscriptionAlerts'))
BEGIN
 ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP FILTER PREDICATE ON dbo.TenantSubscriptionAlerts;
 ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP BLOCK PREDICATE ON dbo.TenantSubscriptionAlerts;
END;
DROP TABLE IF EXISTS dbo.TenantSubscriptionAlerts;
DROP TABLE IF EXISTS dbo.SubscriptionPlanFeatures;
DELETE rp FROM dbo.RolePermissions rp JOIN dbo.Permissions p ON p.Id=rp.PermissionId
 WHERE p.Code IN(N'subscription.view',N'subscription.manage',N'hub.view',N'hub.pair',N'hub.devices.manage',N'hub.backup.manage');
DELETE dbo.Permissions WHERE Code IN(N'subscription.view',N'subscription.manage',N'hub.view',N'hub.pair',N'hub.devices.manage',N'hub.backup.manage');");
    }
}

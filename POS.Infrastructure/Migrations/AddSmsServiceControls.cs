/*
 * Puts SMS sending behind client, subscription and outlet switches. It registers the
 * SMS_NOTIFICATIONS feature, adds a per-outlet setting and two scalar functions that decide
 * whether a tenant and outlet may send. A trigger on SmsOutbox suppresses rows as they arrive, and
 * one trigger per switch table suppresses queued rows whose permission is lost. Suppression sets
 * Status to 'Suppressed', clears SecretPayload and records a reason; no step reverses it. The last
 * step suppresses every queued row present when the migration runs.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260908100000_AddSmsServiceControls")]
public sealed class AddSmsServiceControls : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // OutletId is the primary key, so an outlet has at most one setting row. Enabled defaults
        // to 0, and an outlet without an enabled row fails the outlet check in fn_SmsAllowed.
        migrationBuilder.Sql(@"INSERT dbo.FeatureDefinitions(Code,Name,Description,IsCore,IsActive)
VALUES('SMS_NOTIFICATIONS','SMS notifications','Customer updates and account verification, controlled per client and outlet.',0,1);
CREATE TABLE dbo.OutletSmsSettings(
 ClientTenantId int NOT NULL REFERENCES dbo.ClientTenants(Id),
 OutletId int NOT NULL PRIMARY KEY REFERENCES dbo.Outlets(Id),
 Enabled bit NOT NULL DEFAULT(0));");
        // Chooses one subscription per tenant, ranked Active, GracePeriod, PastDue, Trial, then
        // others, with the highest Id breaking ties, and judges only that one. Example: a tenant
        // with an expired Active row and a current Trial row gets the Active row, which fails its
        // EndsAt check, so the result is 0. A grace or past-due row passes only while GraceEndsAt
        // has not passed. The plan must include the feature, and its definition must be active.
        migrationBuilder.Sql(@"CREATE FUNCTION dbo.fn_SmsSubscriptionAllowed(@Tenant int) RETURNS bit AS
BEGIN
 DECLARE @Allowed bit=0;
 SELECT @Allowed=1 FROM dbo.ClientTenants c
 CROSS APPLY(SELECT TOP(1) s.* FROM dbo.TenantSubscriptions s WHERE s.ClientTenantId=c.Id
 ORDER BY CASE s.Status WHEN 'Active' THEN 0 WHEN 'GracePeriod' THEN 1 WHEN 'PastDue' THEN 2 WHEN 'Trial' THEN 3 ELSE 4 END,s.Id DESC) s
 WHERE c.Id=@Tenant AND c.IsActive=1 AND (s.StartsAt IS NULL OR s.StartsAt<=SYSUTCDATETIME())
 AND ((s.Status IN('Active','Trial') AND (s.EndsAt IS NULL OR s.EndsAt>=SYSUTCDATETIME()))
 OR (s.Status IN('GracePeriod','PastDue') AND s.GraceEndsAt>=SYSUTCDATETIME()))
 AND EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures p JOIN dbo.FeatureDefinitions f ON f.Code=p.FeatureCode
 WHERE p.PlanCode=s.PlanCode AND p.FeatureCode='SMS_NOTIFICATIONS' AND p.IsIncluded=1 AND f.IsActive=1);
 RETURN @Allowed;
END");
        // Checks are applied in order: subscription, then the tenant-level feature switch, then
        // the outlet opt-in. The outlet check is skipped when @Outlet is NULL, as it is for
        // subscription and password messages.
        migrationBuilder.Sql(@"CREATE FUNCTION dbo.fn_SmsAllowed(@Tenant int,@Outlet int) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsSubscriptionAllowed(@Tenant)=0 RETURN 0;
 IF NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@Tenant AND FeatureCode='SMS_NOTIFICATIONS' AND IsEnabled=1) RETURN 0;
 IF @Outlet IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.OutletSmsSettings s JOIN dbo.Outlets o ON o.Id=s.OutletId AND o.ClientTenantId=s.ClientTenantId
 WHERE s.ClientTenantId=@Tenant AND s.OutletId=@Outlet AND s.Enabled=1 AND o.IsActive=1 AND o.IsDeleted=0) RETURN 0;
 RETURN 1;
END");
        // Rows are still inserted and keep their key, but they are marked Suppressed with a
        // reason.
        migrationBuilder.Sql(@"CREATE TRIGGER dbo.tr_SmsOutbox_ServiceGate ON dbo.SmsOutbox AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 UPDATE q SET Status='Suppressed',SecretPayload=NULL,Detail='SMS is disabled for this client, outlet or subscription.'
 FROM dbo.SmsOutbox q JOIN inserted i ON i.Id=q.Id WHERE dbo.fn_SmsAllowed(i.ClientTenantId,i.OutletId)=0;
END");
        // Each listed table gets its own cancellation trigger. Only rows still 'Awaiting
        // configuration' or 'Pending' are reconsidered, and fn_SmsAllowed decides whether to
        // suppress them.
        foreach(string t in new[]{"TenantFeatures","TenantSubscriptions","SubscriptionPlanFeatures","ClientTenants","Outlets","OutletSmsSettings","FeatureDefinitions"})
        {
            // Selects the outbox rows a change can affect. SubscriptionPlanFeatures maps the
            // changed plans to tenants through TenantSubscriptions. The FeatureDefinitions
            // condition does not refer to q, so a change to the SMS feature definition rechecks
            // every queued row. The final branch serves TenantSubscriptions.
            string where=t=="ClientTenants"?"q.ClientTenantId IN(SELECT Id FROM inserted UNION SELECT Id FROM deleted)"
                :t=="Outlets"?"q.OutletId IN(SELECT Id FROM inserted UNION SELECT Id FROM deleted)"
                :t=="OutletSmsSettings"?"q.OutletId IN(SELECT OutletId FROM inserted UNION SELECT OutletId FROM deleted)"
                :t=="SubscriptionPlanFeatures"?"q.ClientTenantId IN(SELECT ClientTenantId FROM dbo.TenantSubscriptions WHERE PlanCode IN(SELECT PlanCode FROM inserted WHERE FeatureCode='SMS_NOTIFICATIONS' UNION SELECT PlanCode FROM deleted WHERE FeatureCode='SMS_NOTIFICATIONS'))"
                :t=="FeatureDefinitions"?"EXISTS(SELECT Code FROM inserted WHERE Code='SMS_NOTIFICATIONS' UNION SELECT Code FROM deleted WHERE Code='SMS_NOTIFICATIONS')"
                :t=="TenantFeatures"?"q.ClientTenantId IN(SELECT ClientTenantId FROM inserted WHERE FeatureCode='SMS_NOTIFICATIONS' UNION SELECT ClientTenantId FROM deleted WHERE FeatureCode='SMS_NOTIFICATIONS')"
                :"q.ClientTenantId IN(SELECT ClientTenantId FROM inserted UNION SELECT ClientTenantId FROM deleted)";
            migrationBuilder.Sql($@"CREATE TRIGGER dbo.tr_{t}_SmsCancellation ON dbo.{t} AFTER INSERT,UPDATE,DELETE AS
BEGIN
 SET NOCOUNT ON;
 UPDATE q SET Status='Suppressed',SecretPayload=NULL,Detail='SMS was disabled before delivery.'
 FROM dbo.SmsOutbox q
 WHERE q.Status IN('Awaiting configuration','Pending') AND ({where}) AND dbo.fn_SmsAllowed(q.ClientTenantId,q.OutletId)=0;
END");
        }
        // Sweeps rows queued before these gates existed.
        migrationBuilder.Sql(@"UPDATE dbo.SmsOutbox SET Status='Suppressed',SecretPayload=NULL,Detail='SMS requires client, outlet and subscription activation.'
WHERE Status IN('Awaiting configuration','Pending');");
    }

    /// <summary>
    /// Cancellation triggers and the gate trigger are dropped before the functions they call. The
    /// IsSuperAdmin session key is set only for the TenantFeatures delete and is reset to NULL
    /// right after.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        foreach(string t in new[]{"TenantFeatures","TenantSubscriptions","SubscriptionPlanFeatures","ClientTenants","Outlets","OutletSmsSettings","FeatureDefinitions"}) migrationBuilder.Sql("DROP TRIGGER dbo.tr_" + t + "_SmsCancellation;");
        migrationBuilder.Sql(@"DROP TRIGGER dbo.tr_SmsOutbox_ServiceGate;
DROP FUNCTION dbo.fn_SmsAllowed;
DROP FUNCTION dbo.fn_SmsSubscriptionAllowed;
DROP TABLE dbo.OutletSmsSettings;
DELETE dbo.SubscriptionPlanFeatures WHERE FeatureCode='SMS_NOTIFICATIONS';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
DELETE dbo.TenantFeatures WHERE FeatureCode='SMS_NOTIFICATIONS';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
DELETE dbo.FeatureDefinitions WHERE Code='SMS_NOTIFICATIONS';");
    }
}

/*
 * Adds plan-level and scheduled-message checks to SMS gating and enforces them on queued messages.
 * Up registers an SMS_MODULE_<module> feature per module plus SMS_SCHEDULED, and gives the module
 * features to plans that include SMS_NOTIFICATIONS. It then builds a chain of scalar functions:
 * fn_SmsQueueAllowed calls fn_SmsMessageAllowed and fn_SmsScheduledAllowed, and both of those use
 * fn_SmsPlanFeatureAllowed. Triggers on the entitlement tables and on dbo.SmsOutbox suppress
 * pending messages that the chain rejects, so the functions must exist before the triggers and
 * before the final sweep.
 */
using System; using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations; using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations
{
 [DbContext(typeof(PosDbContext)), Migration("20260917130000_AddScopedSmsEntitlements")]
 public sealed class AddScopedSmsEntitlements : Migration
 {
  protected override void Up(MigrationBuilder m)
  {
   // The MERGE under HOLDLOCK upserts one feature per distinct ModuleCode, plus SMS_SCHEDULED,
   // always setting IsCore=0 and IsActive=1. For example, module CREDIT becomes SMS_MODULE_CREDIT,
   // named 'SMS: CREDIT'. The plan insert copies only the module features, never SMS_SCHEDULED,
   // and skips plan and feature pairs that already exist.
   m.Sql(@"IF COL_LENGTH('dbo.OutletSmsSettings','ScheduledEnabled') IS NULL
 ALTER TABLE dbo.OutletSmsSettings ADD ScheduledEnabled bit NOT NULL CONSTRAINT DF_OutletSmsSettings_Scheduled DEFAULT(0);
-- Feature definitions can arrive on a Hub through a Cloud snapshot before this
-- migration reaches its local history. Reconcile platform-owned metadata so an
-- upgrade never fails on an already-present feature key.
MERGE dbo.FeatureDefinitions WITH(HOLDLOCK) AS target
USING
(
 SELECT CONCAT('SMS_MODULE_',ModuleCode) Code,CONCAT('SMS: ',ModuleCode) Name,
  CAST('Subscription access to this SMS module; client grants and outlet preferences still apply.' AS nvarchar(300)) Description
 FROM dbo.SmsEventModules GROUP BY ModuleCode
 UNION ALL
 SELECT 'SMS_SCHEDULED','Scheduled SMS',
  'Automatic payment reminders and subscription expiry notices. Requires SMS access and client permission.'
) AS source ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,IsCore=0,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive)
 VALUES(source.Code,source.Name,source.Description,0,1);
-- Preserve existing plan coverage for regular SMS. Scheduling requires explicit assignment.
INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded)
SELECT p.PlanCode,f.Code,1 FROM dbo.SubscriptionPlanFeatures p CROSS JOIN dbo.FeatureDefinitions f
WHERE p.FeatureCode='SMS_NOTIFICATIONS' AND p.IsIncluded=1 AND f.Code LIKE 'SMS_MODULE_%'
AND NOT EXISTS
(
 SELECT 1 FROM dbo.SubscriptionPlanFeatures existing WITH(UPDLOCK,HOLDLOCK)
 WHERE existing.PlanCode=p.PlanCode AND existing.FeatureCode=f.Code
);");
   // Picks one subscription ranked Active, GracePeriod, PastDue, Trial, then any other status,
   // taking the highest Id within a rank. For example, a tenant with an Active row and a newer
   // Trial row uses the Active plan. With no subscription, @Plan stays NULL and the result is 0.
   m.Sql(@"CREATE FUNCTION dbo.fn_SmsPlanFeatureAllowed(@Tenant int,@Feature nvarchar(80)) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsSubscriptionAllowed(@Tenant)=0 RETURN 0;
 DECLARE @Plan nvarchar(80);
 SELECT TOP(1) @Plan=PlanCode FROM dbo.TenantSubscriptions WHERE ClientTenantId=@Tenant
 ORDER BY CASE Status WHEN 'Active' THEN 0 WHEN 'GracePeriod' THEN 1 WHEN 'PastDue' THEN 2 WHEN 'Trial' THEN 3 ELSE 4 END,Id DESC;
 IF EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures p JOIN dbo.FeatureDefinitions f ON f.Code=p.FeatureCode
 WHERE p.PlanCode=@Plan AND p.FeatureCode=@Feature AND p.IsIncluded=1 AND f.IsActive=1) RETURN 1;
 RETURN 0;
END");
   // A granted module now counts only when the tenant's plan also includes SMS_MODULE_ plus that
   // module's code. A disabled preference for the outlet, or for OutletId 0 tenant-wide, still
   // blocks the template.
   m.Sql(@"ALTER FUNCTION dbo.fn_SmsMessageAllowed(@Tenant int,@Outlet int,@Code nvarchar(80)) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsAllowed(@Tenant,@Outlet)=0 RETURN 0;
 IF NOT EXISTS(SELECT 1 FROM dbo.SmsModuleGrants g JOIN dbo.SmsEventModules e ON e.ModuleCode=g.ModuleCode
 WHERE g.ClientTenantId=@Tenant AND e.TemplateCode=@Code AND g.Granted=1
 AND dbo.fn_SmsPlanFeatureAllowed(@Tenant,CONCAT('SMS_MODULE_',e.ModuleCode))=1) RETURN 0;
 IF EXISTS(SELECT 1 FROM dbo.SmsPreferences WHERE ClientTenantId=@Tenant AND TemplateCode=@Code
 AND OutletId IN(0,COALESCE(@Outlet,0)) AND Enabled=0) RETURN 0;
 RETURN 1;
END");
   // Needs general SMS access, SMS_SCHEDULED in the plan and an enabled tenant feature row. When
   // an outlet is given, that outlet's ScheduledEnabled flag is also required; a NULL outlet skips
   // only that last check.
   m.Sql(@"CREATE FUNCTION dbo.fn_SmsScheduledAllowed(@Tenant int,@Outlet int) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsAllowed(@Tenant,@Outlet)=0 OR dbo.fn_SmsPlanFeatureAllowed(@Tenant,'SMS_SCHEDULED')=0 RETURN 0;
 IF NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@Tenant AND FeatureCode='SMS_SCHEDULED' AND IsEnabled=1) RETURN 0;
 IF @Outlet IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.OutletSmsSettings WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND ScheduledEnabled=1) RETURN 0;
 RETURN 1;
END");
   // ZB_SUBSCRIPTION_EXPIRY and auto-reminder: keys also need scheduled access. Auto-reminders
   // additionally need an enabled reminder policy for the tenant, while a key such as 'retry:5' is
   // checked as an ordinary message.
   m.Sql(@"CREATE FUNCTION dbo.fn_SmsQueueAllowed(@Tenant int,@Outlet int,@Code nvarchar(80),@EventKey nvarchar(200)) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsMessageAllowed(@Tenant,@Outlet,@Code)=0 RETURN 0;
 IF @Code='ZB_SUBSCRIPTION_EXPIRY' OR @EventKey LIKE 'auto-reminder:%'
 BEGIN
  IF dbo.fn_SmsScheduledAllowed(@Tenant,@Outlet)=0 RETURN 0;
  IF @EventKey LIKE 'auto-reminder:%' AND NOT EXISTS(SELECT 1 FROM dbo.SmsReminderPolicies WHERE ClientTenantId=@Tenant AND Enabled=1) RETURN 0;
 END;
 RETURN 1;
END");
   foreach (string table in new[]{"TenantFeatures","TenantSubscriptions","SubscriptionPlanFeatures","FeatureDefinitions","SmsModuleGrants","OutletSmsSettings","SmsReminderPolicies"})
   {
    // By default, the pending rows rechecked are those whose tenant appears in either the new or
    // the old rows, so both grants and revocations reach the queue.
    string affected="q.ClientTenantId IN(SELECT ClientTenantId FROM inserted UNION SELECT ClientTenantId FROM deleted)";
    // Plan rows carry no tenant, so tenants are found through TenantSubscriptions by PlanCode; [_]
    // makes the underscore literal in LIKE. A change to an SMS FeatureDefinitions row rechecks the
    // whole queue, because its EXISTS never refers to q. OutletSmsSettings rows match by OutletId
    // alone.
    if(table=="SubscriptionPlanFeatures")affected="q.ClientTenantId IN(SELECT ClientTenantId FROM dbo.TenantSubscriptions WHERE PlanCode IN(SELECT PlanCode FROM inserted WHERE FeatureCode LIKE 'SMS[_]%' UNION SELECT PlanCode FROM deleted WHERE FeatureCode LIKE 'SMS[_]%'))";
    else if(table=="FeatureDefinitions")affected="EXISTS(SELECT Code FROM inserted WHERE Code LIKE 'SMS[_]%' UNION SELECT Code FROM deleted WHERE Code LIKE 'SMS[_]%')";
    else if(table=="TenantFeatures")affected="q.ClientTenantId IN(SELECT ClientTenantId FROM inserted WHERE FeatureCode LIKE 'SMS[_]%' UNION SELECT ClientTenantId FROM deleted WHERE FeatureCode LIKE 'SMS[_]%')";
    else if(table=="OutletSmsSettings")affected="q.OutletId IN(SELECT OutletId FROM inserted UNION SELECT OutletId FROM deleted)";
    // Only 'Awaiting configuration' and 'Pending' rows change; each rejected row becomes
    // Suppressed and its SecretPayload is cleared.
    m.Sql($@"CREATE TRIGGER dbo.tr_{table}_ScopedSms ON dbo.{table} AFTER INSERT,UPDATE,DELETE AS
BEGIN
 SET NOCOUNT ON;
 UPDATE q SET Status='Suppressed',SecretPayload=NULL,Detail='SMS assignment or subscription access was revoked before delivery.'
 FROM dbo.SmsOutbox q WHERE {affected} AND q.Status IN('Awaiting configuration','Pending')
 AND dbo.fn_SmsQueueAllowed(q.ClientTenantId,q.OutletId,q.TemplateCode,q.EventKey)=0;
END");
   }
   // Joining on inserted Id limits the check to rows just queued, so a message queued without
   // entitlement is suppressed at once.
   m.Sql(@"CREATE TRIGGER dbo.tr_SmsOutbox_ScopedSms ON dbo.SmsOutbox AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 UPDATE q SET Status='Suppressed',SecretPayload=NULL,Detail='SMS assignment or subscription does not permit this message.'
 FROM dbo.SmsOutbox q JOIN inserted i ON i.Id=q.Id
 WHERE q.Status IN('Awaiting configuration','Pending') AND dbo.fn_SmsQueueAllowed(i.ClientTenantId,i.OutletId,i.TemplateCode,i.EventKey)=0;
END");
   // Retries whose parent or grandparent has an auto-reminder: key are renamed so that the
   // reminder rules apply to them. For example, a retry of row 12 whose parent is an auto-reminder
   // becomes auto-reminder:retry:12. The sweep that follows then suppresses already queued rows
   // that the new chain rejects.
   m.Sql(@"-- Retained explicit retries must retain the original automatic-reminder entitlement.
UPDATE q SET EventKey=CONCAT('auto-reminder:retry:',q.ParentId)
FROM dbo.SmsOutbox q JOIN dbo.SmsOutbox p ON p.Id=q.ParentId LEFT JOIN dbo.SmsOutbox root ON root.Id=p.ParentId
WHERE q.EventKey LIKE 'retry:%' AND (p.EventKey LIKE 'auto-reminder:%' OR root.EventKey LIKE 'auto-reminder:%');
UPDATE dbo.SmsOutbox SET Status='Suppressed',SecretPayload=NULL,Detail='SMS assignment requires configuration after upgrade.'
WHERE Status IN('Awaiting configuration','Pending') AND dbo.fn_SmsQueueAllowed(ClientTenantId,OutletId,TemplateCode,EventKey)=0;");
  }
  protected override void Down(MigrationBuilder m)
  {
   foreach(string t in new[]{"TenantFeatures","TenantSubscriptions","SubscriptionPlanFeatures","FeatureDefinitions","SmsModuleGrants","OutletSmsSettings","SmsReminderPolicies"})m.Sql($"DROP TRIGGER dbo.tr_{t}_ScopedSms;");
   m.Sql("DROP TRIGGER dbo.tr_SmsOutbox_ScopedSms; DROP FUNCTION dbo.fn_SmsQueueAllowed; DROP FUNCTION dbo.fn_SmsScheduledAllowed;");
   // This restores the function without the plan check, so nothing still calls
   // fn_SmsPlanFeatureAllowed when it is dropped below.
   m.Sql(@"ALTER FUNCTION dbo.fn_SmsMessageAllowed(@Tenant int,@Outlet int,@Code nvarchar(80)) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsAllowed(@Tenant,@Outlet)=0 RETURN 0;
 IF NOT EXISTS(SELECT 1 FROM dbo.SmsModuleGrants g JOIN dbo.SmsEventModules e ON e.ModuleCode=g.ModuleCode
 WHERE g.ClientTenantId=@Tenant AND e.TemplateCode=@Code AND g.Granted=1) RETURN 0;
 IF EXISTS(SELECT 1 FROM dbo.SmsPreferences WHERE ClientTenantId=@Tenant AND TemplateCode=@Code
 AND OutletId IN(0,COALESCE(@Outlet,0)) AND Enabled=0) RETURN 0;
 RETURN 1;
END");
   // IsSuperAdmin is set to 1 only around the TenantFeatures delete and then reset to NULL. Plan
   // and tenant feature rows are removed before their definitions, and the default constraint is
   // dropped before its column.
   m.Sql(@"DROP FUNCTION dbo.fn_SmsPlanFeatureAllowed;
DELETE dbo.SubscriptionPlanFeatures WHERE FeatureCode LIKE 'SMS_MODULE_%' OR FeatureCode='SMS_SCHEDULED';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
DELETE dbo.TenantFeatures WHERE FeatureCode LIKE 'SMS_MODULE_%' OR FeatureCode='SMS_SCHEDULED';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
DELETE dbo.FeatureDefinitions WHERE Code LIKE 'SMS_MODULE_%' OR Code='SMS_SCHEDULED';
ALTER TABLE dbo.OutletSmsSettings DROP CONSTRAINT DF_OutletSmsSettings_Scheduled;
ALTER TABLE dbo.OutletSmsSettings DROP COLUMN ScheduledEnabled;");
  }
}}

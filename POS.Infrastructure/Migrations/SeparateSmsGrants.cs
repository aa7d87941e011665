/*
 * Splits SMS permission into a per-client on/off setting and per-module grants, mapping each
 * template code to a module. Existing clients are seeded from the SMS_NOTIFICATIONS feature so
 * their sending stays as it was. fn_SmsAllowed and fn_SmsMessageAllowed gain the new checks, and
 * triggers on the two new tables suppress queued messages that are no longer allowed. Down
 * restores the earlier function bodies before dropping the tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260908130000_SeparateSmsGrants")]
public sealed class SeparateSmsGrants : Migration
{
 protected override void Up(MigrationBuilder m)
 {
 // Clients without an SMS_NOTIFICATIONS feature row get no setting row, which fn_SmsAllowed treats
 // as disabled.
 m.Sql("""
CREATE TABLE dbo.ClientSmsSettings(ClientTenantId int NOT NULL PRIMARY KEY REFERENCES dbo.ClientTenants(Id), Enabled bit NOT NULL DEFAULT(0));
CREATE TABLE dbo.SmsEventModules(TemplateCode nvarchar(80) NOT NULL PRIMARY KEY, ModuleCode nvarchar(40) NOT NULL);
CREATE TABLE dbo.SmsModuleGrants(ClientTenantId int NOT NULL REFERENCES dbo.ClientTenants(Id), ModuleCode nvarchar(40) NOT NULL, Granted bit NOT NULL, PRIMARY KEY(ClientTenantId,ModuleCode));
INSERT dbo.ClientSmsSettings SELECT ClientTenantId,IsEnabled FROM dbo.TenantFeatures WHERE FeatureCode='SMS_NOTIFICATIONS';
""");
 // Grants are given per module, so every template listed here shares the grant of its module.
 m.Sql("""
INSERT dbo.SmsEventModules VALUES
('ZB_DEVICE_RECEIVED','REPAIRS'),('ZB_REPAIR_APPROVAL_REQUIRED','REPAIRS'),('ZB_REPAIR_READY','REPAIRS'),('ZB_DEVICE_DELIVERED','REPAIRS'),('ZB_REPAIR_CANCELLED','REPAIRS'),
('ZB_SALE_INVOICE','SALES'),('ZB_PAYMENT_RECEIVED','PAYMENTS'),('ZB_PAYMENT_REMINDER','PAYMENTS'),('ZB_REFUND_COMPLETED','PAYMENTS'),
('ZB_CREDIT_APPROVAL_OTP','CREDIT'),('ZB_LOGIN_OTP','ACCOUNTS'),('ZB_PASSWORD_RESET_OTP','ACCOUNTS'),('ZB_PASSWORD_CHANGED','ACCOUNTS'),
('ZB_SUBSCRIPTION_EXPIRY','SUBSCRIPTIONS'),('ZB_SUBSCRIPTION_RENEWED','SUBSCRIPTIONS'),('ZB_DOCUMENT_ACCESS_OTP','DOCUMENTS'),('ZB_SMS_TEST','TEST');
""");
 // Every client with the feature enabled gets Granted=1 for each distinct module above. Others get
 // no grants and so are blocked per message.
 m.Sql("INSERT dbo.SmsModuleGrants SELECT f.ClientTenantId,m.ModuleCode,1 FROM dbo.TenantFeatures f CROSS JOIN(SELECT DISTINCT ModuleCode FROM dbo.SmsEventModules) m WHERE f.FeatureCode='SMS_NOTIFICATIONS' AND f.IsEnabled=1;");
 // Sending now also needs an enabled ClientSmsSettings row, and a null outlet skips the outlet
 // check.
 m.Sql("""
ALTER FUNCTION dbo.fn_SmsAllowed(@Tenant int,@Outlet int) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsSubscriptionAllowed(@Tenant)=0 RETURN 0;
 IF NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@Tenant AND FeatureCode='SMS_NOTIFICATIONS' AND IsEnabled=1) RETURN 0;
 IF NOT EXISTS(SELECT 1 FROM dbo.ClientSmsSettings WHERE ClientTenantId=@Tenant AND Enabled=1) RETURN 0;
 IF @Outlet IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.OutletSmsSettings s JOIN dbo.Outlets o ON o.Id=s.OutletId AND o.ClientTenantId=s.ClientTenantId
 WHERE s.ClientTenantId=@Tenant AND s.OutletId=@Outlet AND s.Enabled=1 AND o.IsActive=1 AND o.IsDeleted=0) RETURN 0;
 RETURN 1;
END
""");
 // A template with no module row, or whose module has no granted row for the client, is blocked
 // before preferences are checked.
 m.Sql("""
ALTER FUNCTION dbo.fn_SmsMessageAllowed(@Tenant int,@Outlet int,@Code nvarchar(80)) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsAllowed(@Tenant,@Outlet)=0 RETURN 0;
 IF NOT EXISTS(SELECT 1 FROM dbo.SmsModuleGrants g JOIN dbo.SmsEventModules e ON e.ModuleCode=g.ModuleCode
 WHERE g.ClientTenantId=@Tenant AND e.TemplateCode=@Code AND g.Granted=1) RETURN 0;
 IF EXISTS(SELECT 1 FROM dbo.SmsPreferences WHERE ClientTenantId=@Tenant AND TemplateCode=@Code
 AND OutletId IN(0,COALESCE(@Outlet,0)) AND Enabled=0) RETURN 0;
 RETURN 1;
END
""");
 // Any insert, update or delete re-checks the queued Pending or 'Awaiting configuration' messages
 // of each client in inserted or deleted, so deleting a grant row also suppresses them. Rows
 // already suppressed are never restored.
 foreach(var t in new[]{"ClientSmsSettings","SmsModuleGrants"}) m.Sql($"""
CREATE TRIGGER dbo.tr_{t}_Cancel ON dbo.{t} AFTER INSERT,UPDATE,DELETE AS
BEGIN
 SET NOCOUNT ON;
 UPDATE q SET Status='Suppressed',SecretPayload=NULL,Detail='SMS service or module access was disabled before delivery.'
 FROM dbo.SmsOutbox q WHERE q.ClientTenantId IN(SELECT ClientTenantId FROM inserted UNION SELECT ClientTenantId FROM deleted)
 AND q.Status IN('Awaiting configuration','Pending') AND dbo.fn_SmsMessageAllowed(q.ClientTenantId,q.OutletId,q.TemplateCode)=0;
END
""");
 }
 protected override void Down(MigrationBuilder m)
 {
 // Triggers go first because they call fn_SmsMessageAllowed.
 m.Sql("DROP TRIGGER dbo.tr_ClientSmsSettings_Cancel; DROP TRIGGER dbo.tr_SmsModuleGrants_Cancel;");
 // Restores the AddSmsOperations body, without the module check.
 m.Sql("""
ALTER FUNCTION dbo.fn_SmsMessageAllowed(@Tenant int,@Outlet int,@Code nvarchar(80)) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsAllowed(@Tenant,@Outlet)=0 RETURN 0;
 IF EXISTS(SELECT 1 FROM dbo.SmsPreferences WHERE ClientTenantId=@Tenant AND TemplateCode=@Code AND OutletId IN(0,COALESCE(@Outlet,0)) AND Enabled=0) RETURN 0;
 RETURN 1;
END
""");
 m.Sql("""
ALTER FUNCTION dbo.fn_SmsAllowed(@Tenant int,@Outlet int) RETURNS bit AS
BEGIN
 IF dbo.fn_SmsSubscriptionAllowed(@Tenant)=0 RETURN 0;
 IF NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@Tenant AND FeatureCode='SMS_NOTIFICATIONS' AND IsEnabled=1) RETURN 0;
 IF @Outlet IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.OutletSmsSettings s JOIN dbo.Outlets o ON o.Id=s.OutletId AND o.ClientTenantId=s.ClientTenantId
 WHERE s.ClientTenantId=@Tenant AND s.OutletId=@Outlet AND s.Enabled=1 AND o.IsActive=1 AND o.IsDeleted=0) RETURN 0;
 RETURN 1;
END
""");
 // The tables are dropped only after the functions no longer read them.
 m.Sql("DROP TABLE dbo.SmsModuleGrants,dbo.SmsEventModules,dbo.ClientSmsSettings;");
 }
}

/*
 * Gives each jobsheet a customer link expiry, set when it is delivered or cancelled from a
 * per-client hour count, and caps the jobsheet's repair short links at that time. Existing rows
 * are backfilled first, then a trigger keeps it current on status changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260909120000_ExpireRepairLinksAfterClosure")]
public sealed class ExpireRepairLinksAfterClosure : Migration
{
 protected override void Up(MigrationBuilder m)
 {
 m.Sql("ALTER TABLE dbo.Jobsheets ADD CustomerLinkExpiresAt datetime2 NULL;");
 // EXEC wraps the body because CREATE OR ALTER FUNCTION must be alone in its batch, so the inner
 // quotes are doubled. Hours come from the client-wide (OutletId 0) portal settings. A missing,
 // non-numeric or out-of-range value such as 200 gives 48, while 24 gives 24.
 m.Sql("""
EXEC(N'CREATE OR ALTER FUNCTION dbo.fnRepairLinkHours(@tenant int) RETURNS int AS BEGIN
 DECLARE @hours int; SELECT @hours=TRY_CONVERT(int,JSON_VALUE(SettingsJson,''$.RepairLinkExpiryHours'')) FROM dbo.CustomerPortalSettings WHERE ClientTenantId=@tenant AND OutletId=0;
 RETURN CASE WHEN @hours BETWEEN 1 AND 168 THEN @hours ELSE 48 END; END');
""");
 // Closed jobs expire that many hours after the latest real transition into their status, else
 // after the latest delivery, else after UpdatedAt. Live, unrevoked links of open jobs move to
 // 9999-12-31 so they last until closure. The trigger sets a job's expiry once, and shortens its
 // links only when the job first enters a closed status and only if the new time is earlier.
 m.Sql("""
UPDATE j SET CustomerLinkExpiresAt=DATEADD(hour,dbo.fnRepairLinkHours(j.ClientTenantId),COALESCE(
 (SELECT MAX(h.CreatedAt) FROM dbo.JobsheetStatusHistory h WHERE h.JobsheetId=j.Id AND h.ToStatus=j.Status AND h.FromStatus<>h.ToStatus),
 (SELECT MAX(d.DeliveredAt) FROM dbo.JobsheetDeliveries d WHERE d.JobsheetId=j.Id AND j.Status='Delivered'),j.UpdatedAt))
FROM dbo.Jobsheets j WHERE j.Status IN('Delivered','Cancelled');
UPDATE l SET ExpiresAt=CASE WHEN j.CustomerLinkExpiresAt IS NOT NULL AND j.CustomerLinkExpiresAt<l.ExpiresAt THEN j.CustomerLinkExpiresAt
 WHEN j.CustomerLinkExpiresAt IS NULL AND l.ExpiresAt>SYSUTCDATETIME() AND l.RevokedAt IS NULL THEN CONVERT(datetime2,'9999-12-31') ELSE l.ExpiresAt END
FROM dbo.CustomerShortLinks l JOIN dbo.Jobsheets j ON j.PublicToken=l.DocumentToken AND j.ClientTenantId=l.ClientTenantId WHERE l.DocumentType='Repair';
EXEC(N'CREATE OR ALTER TRIGGER dbo.tr_Jobsheets_ExpireCustomerLinks ON dbo.Jobsheets AFTER INSERT,UPDATE AS BEGIN
 SET NOCOUNT ON;
 IF NOT UPDATE(Status) RETURN;
 UPDATE j SET CustomerLinkExpiresAt=DATEADD(hour,dbo.fnRepairLinkHours(j.ClientTenantId),SYSUTCDATETIME())
 FROM dbo.Jobsheets j JOIN inserted i ON i.Id=j.Id WHERE i.Status IN(''Delivered'',''Cancelled'') AND j.CustomerLinkExpiresAt IS NULL;
 UPDATE l SET ExpiresAt=j.CustomerLinkExpiresAt FROM dbo.CustomerShortLinks l JOIN dbo.Jobsheets j ON j.PublicToken=l.DocumentToken AND j.ClientTenantId=l.ClientTenantId
 JOIN inserted i ON i.Id=j.Id LEFT JOIN deleted d ON d.Id=i.Id
 WHERE l.DocumentType=''Repair'' AND i.Status IN(''Delivered'',''Cancelled'') AND (d.Id IS NULL OR d.Status NOT IN(''Delivered'',''Cancelled'')) AND j.CustomerLinkExpiresAt<l.ExpiresAt;
 END');
""");
 }
 protected override void Down(MigrationBuilder m)
 {
 m.Sql("DROP TRIGGER dbo.tr_Jobsheets_ExpireCustomerLinks; DROP FUNCTION dbo.fnRepairLinkHours; ALTER TABLE dbo.Jobsheets DROP COLUMN CustomerLinkExpiresAt;");
 }
}

/*
 * Adds the jobsheet sticker settings to BarcodeLabelSettings, then seeds the rows that switch the
 * feature on. These are a permission, its grants to three roles, a feature definition, a link to
 * every subscription plan, and enablement for some tenants. Everything runs as one batch through a
 * single Sql call. Every column add is guarded by COL_LENGTH and every insert by NOT EXISTS or a
 * MERGE, so a second run adds no duplicates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260830150000_AddJobsheetStickerFeature")]
public sealed class AddJobsheetStickerFeature : Migration
{
    /// <summary>
    /// The session key IsSuperAdmin is set to 1 before any write and reset to NULL as the last
    /// statement, so the flag lasts only while this script runs on the connection. Sticker width
    /// and height default to 500 tenths of a millimetre, 50 mm each. Every show and enable flag
    /// defaults to 1, so existing settings rows start with all sticker parts on.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Role grants look the permission up by its code, so they still work when the permission
        // row already existed and its insert was skipped. Only roles coded OWNER, MANAGER or
        // CASHIER get a grant. The MERGE refreshes name and description and sets IsActive back to
        // 1 on an existing definition, and inserts a new one with IsCore 0. Only tenants whose
        // BusinessProfileCode is MOBILE_ELECTRONICS get an enabled TenantFeatures row.
        migrationBuilder.Sql("""
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;

IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerEnabled') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerEnabled bit NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerEnabled DEFAULT 1;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerPromptAfterSave') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerPromptAfterSave bit NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerPrompt DEFAULT 1;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerWidthTenthsMm') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerWidthTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerWidth DEFAULT 500;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerHeightTenthsMm') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerHeightTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerHeight DEFAULT 500;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerShowEstimate') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerShowEstimate bit NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerEstimate DEFAULT 1;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerShowMobile') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerShowMobile bit NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerMobile DEFAULT 1;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerShowFaults') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerShowFaults bit NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerFaults DEFAULT 1;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerShowUnlock') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerShowUnlock bit NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerUnlock DEFAULT 1;

IF NOT EXISTS(SELECT 1 FROM dbo.Permissions WHERE Code=N'jobsheet.sticker.print')
    INSERT dbo.Permissions(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(N'jobsheet.sticker.print',N'Print jobsheet device stickers',N'Jobsheets',N'Capture a transient device unlock method and print a repair identification sticker.',616,1);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p
WHERE r.Code IN(N'OWNER',N'MANAGER',N'CASHIER') AND p.Code=N'jobsheet.sticker.print'
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);

MERGE dbo.FeatureDefinitions AS target
USING(VALUES(N'JOBSHEET_STICKER',N'Jobsheet device stickers',N'Post-intake repair labels with secure transient unlock capture.')) source(Code,Name,Description)
ON target.Code=source.Code WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive) VALUES(source.Code,source.Name,source.Description,0,1);
INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded)
SELECT p.Code,N'JOBSHEET_STICKER',1 FROM dbo.SubscriptionPlans p WHERE NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures x WHERE x.PlanCode=p.Code AND x.FeatureCode=N'JOBSHEET_STICKER');
INSERT dbo.TenantFeatures(ClientTenantId,FeatureCode,IsEnabled)
SELECT c.Id,N'JOBSHEET_STICKER',1 FROM dbo.ClientTenants c WHERE c.BusinessProfileCode=N'MOBILE_ELECTRONICS'
AND NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures x WHERE x.ClientTenantId=c.Id AND x.FeatureCode=N'JOBSHEET_STICKER');
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

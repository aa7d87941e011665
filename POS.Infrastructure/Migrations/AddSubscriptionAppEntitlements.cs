/*
 * Adds a JSON column of per-app entitlements to tenant subscriptions and fills it from the
 * existing capacity columns. Up first adds the column only when it is missing, then backfills in a
 * second batch, because the column must exist before an UPDATE can name it. Down removes the
 * default constraint and then the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260728200000_AddSubscriptionAppEntitlements")]
public class AddSubscriptionAppEntitlements : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'AppEntitlementsJson') IS NULL
BEGIN
    ALTER TABLE dbo.TenantSubscriptions
        ADD AppEntitlementsJson nvarchar(max) NOT NULL
            CONSTRAINT DF_TenantSubscriptions_AppEntitlementsJson DEFAULT N'[]';
END;
""");

        // Rewrites only rows whose value is blank, exactly '[]', or not valid JSON, so
        // entitlements already set are kept on a re-run. For example, MaxDevicesPerOutlet 5,
        // MaxOutlets 2 and MaxUsers 10 give seven entries: five apps with AllowedCount 5,
        // OUTLET_HUB with 2 and REPORTS with 10.
        migrationBuilder.Sql("""
UPDATE dbo.TenantSubscriptions
SET AppEntitlementsJson = CONCAT(
    N'[{"AppCode":"WINDOWS_POS","DisplayName":"Windows POS","AllowedCount":', MaxDevicesPerOutlet,
    N'},{"AppCode":"CAPTAIN","DisplayName":"Captain app","AllowedCount":', MaxDevicesPerOutlet,
    N'},{"AppCode":"PRINT_BRIDGE","DisplayName":"Print Bridge","AllowedCount":', MaxDevicesPerOutlet,
    N'},{"AppCode":"OUTLET_HUB","DisplayName":"Outlet Hub","AllowedCount":', MaxOutlets,
    N'},{"AppCode":"TABLET_POS","DisplayName":"Tablet POS","AllowedCount":', MaxDevicesPerOutlet,
    N'},{"AppCode":"REPORTS","DisplayName":"Reports app","AllowedCount":', MaxUsers,
    N'},{"AppCode":"FUTURE_APP","DisplayName":"Future apps","AllowedCount":', MaxDevicesPerOutlet,
    N'}]')
WHERE NULLIF(LTRIM(RTRIM(AppEntitlementsJson)), N'') IS NULL
   OR AppEntitlementsJson = N'[]'
   OR ISJSON(AppEntitlementsJson) = 0;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The named default is dropped first because SQL Server will not drop a column that still
        // has a default bound to it.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'AppEntitlementsJson') IS NOT NULL
BEGIN
    ALTER TABLE dbo.TenantSubscriptions
        DROP CONSTRAINT IF EXISTS DF_TenantSubscriptions_AppEntitlementsJson;
    ALTER TABLE dbo.TenantSubscriptions DROP COLUMN AppEntitlementsJson;
END;
""");
    }
}

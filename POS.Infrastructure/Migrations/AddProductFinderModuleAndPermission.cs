/*
 * Registers the Product Finder page as a non-core, active feature with a matching view permission,
 * and grants both. Up upserts the feature and permission definitions with MERGE, so a rerun
 * refreshes their text instead of adding duplicates. It links the feature to every subscription
 * plan and enables it for each tenant that already has NAV_PRODUCTS enabled. It also grants the
 * permission to four role codes, and each of these inserts is guarded by NOT EXISTS. Down deletes
 * the rows by code.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The Migration id sets this step's place in the ordered migration history, and DbContext ties it
/// to PosDbContext.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260807110000_AddProductFinderModuleAndPermission")]
public sealed class AddProductFinderModuleAndPermission : Migration
{
    /// <summary>
    /// A tenant whose NAV_PRODUCTS row is disabled or absent gets no Product Finder row. DISTINCT
    /// yields one row per tenant even if a tenant has several enabled NAV_PRODUCTS rows. The CROSS
    /// JOIN with one permission code gives one grant per matching role, and a listed role code
    /// missing from Roles is skipped. A MATCHED MERGE also sets IsActive back to 1.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The session flag IsSuperAdmin is set before the writes so they run with that context for
        // the rest of the batch.
        migrationBuilder.Sql("""
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;

MERGE dbo.FeatureDefinitions AS target
USING (VALUES (N'NAV_PRODUCT_SEARCH',N'Page · Product Finder',N'Search products, barcodes, categories and device compatibility.')) source(Code,Name,Description)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,IsCore=0,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive) VALUES(source.Code,source.Name,source.Description,0,1);

INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded)
SELECT subscriptionPlan.Code,N'NAV_PRODUCT_SEARCH',1 FROM dbo.SubscriptionPlans subscriptionPlan
WHERE NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures existing WHERE existing.PlanCode=subscriptionPlan.Code AND existing.FeatureCode=N'NAV_PRODUCT_SEARCH');

INSERT dbo.TenantFeatures(ClientTenantId,FeatureCode,IsEnabled)
SELECT DISTINCT existing.ClientTenantId,N'NAV_PRODUCT_SEARCH',1
FROM dbo.TenantFeatures existing
WHERE existing.FeatureCode=N'NAV_PRODUCTS' AND existing.IsEnabled=1
AND NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures target WHERE target.ClientTenantId=existing.ClientTenantId AND target.FeatureCode=N'NAV_PRODUCT_SEARCH');

MERGE dbo.Permissions AS target
USING (VALUES (N'products.search.view',N'Use Product Finder',N'Products',N'Search product names, barcodes, categories, outlet stock and device compatibility.',265)) source(Code,Name,GroupName,Description,DisplayOrder)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,GroupName=source.GroupName,Description=source.Description,DisplayOrder=source.DisplayOrder,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(source.Code,source.Name,source.GroupName,source.Description,source.DisplayOrder,1);

INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT role.Id,permission.Id,1
FROM dbo.Roles role CROSS JOIN dbo.Permissions permission
WHERE role.Code IN(N'OWNER',N'MANAGER',N'CASHIER',N'INVENTORY') AND permission.Code=N'products.search.view'
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions existing WHERE existing.RoleId=role.Id AND existing.PermissionId=permission.Id);
""");
    }

    /// <summary>
    /// Down removes every row carrying these codes, including any that existed before Up ran. The
    /// session flag wraps only the TenantFeatures delete and is reset to NULL right after it.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rows are deleted child first: role grants before the permission, tenant and plan links
        // before the feature definition.
        migrationBuilder.Sql("""
DELETE rolePermission FROM dbo.RolePermissions rolePermission JOIN dbo.Permissions permission ON permission.Id=rolePermission.PermissionId WHERE permission.Code=N'products.search.view';
DELETE FROM dbo.Permissions WHERE Code=N'products.search.view';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
DELETE FROM dbo.TenantFeatures WHERE FeatureCode=N'NAV_PRODUCT_SEARCH';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
DELETE FROM dbo.SubscriptionPlanFeatures WHERE FeatureCode=N'NAV_PRODUCT_SEARCH';
DELETE FROM dbo.FeatureDefinitions WHERE Code=N'NAV_PRODUCT_SEARCH';
""");
    }
}

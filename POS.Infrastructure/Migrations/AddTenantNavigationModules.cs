/*
 * Defines 26 navigation features, each with a code starting NAV_, and adds them to every
 * subscription plan. It then enables them per tenant: every tenant gets all of them except
 * GST_BILLING tenants, which receive a fixed set of 13 pages. Every insert skips rows that already
 * exist, so rows that were disabled earlier stay as they are.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260801170000_AddTenantNavigationModules")]
public sealed class AddTenantNavigationModules : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The IsSuperAdmin session value is set before any write. In LIKE, the bracketed
        // underscore matches a literal underscore, so a code such as NAVX without one is excluded.
        // A tenant is treated as GST_BILLING here unless its profile compares as different, and
        // since <> on a NULL BusinessProfileCode is not true, such a tenant also gets only the 13
        // listed pages. For example, a GST_BILLING tenant receives NAV_SALES but not
        // NAV_KITCHEN_DISPLAY.
        migrationBuilder.Sql("""
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
MERGE dbo.FeatureDefinitions AS target
USING (VALUES
(N'NAV_DASHBOARD',N'Page · Dashboard',N'Tenant dashboard and KPI workspace.'),(N'NAV_GST_BILLING',N'Page · GST Billing',N'GST invoice and estimate workspace.'),
(N'NAV_GST_READINESS',N'Page · GST Readiness',N'GST compliance setup checklist.'),(N'NAV_RESTAURANT_POS',N'Page · Restaurant POS',N'Food-service billing workspace.'),
(N'NAV_RETAIL_POS',N'Page · Retail POS',N'Retail counter billing workspace.'),(N'NAV_TABLES',N'Page · Tables / Areas',N'Dining table and area management.'),
(N'NAV_DIGITAL_ORDERS',N'Page · Digital Orders',N'QR and online order queue.'),(N'NAV_KITCHEN_DISPLAY',N'Page · Kitchen Display',N'Kitchen production display.'),
(N'NAV_SHIFTS',N'Page · Shifts',N'Cashier shifts and reconciliation.'),(N'NAV_OUTLET_CONNECTIVITY',N'Page · Outlet Connectivity',N'Outlet synchronization status.'),
(N'NAV_SALES',N'Page · Sales History',N'Invoice and sales history.'),(N'NAV_REPORTS',N'Page · Reports',N'Business and tax analytics.'),
(N'NAV_EXPENSES',N'Page · Operating Expenses',N'Expense capture and tracking.'),(N'NAV_INVENTORY',N'Page · Inventory',N'Inventory and stock operations.'),
(N'NAV_TRACEABILITY',N'Page · Serial & Batch',N'Serial and batch traceability.'),(N'NAV_CUSTOMERS',N'Page · Customers',N'Customer directory and history.'),
(N'NAV_CLIENTS',N'Admin · Client Onboarding',N'Super Admin tenant onboarding.'),(N'NAV_OUTLETS',N'Admin · Outlets',N'Outlet and branch management.'),
(N'NAV_MENUS',N'Admin · Menus',N'Outlet selling-menu management.'),(N'NAV_CATEGORIES',N'Admin · Categories',N'Category master management.'),
(N'NAV_PRODUCTS',N'Admin · Products',N'Product catalog management.'),(N'NAV_ACCESS',N'Admin · Roles & Users',N'Tenant permissions and users.'),
(N'NAV_GRN',N'Admin · GRN',N'Goods receipt and purchase operations.'),(N'NAV_CONFIGURATION',N'Admin · Configuration',N'POS and printing configuration.'),
(N'NAV_FINANCE',N'Admin · Finance',N'Tax, series and billing settings.'),(N'NAV_INTEGRATIONS',N'Admin · Integrations',N'Connected services and integrations.')
) source(Code,Name,Description)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,IsCore=0,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,IsCore,IsActive) VALUES(source.Code,source.Name,source.Description,0,1);

INSERT dbo.SubscriptionPlanFeatures(PlanCode,FeatureCode,IsIncluded)
SELECT p.Code,f.Code,1 FROM dbo.SubscriptionPlans p CROSS JOIN dbo.FeatureDefinitions f
WHERE f.Code LIKE N'NAV[_]%'
AND NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures pf WHERE pf.PlanCode=p.Code AND pf.FeatureCode=f.Code);

INSERT dbo.TenantFeatures(ClientTenantId,FeatureCode,IsEnabled)
SELECT c.Id,f.Code,1 FROM dbo.ClientTenants c CROSS JOIN dbo.FeatureDefinitions f
WHERE f.Code LIKE N'NAV[_]%'
AND (c.BusinessProfileCode<>N'GST_BILLING' OR f.Code IN
(N'NAV_DASHBOARD',N'NAV_GST_BILLING',N'NAV_GST_READINESS',N'NAV_OUTLETS',N'NAV_ACCESS',N'NAV_SHIFTS',N'NAV_SALES',N'NAV_REPORTS',N'NAV_EXPENSES',N'NAV_CUSTOMERS',N'NAV_CONFIGURATION',N'NAV_FINANCE',N'NAV_INTEGRATIONS'))
AND NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures tf WHERE tf.ClientTenantId=c.Id AND tf.FeatureCode=f.Code);
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rows that refer to NAV_ codes are deleted before the definitions themselves.
        // IsSuperAdmin is set only around the TenantFeatures delete and is cleared again before
        // FeatureDefinitions is touched.
        migrationBuilder.Sql("""
DELETE FROM dbo.SubscriptionPlanFeatures WHERE FeatureCode LIKE N'NAV[_]%';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
DELETE FROM dbo.TenantFeatures WHERE FeatureCode LIKE N'NAV[_]%';
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
DELETE FROM dbo.FeatureDefinitions WHERE Code LIKE N'NAV[_]%';
""");
    }
}

/*
 * Upserts 26 feature codes into dbo.FeatureDefinitions with a display name, description and core
 * flag. On rollback it removes the 12 codes from CUSTOMER_CRM onward, together with the plan and
 * tenant rows that name them. The first 14 codes are left in place by Down, with whatever values
 * Up gave them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260730113000_ExpandSubscriptionCapabilities")]
    public class ExpandSubscriptionCapabilities : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MERGE matches on Code. An existing row is overwritten with the listed name,
            // description and IsCore and re-enabled with IsActive=1, and a missing row is inserted
            // as active. There is no WHEN NOT MATCHED BY SOURCE branch, so catalogue rows whose
            // code is not listed keep their values. IsCore is 1 for the five codes BILLING through
            // ACCOUNTING and 0 for the other 21. Running it twice leaves the table as one run
            // does.
            migrationBuilder.Sql(@"MERGE dbo.FeatureDefinitions AS target
USING (VALUES
    (N'BILLING', N'Billing & Invoicing', N'Counter billing, payments, invoices and tax-ready receipts.', 1),
    (N'GST_REPORTS', N'GST & Tax Reports', N'GST summaries, tax snapshots and compliance-ready reporting.', 1),
    (N'INVENTORY', N'Inventory Control', N'Live stock, adjustments, valuation, reorder and movement tracking.', 1),
    (N'PURCHASING', N'Purchasing', N'Suppliers, purchase orders, GRN receiving and landed pricing.', 1),
    (N'ACCOUNTING', N'Accounts & Expenses', N'Operating expenses, payment tracking and financial controls.', 1),
    (N'TABLES_KOT', N'Tables & KOT', N'Table service, order tokens and kitchen order tickets.', 0),
    (N'KITCHEN', N'Kitchen Routing', N'Route KOT and production jobs to configured kitchen stations.', 0),
    (N'RECIPES_BOM', N'Recipes & BOM', N'Recipe composition and ingredient-level consumption.', 0),
    (N'BATCH_EXPIRY', N'Batch & Expiry', N'Batch-level stock, expiry alerts and ageing controls.', 0),
    (N'PRODUCT_VARIANTS', N'Product Variants', N'Size, colour and other variant-level pricing and stock.', 0),
    (N'SERIAL_IMEI', N'Serial / IMEI Tracking', N'Unit-level traceability for serialized products.', 0),
    (N'WEIGHTED_UOM', N'Weighted Units', N'Weighted products, UOM conversions and quantity precision.', 0),
    (N'MULTI_OUTLET', N'Multi-outlet Operations', N'Operate and report across multiple tenant-isolated outlets.', 0),
    (N'PRINT_BRIDGE', N'Local Print Bridge', N'LAN and USB printing with resilient local job delivery.', 0),
    (N'CUSTOMER_CRM', N'Customer CRM', N'Customer profiles, GST details, purchase history and engagement dates.', 0),
    (N'DISCOUNTS_COUPONS', N'Discounts & Coupons', N'Advanced coupons, eligibility rules and redemption limits.', 0),
    (N'SALES_RETURNS', N'Sales Returns & Refunds', N'Return invoices, refund settlements and payment audit.', 0),
    (N'PURCHASE_RETURNS', N'Purchase Returns', N'Supplier returns linked to completed goods receipts.', 0),
    (N'SHIFT_MANAGEMENT', N'Shift Management', N'Open, close and reconcile employee cash shifts.', 0),
    (N'APPROVAL_CONTROLS', N'Approval Controls', N'PIN and OTP approvals with a complete authorization log.', 0),
    (N'SALES_COMMISSIONS', N'Sales Commissions', N'Employee commission snapshots and sales attribution.', 0),
    (N'ADVANCED_REPORTS', N'Advanced Reports', N'Sales, GST, inventory, ageing and operational analytics.', 0),
    (N'OFFLINE_OUTLET_HUB', N'Offline Outlet Hub', N'LAN-first continuity, synchronization and outlet recovery.', 0),
    (N'DEVICE_CONTROL', N'Device & App Control', N'Trusted device registration, pairing and app entitlements.', 0),
    (N'RECEIPT_DESIGNER', N'Receipt Designer', N'Custom business headers, footers and receipt presentation.', 0),
    (N'STOCK_LEDGER', N'Stock Ledger & Audit', N'Chronological running balances and inventory audit trails.', 0)
) AS source(Code, Name, Description, IsCore)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name, Description=source.Description, IsCore=source.IsCore, IsActive=1
WHEN NOT MATCHED THEN INSERT(Code, Name, Description, IsCore, IsActive)
VALUES(source.Code, source.Name, source.Description, source.IsCore, 1);");
        }

        /// <summary>
        /// Down deletes in dependency order, removing plan links and tenant assignments before the
        /// definitions, so no SubscriptionPlanFeatures or TenantFeatures row is left naming a
        /// removed code.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The IsSuperAdmin session value is set to 1 only around the TenantFeatures delete and
            // cleared to NULL afterwards. The definition delete and any later statement on the
            // connection therefore run without it. The three IN lists must name the same twelve
            // codes, or a code left out of one list stays behind in that table.
            migrationBuilder.Sql(@"DELETE FROM dbo.SubscriptionPlanFeatures WHERE FeatureCode IN
(N'CUSTOMER_CRM',N'DISCOUNTS_COUPONS',N'SALES_RETURNS',N'PURCHASE_RETURNS',N'SHIFT_MANAGEMENT',N'APPROVAL_CONTROLS',N'SALES_COMMISSIONS',N'ADVANCED_REPORTS',N'OFFLINE_OUTLET_HUB',N'DEVICE_CONTROL',N'RECEIPT_DESIGNER',N'STOCK_LEDGER');
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
DELETE FROM dbo.TenantFeatures WHERE FeatureCode IN
(N'CUSTOMER_CRM',N'DISCOUNTS_COUPONS',N'SALES_RETURNS',N'PURCHASE_RETURNS',N'SHIFT_MANAGEMENT',N'APPROVAL_CONTROLS',N'SALES_COMMISSIONS',N'ADVANCED_REPORTS',N'OFFLINE_OUTLET_HUB',N'DEVICE_CONTROL',N'RECEIPT_DESIGNER',N'STOCK_LEDGER');
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
DELETE FROM dbo.FeatureDefinitions WHERE Code IN
(N'CUSTOMER_CRM',N'DISCOUNTS_COUPONS',N'SALES_RETURNS',N'PURCHASE_RETURNS',N'SHIFT_MANAGEMENT',N'APPROVAL_CONTROLS',N'SALES_COMMISSIONS',N'ADVANCED_REPORTS',N'OFFLINE_OUTLET_HUB',N'DEVICE_CONTROL',N'RECEIPT_DESIGNER',N'STOCK_LEDGER');");
        }
    }
}

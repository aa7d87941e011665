/*
 * Adds per-app entitlement JSON to subscription plans and fills it from each plan's existing
 * device, outlet and user limits. It sets launch prices for unpriced INR plans and creates the
 * checkout order table plus a bigint invoice sequence. Checkout orders are bound to a tenant and
 * limited to a fixed status list. Unique keys guard the operation, provider order, payment and
 * invoice number. Down refuses to run once any checkout row exists.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261115140000_AddSubscriptionCheckout")]
public sealed class AddSubscriptionCheckout : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Issued alone so the column exists before the next batch, whose CHECK and UPDATE name it,
        // is compiled. The named default gives existing rows '[]' and lets Down drop it by name.
        migrationBuilder.Sql("""
            ALTER TABLE dbo.SubscriptionPlans ADD AppEntitlementsJson nvarchar(max) NOT NULL
             CONSTRAINT DF_SubscriptionPlans_Apps DEFAULT N'[]';
            """);
        // FOR JSON PATH builds each plan a JSON array of {AppCode, AllowedCount}. For a plan with
        // MaxDevicesPerOutlet 3, MaxOutlets 2 and MaxUsers 10, WINDOWS_POS, TABLET_POS and CAPTAIN
        // get 3, PRINT_BRIDGE and OUTLET_HUB get 2, REPORTS gets 10 and FUTURE_APP gets 0. Prices
        // are written only for STARTER, BUSINESS and ENTERPRISE rows in INR whose monthly and
        // annual prices are both NULL, and COALESCE still keeps any quarterly price already set.
        // OperationId is unique per tenant, and NO CYCLE makes the invoice sequence fail past
        // 999999999 instead of restarting.
        migrationBuilder.Sql("""
            ALTER TABLE dbo.SubscriptionPlans ADD CONSTRAINT CK_SubscriptionPlans_Apps CHECK(ISJSON(AppEntitlementsJson)=1);
            UPDATE p SET AppEntitlementsJson=(SELECT app.AppCode,app.AllowedCount FROM (VALUES
             (N'WINDOWS_POS',p.MaxDevicesPerOutlet),(N'TABLET_POS',p.MaxDevicesPerOutlet),
             (N'CAPTAIN',p.MaxDevicesPerOutlet),(N'PRINT_BRIDGE',p.MaxOutlets),
             (N'OUTLET_HUB',p.MaxOutlets),(N'REPORTS',p.MaxUsers),(N'FUTURE_APP',0))app(AppCode,AllowedCount) FOR JSON PATH)
            FROM dbo.SubscriptionPlans p;
            -- Approved launch list prices: populate only previously unpriced built-in offers.
            -- Preserve negotiated amounts and existing explicitly published prices.
            UPDATE p SET MonthlyPrice=COALESCE(p.MonthlyPrice,v.Monthly),QuarterlyPrice=COALESCE(p.QuarterlyPrice,v.Quarterly),
             AnnualPrice=COALESCE(p.AnnualPrice,v.Annual),IsCustomQuote=0,OfferText=N'',UpdatedAt=SYSUTCDATETIME()
            FROM dbo.SubscriptionPlans p JOIN (VALUES
             (N'STARTER',300.00,900.00,3000.00),(N'BUSINESS',600.00,1800.00,6999.00),(N'ENTERPRISE',1000.00,3000.00,10000.00))v(Code,Monthly,Quarterly,Annual)
             ON v.Code=p.Code WHERE p.Currency=N'INR' AND p.MonthlyPrice IS NULL AND p.AnnualPrice IS NULL;
            CREATE TABLE dbo.SubscriptionCheckoutOrders
            (
             Id uniqueidentifier NOT NULL CONSTRAINT PK_SubscriptionCheckoutOrders PRIMARY KEY,
             ClientTenantId int NOT NULL REFERENCES dbo.ClientTenants(Id),
             OperationId uniqueidentifier NOT NULL,
             Status nvarchar(30) NOT NULL,
             ProviderOrderId nvarchar(80) NULL,
             PaymentId nvarchar(80) NULL,
             IsTestMode bit NOT NULL,
             KeyId nvarchar(100) NOT NULL,
             QuoteJson nvarchar(max) NOT NULL CONSTRAINT CK_SubscriptionCheckoutOrders_Quote CHECK(ISJSON(QuoteJson)=1),
             CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
             ExpiresAt datetime2 NOT NULL,
             PaidAt datetime2 NULL,
             ServiceEndsAt datetime2 NULL,
             InvoiceNumber nvarchar(16) NULL,
             LastError nvarchar(500) NOT NULL DEFAULT N'',
             CONSTRAINT UQ_SubscriptionCheckoutOrders_Operation UNIQUE(ClientTenantId,OperationId),
             CONSTRAINT CK_SubscriptionCheckoutOrders_Status CHECK(Status IN(N'Creating',N'Ready',N'CreationUnknown',N'Activated',N'ReviewRequired',N'Refunded',N'Cancelled'))
            );
            CREATE SEQUENCE dbo.SubscriptionBillingInvoiceSequence AS bigint START WITH 1 INCREMENT BY 1 MAXVALUE 999999999 NO CYCLE;
            """);
        // The filtered unique indexes let any number of rows leave ProviderOrderId, PaymentId or
        // InvoiceNumber NULL while rejecting a repeated non-NULL value. The security policy then
        // applies its tenant filter and write blocks to the new table.
        migrationBuilder.Sql("""
            CREATE UNIQUE INDEX UX_SubscriptionCheckoutOrders_Provider ON dbo.SubscriptionCheckoutOrders(ProviderOrderId) WHERE ProviderOrderId IS NOT NULL;
            CREATE UNIQUE INDEX UX_SubscriptionCheckoutOrders_Payment ON dbo.SubscriptionCheckoutOrders(PaymentId) WHERE PaymentId IS NOT NULL;
            CREATE UNIQUE INDEX UX_SubscriptionCheckoutOrders_Invoice ON dbo.SubscriptionCheckoutOrders(InvoiceNumber) WHERE InvoiceNumber IS NOT NULL;
            CREATE INDEX IX_SubscriptionCheckoutOrders_Tenant ON dbo.SubscriptionCheckoutOrders(ClientTenantId,CreatedAt DESC);
            -- Platform revenue/proofs never enter outlet stock or tenant cash journals. Only
            -- resulting Cloud-owned entitlement/audit changes are replicated to Hubs.
            ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SubscriptionCheckoutOrders;
            ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SubscriptionCheckoutOrders AFTER INSERT;
            ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SubscriptionCheckoutOrders AFTER UPDATE;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // THROW ends the batch when any checkout row exists, so nothing below runs. The security
        // predicates are dropped before the table because a table bound to a security policy
        // cannot be dropped. The check and default constraints go before the column because a
        // constrained column cannot be dropped.
        migrationBuilder.Sql("""
            IF EXISTS(SELECT 1 FROM dbo.SubscriptionCheckoutOrders) THROW 51440,'Retain subscription payment evidence; destructive downgrade is blocked.',1;
            ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP FILTER PREDICATE ON dbo.SubscriptionCheckoutOrders;
            ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP BLOCK PREDICATE ON dbo.SubscriptionCheckoutOrders AFTER INSERT;
            ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP BLOCK PREDICATE ON dbo.SubscriptionCheckoutOrders AFTER UPDATE;
            DROP TABLE dbo.SubscriptionCheckoutOrders;
            DROP SEQUENCE dbo.SubscriptionBillingInvoiceSequence;
            ALTER TABLE dbo.SubscriptionPlans DROP CONSTRAINT CK_SubscriptionPlans_Apps;
            ALTER TABLE dbo.SubscriptionPlans DROP CONSTRAINT DF_SubscriptionPlans_Apps;
            ALTER TABLE dbo.SubscriptionPlans DROP COLUMN AppEntitlementsJson;
            """);
    }
}

/*
 * Moves the subscription invoice sequence to start no lower than 101 with a ceiling of 99999999.
 * On databases that are not Hubs, it then resets the TRIAL and STARTER feature grants to fixed
 * lists and updates their descriptions. The two halves run in separate transactions, and Down
 * refuses to rewind either.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261115234000_CurateSubscriptionPlansAndInvoiceSeries")]
public sealed class CurateSubscriptionPlansAndInvoiceSeries : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A current value of 99999999 or more aborts with error 51446 before the maximum is
        // lowered. Below 101 the sequence restarts at 101, so a never-used sequence at its start
        // value 1 hands out 101 next, while one already at 500 is left alone. NO CACHE avoids gaps
        // from cached values lost on an unexpected shutdown.
        migrationBuilder.Sql("""
            IF (SELECT CONVERT(bigint,current_value) FROM sys.sequences WHERE object_id=OBJECT_ID('dbo.SubscriptionBillingInvoiceSequence'))>=99999999
             THROW 51446,'Subscription invoice series requires an operator-reviewed replacement before upgrading.',1;
            IF (SELECT CONVERT(bigint,current_value) FROM sys.sequences WHERE object_id=OBJECT_ID('dbo.SubscriptionBillingInvoiceSequence'))<101
             ALTER SEQUENCE dbo.SubscriptionBillingInvoiceSequence RESTART WITH 101;
            ALTER SEQUENCE dbo.SubscriptionBillingInvoiceSequence MAXVALUE 99999999 NO CYCLE NO CACHE;
            """);

        // Running this no-op with suppressTransaction commits the sequence changes before the
        // catalogue batch opens its own transaction.
        migrationBuilder.Sql("SELECT 1; -- schema/configuration transaction boundary", suppressTransaction: true);
        // @retail is @basic plus the purchasing, accounting and tracking codes. The DELETE drops
        // any TRIAL or STARTER grant outside its list. The MERGE then includes every listed code
        // that is an active FeatureDefinitions row, setting IsIncluded back to 1 where it was 0
        // and inserting any missing pair. A listed but inactive feature is not inserted, though an
        // existing row for it survives the DELETE.
        migrationBuilder.Sql("""
            -- An existing Hub receives catalogue grants from Cloud, never from a local upgrade.
            IF OBJECT_ID(N'dbo.OutletHubConfiguration',N'U') IS NOT NULL RETURN;
            DECLARE @basic TABLE(Code nvarchar(80) PRIMARY KEY);
            INSERT @basic VALUES
            ('BILLING'),('GST_REPORTS'),('INVENTORY'),('CUSTOMER_CRM'),('SALES_RETURNS'),
            ('SHIFT_MANAGEMENT'),('PRINT_BRIDGE'),('DEVICE_CONTROL'),('RECEIPT_DESIGNER'),
            ('NAV_DASHBOARD'),('NAV_GST_BILLING'),('NAV_GST_READINESS'),('NAV_RETAIL_POS'),
            ('NAV_SHIFTS'),('NAV_SALES'),('NAV_INVENTORY'),('NAV_CUSTOMERS'),('NAV_OUTLETS'),
            ('NAV_MENUS'),('NAV_CATEGORIES'),('NAV_PRODUCTS'),('NAV_ACCESS'),('NAV_CONFIGURATION'),('NAV_FINANCE');
            DECLARE @retail TABLE(Code nvarchar(80) PRIMARY KEY);
            INSERT @retail SELECT Code FROM @basic;
            INSERT @retail VALUES
            ('ACCOUNTING'),('PURCHASING'),('PURCHASE_RETURNS'),('BATCH_EXPIRY'),('PRODUCT_VARIANTS'),
            ('SERIAL_IMEI'),('WEIGHTED_UOM'),('STOCK_LEDGER'),('DISCOUNTS_COUPONS'),
            ('NAV_ACCOUNTS'),('NAV_EXPENSES'),('NAV_GRN'),('NAV_TRACEABILITY'),('NAV_PRODUCT_SEARCH');

            DELETE pf FROM dbo.SubscriptionPlanFeatures pf
            WHERE (pf.PlanCode='TRIAL' AND NOT EXISTS(SELECT 1 FROM @basic b WHERE b.Code=pf.FeatureCode))
               OR (pf.PlanCode='STARTER' AND NOT EXISTS(SELECT 1 FROM @retail b WHERE b.Code=pf.FeatureCode));
            MERGE dbo.SubscriptionPlanFeatures WITH(HOLDLOCK) AS target
            USING (
             SELECT 'TRIAL' PlanCode,b.Code FeatureCode FROM @basic b JOIN dbo.FeatureDefinitions f ON f.Code=b.Code AND f.IsActive=1
             UNION ALL
             SELECT 'STARTER',b.Code FROM @retail b JOIN dbo.FeatureDefinitions f ON f.Code=b.Code AND f.IsActive=1
            ) AS source ON source.PlanCode=target.PlanCode AND source.FeatureCode=target.FeatureCode
            WHEN MATCHED THEN UPDATE SET IsIncluded=1
            WHEN NOT MATCHED THEN INSERT(PlanCode,FeatureCode,IsIncluded) VALUES(source.PlanCode,source.FeatureCode,1);
            UPDATE dbo.SubscriptionPlans SET Description=CASE Code
             WHEN 'TRIAL' THEN N'Get started with essential billing, GST, stock and customer tools.'
             WHEN 'STARTER' THEN N'Complete single-outlet retail with purchasing, accounts and product tracking.'
             ELSE Description END,UpdatedAt=SYSUTCDATETIME() WHERE Code IN('TRIAL','STARTER');
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder) =>
        throw new NotSupportedException("Restore a verified matching backup and runtime; invoice serials and published plan grants must not be rewound.");
}

/*
 * Grants the BUSINESS and ENTERPRISE plans every active feature they lack and rewrites both plans'
 * descriptions. Client navigation and SMS features are left out, and BUSINESS also does not get
 * sales commissions. Down always throws.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261115235500_CompletePaidPlanCapabilityTiers")]
public sealed class CompletePaidPlanCapabilityTiers : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // RETURN ends the batch on a Hub database, which skips both the merge and the description
        // update. The merge only inserts missing pairs, so an existing row keeps its value, even
        // one with IsIncluded 0. The [_] bracket makes the underscore literal, so 'SMS_X' is
        // excluded but 'SMSX' is not. The CASE ELSE branch gives ENTERPRISE its text.
        migrationBuilder.Sql("""
            -- Upgrades on an existing Hub retain the authoritative Cloud catalogue.
            IF OBJECT_ID(N'dbo.OutletHubConfiguration',N'U') IS NOT NULL RETURN;
            MERGE dbo.SubscriptionPlanFeatures WITH(HOLDLOCK) AS target
            USING (
             SELECT p.Code PlanCode,f.Code FeatureCode
             FROM dbo.SubscriptionPlans p CROSS JOIN dbo.FeatureDefinitions f
             WHERE p.Code IN('BUSINESS','ENTERPRISE') AND f.IsActive=1
             -- Messaging is separately opted in; a commercial tier must never enable it.
             AND f.Code<>'NAV_CLIENTS' AND f.Code NOT LIKE 'SMS[_]%'
             AND (p.Code='ENTERPRISE' OR f.Code<>'SALES_COMMISSIONS')
            ) AS source ON source.PlanCode=target.PlanCode AND source.FeatureCode=target.FeatureCode
            WHEN NOT MATCHED THEN INSERT(PlanCode,FeatureCode,IsIncluded) VALUES(source.PlanCode,source.FeatureCode,1);
            UPDATE dbo.SubscriptionPlans SET Description=CASE Code
             WHEN 'BUSINESS' THEN N'Advanced reporting, multi-outlet operations, offline continuity, repairs and custom orders.'
             ELSE N'Full operational suite and sales commissions with capacity for larger teams.' END,
             UpdatedAt=SYSUTCDATETIME() WHERE Code IN('BUSINESS','ENTERPRISE');
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder) =>
        throw new NotSupportedException("Restore the verified matching backup and runtime; published plan grants must not be silently removed.");
}

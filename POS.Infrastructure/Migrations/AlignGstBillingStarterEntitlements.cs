/*
 * For GST_BILLING tenants with at most one active outlet, including those with none, switches off
 * an enabled MULTI_OUTLET feature. It then re-runs, for every GST_BILLING tenant, the provisioning
 * refresh and GST readiness procedures. The OBJECT_ID checks let each call be skipped when its
 * procedure is not present in the database.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260731203000_AlignGstBillingStarterEntitlements")]
public sealed class AlignGstBillingStarterEntitlements : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // UpdatedAt is stamped only on rows that actually change, because the filter requires
        // IsEnabled=1. Tenants with two or more active outlets keep MULTI_OUTLET enabled.
        migrationBuilder.Sql("""
UPDATE tf
SET IsEnabled=0,UpdatedAt=SYSUTCDATETIME()
FROM dbo.TenantFeatures tf
JOIN dbo.ClientTenants c ON c.Id=tf.ClientTenantId
WHERE c.BusinessProfileCode=N'GST_BILLING'
  AND tf.FeatureCode=N'MULTI_OUTLET'
  AND tf.IsEnabled=1
  AND (SELECT COUNT(*) FROM dbo.Outlets o WHERE o.ClientTenantId=c.Id AND o.IsActive=1)<=1;

DECLARE @TenantId int;
DECLARE tenants CURSOR LOCAL FAST_FORWARD FOR
SELECT Id FROM dbo.ClientTenants WHERE BusinessProfileCode=N'GST_BILLING';
OPEN tenants;
FETCH NEXT FROM tenants INTO @TenantId;
WHILE @@FETCH_STATUS=0
BEGIN
    IF OBJECT_ID(N'dbo.usp_TenantProvisioning_Refresh',N'P') IS NOT NULL
        EXEC dbo.usp_TenantProvisioning_Refresh @TenantId;
    IF OBJECT_ID(N'dbo.usp_GstBilling_Readiness',N'P') IS NOT NULL
        EXEC dbo.usp_GstBilling_Readiness @TenantId;
    FETCH NEXT FROM tenants INTO @TenantId;
END;
CLOSE tenants;
DEALLOCATE tenants;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

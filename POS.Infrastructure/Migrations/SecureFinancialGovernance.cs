/*
 * Adds tenant row-level security to the audit export table, but only when the tenant policy exists
 * and the table has no predicates yet. The filter predicate limits the rows that can be read. The
 * block predicate rejects inserts for other tenants. Down leaves both predicates in place.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260803121000_SecureFinancialGovernance")]
public class SecureFinancialGovernance : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF OBJECT_ID(N'Security.TenantFoundationPolicy',N'SP') IS NOT NULL
AND NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.FinancialAuditExports'))
BEGIN
 EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialAuditExports');
 EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialAuditExports AFTER INSERT');
END;");
    }
    protected override void Down(MigrationBuilder migrationBuilder) { }
}

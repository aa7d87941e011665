/*
 * Creates a tenant-scoped record of outlet authority handovers. Each row names the target hub, the
 * previous primaries as JSON and who confirmed isolation, and the confirmation time defaults to
 * the server's UTC clock.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911210000_AddAuthorityHandoverAudit")]
public sealed class AddAuthorityHandoverAudit : Migration
{
    /// <summary>
    /// The table gets a filter predicate and insert and update block predicates. Rows are therefore
    /// readable and writable only when Security.fn_TenantAccess accepts their ClientTenantId.
    /// </summary>
    protected override void Up(MigrationBuilder m)
        => m.Sql(@"CREATE TABLE dbo.OutletAuthorityHandovers(
 Id uniqueidentifier NOT NULL PRIMARY KEY DEFAULT NEWID(),ClientTenantId int NOT NULL,OutletId int NOT NULL,
 TargetHubId nvarchar(120) NOT NULL,PreviousPrimariesJson nvarchar(max) NOT NULL,
 IsolationConfirmedBy nvarchar(200) NOT NULL,ConfirmedAtUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy
 ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityHandovers,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityHandovers AFTER INSERT,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletAuthorityHandovers AFTER UPDATE');", false);
    /// <summary>
    /// Rollback is refused, so once the table exists it stays.
    /// </summary>
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain writer isolation attestations.");
}

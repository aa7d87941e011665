/*
 * Makes outlet codes unique within each tenant instead of across the whole table, replacing the
 * global unique index with one on ClientTenantId and Code. The existence checks let either
 * direction be run more than once without error.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260801183000_ScopeOutletCodesAndHardenCapacity")]
public sealed class ScopeOutletCodesAndHardenCapacity : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The global index is dropped before the scoped one is created. Creating the scoped unique
        // index fails if any tenant already has two outlets with the same code.
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Outlets') AND name=N'IX_Outlets_Code')
    DROP INDEX IX_Outlets_Code ON dbo.Outlets;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Outlets') AND name=N'IX_Outlets_ClientTenantId_Code')
    CREATE UNIQUE INDEX IX_Outlets_ClientTenantId_Code ON dbo.Outlets(ClientTenantId,Code);
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Restoring the global unique index fails if two tenants have come to share an outlet code
        // while the scoped index was in place.
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Outlets') AND name=N'IX_Outlets_ClientTenantId_Code')
    DROP INDEX IX_Outlets_ClientTenantId_Code ON dbo.Outlets;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Outlets') AND name=N'IX_Outlets_Code')
    CREATE UNIQUE INDEX IX_Outlets_Code ON dbo.Outlets(Code);
""");
    }
}

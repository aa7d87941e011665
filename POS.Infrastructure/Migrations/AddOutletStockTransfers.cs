/*
 * Creates three tenant-scoped tables for stock moving between outlets: routes, dispatches and
 * receipts. Each holds a payload JSON with its hash and a check that the source and destination
 * outlets differ. Receipts also carry an OperationId unique across the table, so one operation
 * yields at most one receipt. All three get a tenant filter plus insert and update block
 * predicates.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911170000_AddOutletStockTransfers")]
public sealed class AddOutletStockTransfers : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        // The dispatch index leads with tenant and destination and serves lookups of dispatches
        // arriving at an outlet. The receipt index leads with tenant and source and serves lookups
        // of receipts against a sending outlet. Both indexes end in Id.
        m.Sql(@"CREATE TABLE dbo.OutletStockRoutes(
 Id uniqueidentifier NOT NULL PRIMARY KEY, ClientTenantId int NOT NULL,
 SourceOutletId int NOT NULL, DestinationOutletId int NOT NULL,
 PayloadJson nvarchar(max) NOT NULL, PayloadHash varchar(64) NOT NULL,
 CONSTRAINT CK_OutletStockRoute_Outlets CHECK(SourceOutletId<>DestinationOutletId));
CREATE TABLE dbo.OutletStockDispatches(
 Id uniqueidentifier NOT NULL PRIMARY KEY, ClientTenantId int NOT NULL,
 SourceOutletId int NOT NULL, DestinationOutletId int NOT NULL,
 PayloadJson nvarchar(max) NOT NULL, PayloadHash varchar(64) NOT NULL,
 CONSTRAINT CK_OutletStockDispatch_Outlets CHECK(SourceOutletId<>DestinationOutletId));
CREATE TABLE dbo.OutletStockReceipts(
 Id uniqueidentifier NOT NULL PRIMARY KEY, OperationId uniqueidentifier NOT NULL UNIQUE,
 ClientTenantId int NOT NULL, SourceOutletId int NOT NULL, DestinationOutletId int NOT NULL,
 PayloadJson nvarchar(max) NOT NULL, PayloadHash varchar(64) NOT NULL,
 CONSTRAINT CK_OutletStockReceipt_Outlets CHECK(SourceOutletId<>DestinationOutletId));
CREATE INDEX IX_OutletStockDispatch_Destination ON dbo.OutletStockDispatches(ClientTenantId,DestinationOutletId,Id);
CREATE INDEX IX_OutletStockReceipt_Source ON dbo.OutletStockReceipts(ClientTenantId,SourceOutletId,Id);
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy
 ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockRoutes,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockRoutes AFTER INSERT,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockRoutes AFTER UPDATE,
 ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockDispatches,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockDispatches AFTER INSERT,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockDispatches AFTER UPDATE,
 ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockReceipts,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockReceipts AFTER INSERT,
 ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.OutletStockReceipts AFTER UPDATE');", false);
    }
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain transfer dispatches and receipt identities.");
}

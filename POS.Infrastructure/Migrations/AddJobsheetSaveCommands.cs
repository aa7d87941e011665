/*
 * Creates receipts for jobsheet save commands keyed by tenant and operation id, so a repeated
 * operation id within one tenant cannot insert a second receipt. Each receipt keeps a 64-character
 * request hash and a public token. Rows are tenant-filtered and insert-checked, and rollback is
 * refused.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911120000_AddJobsheetSaveCommands")]
public sealed class AddJobsheetSaveCommands : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        m.Sql(@"CREATE TABLE dbo.JobsheetSaveCommands(ClientTenantId int NOT NULL,OutletId int NOT NULL,OperationId uniqueidentifier NOT NULL,
 RequestHash char(64) NOT NULL,PublicToken uniqueidentifier NOT NULL,
 CONSTRAINT PK_JobsheetSaveCommands PRIMARY KEY(ClientTenantId,OperationId));
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.JobsheetSaveCommands');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.JobsheetSaveCommands AFTER INSERT');", false);
    }
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain jobsheet command receipts to prevent duplicate advances.");
}

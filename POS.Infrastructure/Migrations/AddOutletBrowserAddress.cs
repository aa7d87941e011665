/*
 * Adds a nullable BrowserBaseUrl column, up to 512 characters, to dbo.OutletHubRegistrations with
 * raw SQL and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(Data.PosDbContext))]
[Migration("20260912010000_AddOutletBrowserAddress")]
public sealed class AddOutletBrowserAddress:Migration {
    /// <summary>
    /// NULL lets existing registration rows stay valid without needing a default value.
    /// </summary>
    protected override void Up(MigrationBuilder m)=>m.Sql(@"ALTER TABLE dbo.OutletHubRegistrations ADD BrowserBaseUrl nvarchar(512) NULL;",false);
    protected override void Down(MigrationBuilder m)=>m.Sql(@"ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN BrowserBaseUrl;",false);
}

/*
 * Widens dbo.AppSettings.Value to nvarchar(max) NOT NULL when the table exists and the column
 * still has a bounded length.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260804190000_AddPlatformMaintenanceControl")]
public sealed class AddPlatformMaintenanceControl : Migration
{
    /// <summary>
    /// COL_LENGTH returns -1 for a max column, so a column that is already widened is skipped. A
    /// missing column gives NULL, the comparison is not true, and nothing runs. The ALTER fails if
    /// any existing row holds NULL in Value.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(
@"IF OBJECT_ID(N'dbo.AppSettings', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.AppSettings', N'Value') <> -1
BEGIN
    ALTER TABLE dbo.AppSettings ALTER COLUMN Value nvarchar(max) NOT NULL;
END;");

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}

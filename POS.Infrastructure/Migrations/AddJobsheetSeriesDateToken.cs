/*
 * Adds a non-null DateToken column to JobsheetSeriesSettings and removes it on rollback. Both
 * directions are guarded by COL_LENGTH, so running either one twice does nothing the second time.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260802020000_AddJobsheetSeriesDateToken")]
    public sealed class AddJobsheetSeriesDateToken : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The named default constraint fills the existing rows, which is what allows a NOT
            // NULL column to be added to a table that already has data.
            migrationBuilder.Sql(@"IF COL_LENGTH('dbo.JobsheetSeriesSettings','DateToken') IS NULL
    ALTER TABLE dbo.JobsheetSeriesSettings ADD DateToken nvarchar(20) NOT NULL CONSTRAINT DF_JobsheetSeriesSettings_DateToken DEFAULT N'';", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server will not drop a column that a default constraint depends on. The
            // constraint is therefore found by its column through sys.default_constraints,
            // whatever its name, and dropped with dynamic SQL first.
            migrationBuilder.Sql(@"IF COL_LENGTH('dbo.JobsheetSeriesSettings','DateToken') IS NOT NULL
BEGIN
    DECLARE @constraint sysname;
    SELECT @constraint=dc.name FROM sys.default_constraints dc JOIN sys.columns c ON c.default_object_id=dc.object_id
    WHERE dc.parent_object_id=OBJECT_ID('dbo.JobsheetSeriesSettings') AND c.name='DateToken';
    IF @constraint IS NOT NULL EXEC(N'ALTER TABLE dbo.JobsheetSeriesSettings DROP CONSTRAINT ['+@constraint+N']');
    ALTER TABLE dbo.JobsheetSeriesSettings DROP COLUMN DateToken;
END", suppressTransaction: false);
        }
    }
}

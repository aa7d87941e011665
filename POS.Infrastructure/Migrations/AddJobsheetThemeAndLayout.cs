/*
 * Adds Theme and ContentLayout text columns to dbo.JobsheetTemplateSettings, defaulting to
 * 'Premium Emerald' and 'Service Classic', and removes them again on Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260805170000_AddJobsheetThemeAndLayout")]
public sealed class AddJobsheetThemeAndLayout : Migration
{
    /// <summary>
    /// Each ALTER has its own COL_LENGTH guard, so the Up batch also works on a table that already
    /// has one or both columns.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(@"IF COL_LENGTH('dbo.JobsheetTemplateSettings','Theme') IS NULL
    ALTER TABLE dbo.JobsheetTemplateSettings ADD Theme nvarchar(40) NOT NULL CONSTRAINT DF_JobsheetTemplate_Theme DEFAULT N'Premium Emerald';
IF COL_LENGTH('dbo.JobsheetTemplateSettings','ContentLayout') IS NULL
    ALTER TABLE dbo.JobsheetTemplateSettings ADD ContentLayout nvarchar(40) NOT NULL CONSTRAINT DF_JobsheetTemplate_ContentLayout DEFAULT N'Service Classic';");

    /// <summary>
    /// Down drops each named default constraint before its column, because SQL Server refuses to
    /// drop a column that a default still references, so these names must match the ones in Up.
    /// Columns go in the reverse of Up's order, and each drop is skipped when its column is already
    /// gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(@"IF COL_LENGTH('dbo.JobsheetTemplateSettings','ContentLayout') IS NOT NULL BEGIN ALTER TABLE dbo.JobsheetTemplateSettings DROP CONSTRAINT DF_JobsheetTemplate_ContentLayout; ALTER TABLE dbo.JobsheetTemplateSettings DROP COLUMN ContentLayout; END;
IF COL_LENGTH('dbo.JobsheetTemplateSettings','Theme') IS NOT NULL BEGIN ALTER TABLE dbo.JobsheetTemplateSettings DROP CONSTRAINT DF_JobsheetTemplate_Theme; ALTER TABLE dbo.JobsheetTemplateSettings DROP COLUMN Theme; END;");
}

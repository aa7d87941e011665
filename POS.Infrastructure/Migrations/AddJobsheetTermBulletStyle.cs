/*
 * Adds a BulletStyle column to the jobsheet template table; Down undoes it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260801233000_AddJobsheetTermBulletStyle")]
public sealed class AddJobsheetTermBulletStyle : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is NOT NULL, its named default fills every existing template row with
        // Numbered.
        migrationBuilder.Sql(@"ALTER TABLE dbo.JobsheetTemplateSettings ADD BulletStyle nvarchar(20) NOT NULL CONSTRAINT DF_JobsheetTemplate_BulletStyle DEFAULT N'Numbered';", suppressTransaction: false);
    }
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The default constraint is dropped first, as SQL Server refuses to drop a column that
        // still has one bound.
        migrationBuilder.Sql(@"ALTER TABLE dbo.JobsheetTemplateSettings DROP CONSTRAINT DF_JobsheetTemplate_BulletStyle; ALTER TABLE dbo.JobsheetTemplateSettings DROP COLUMN BulletStyle;", suppressTransaction: false);
    }
}

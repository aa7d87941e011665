/*
 * Adds FieldLayoutJson to BarcodeLabelSettings as an nvarchar(max) column, but only when it is
 * absent. Its default '{}' is an empty JSON object, so rows that existed before the migration hold
 * parseable JSON rather than an empty string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260816133000_AddBarcodePerFieldLayout")]
public sealed class AddBarcodePerFieldLayout : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF COL_LENGTH('BarcodeLabelSettings', 'FieldLayoutJson') IS NULL ALTER TABLE BarcodeLabelSettings ADD FieldLayoutJson nvarchar(max) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_FieldLayoutJson DEFAULT '{}';
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}

/*
 * Adds the integer RollGapTenthsMm column to BarcodeLabelSettings when COL_LENGTH reports it
 * missing. The IF covers all three indented lines because together they form a single ALTER
 * statement. Existing rows get the named default 20.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260820090000_AddBarcodeRollGap")]
public sealed class AddBarcodeRollGap : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF COL_LENGTH('BarcodeLabelSettings', 'RollGapTenthsMm') IS NULL
    ALTER TABLE BarcodeLabelSettings ADD RollGapTenthsMm int NOT NULL
        CONSTRAINT DF_BarcodeLabelSettings_RollGapTenthsMm DEFAULT 20;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}

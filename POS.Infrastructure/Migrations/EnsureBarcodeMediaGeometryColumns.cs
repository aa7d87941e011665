/*
 * Adds a column gap and left and right liner widths, all in tenths of a millimetre, to
 * BarcodeLabelSettings when they are absent. Existing rows get 0 for each.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260830123000_EnsureBarcodeMediaGeometryColumns")]
public sealed class EnsureBarcodeMediaGeometryColumns : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Unlike the other scripts here, the table name has no dbo prefix, so SQL Server resolves
        // it in the connecting user's default schema. On a second run each column is found and its
        // ALTER is skipped.
        migrationBuilder.Sql("""
IF COL_LENGTH('BarcodeLabelSettings', 'ColumnGapTenthsMm') IS NULL
    ALTER TABLE BarcodeLabelSettings ADD ColumnGapTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_ColumnGap DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'LinerLeftTenthsMm') IS NULL
    ALTER TABLE BarcodeLabelSettings ADD LinerLeftTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_LinerLeft DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'LinerRightTenthsMm') IS NULL
    ALTER TABLE BarcodeLabelSettings ADD LinerRightTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_LinerRight DEFAULT 0;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

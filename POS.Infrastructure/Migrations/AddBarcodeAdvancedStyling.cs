/*
 * Extends BarcodeLabelSettings with seven styling columns: three text settings and four integer
 * settings. Up runs one SQL batch in which each ALTER has its own guard, so running it again, or
 * running it against a database that already has some of these columns, adds only the missing
 * ones.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260816123000_AddBarcodeAdvancedStyling")]
public class AddBarcodeAdvancedStyling : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // COL_LENGTH returns NULL when the column is absent, and each IF covers only the one ALTER
        // after it. Every column is NOT NULL with a named default, so SQL Server fills existing
        // rows with that default instead of rejecting the ALTER on a non-empty table. For example,
        // BoldFontWeight becomes 800 and BorderRadiusTenthsMm becomes 0.
        migrationBuilder.Sql("""
IF COL_LENGTH('BarcodeLabelSettings', 'FontFamily') IS NULL ALTER TABLE BarcodeLabelSettings ADD FontFamily nvarchar(30) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_FontFamily DEFAULT 'Arial';
IF COL_LENGTH('BarcodeLabelSettings', 'FontStyle') IS NULL ALTER TABLE BarcodeLabelSettings ADD FontStyle nvarchar(10) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_FontStyle DEFAULT 'normal';
IF COL_LENGTH('BarcodeLabelSettings', 'TextAlign') IS NULL ALTER TABLE BarcodeLabelSettings ADD TextAlign nvarchar(10) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_TextAlign DEFAULT 'center';
IF COL_LENGTH('BarcodeLabelSettings', 'BoldFontWeight') IS NULL ALTER TABLE BarcodeLabelSettings ADD BoldFontWeight int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_BoldFontWeight DEFAULT 800;
IF COL_LENGTH('BarcodeLabelSettings', 'BorderWidthTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD BorderWidthTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_BorderWidth DEFAULT 2;
IF COL_LENGTH('BarcodeLabelSettings', 'BorderRadiusTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD BorderRadiusTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_BorderRadius DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'BarcodeSidePaddingTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD BarcodeSidePaddingTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_BarcodeSidePadding DEFAULT 5;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}

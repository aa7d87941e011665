/*
 * Adds eleven integer columns to BarcodeLabelSettings: eight per-field font sizes, plus inner
 * padding, field gap and barcode height. It relies on the table from AddBarcodeLabelSettings,
 * whose migration identifier sorts earlier, so EF Core applies that migration first. If the table
 * were absent, COL_LENGTH would return NULL and the ALTER would fail.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260816113000_AddBarcodeLabelTypography")]
public class AddBarcodeLabelTypography : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each IF guards only its own ALTER, so a database that already holds, say, ClientFontSize
        // and PriceFontSize gets only the other nine columns. The named defaults fill rows saved
        // before this runs, which then read PriceFontSize 10, SkuFontSize 6, InnerPaddingTenthsMm
        // 15 and BarcodeHeightMm 8. Because the constraints are named, a later script can drop
        // them by name before dropping a column.
        migrationBuilder.Sql("""
IF COL_LENGTH('BarcodeLabelSettings', 'ClientFontSize') IS NULL ALTER TABLE BarcodeLabelSettings ADD ClientFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_ClientFontSize DEFAULT 8;
IF COL_LENGTH('BarcodeLabelSettings', 'ProductFontSize') IS NULL ALTER TABLE BarcodeLabelSettings ADD ProductFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_ProductFontSize DEFAULT 8;
IF COL_LENGTH('BarcodeLabelSettings', 'PriceFontSize') IS NULL ALTER TABLE BarcodeLabelSettings ADD PriceFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PriceFontSize DEFAULT 10;
IF COL_LENGTH('BarcodeLabelSettings', 'BrandFontSize') IS NULL ALTER TABLE BarcodeLabelSettings ADD BrandFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_BrandFontSize DEFAULT 7;
IF COL_LENGTH('BarcodeLabelSettings', 'SkuFontSize') IS NULL ALTER TABLE BarcodeLabelSettings ADD SkuFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_SkuFontSize DEFAULT 6;
IF COL_LENGTH('BarcodeLabelSettings', 'DigitsFontSize') IS NULL ALTER TABLE BarcodeLabelSettings ADD DigitsFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_DigitsFontSize DEFAULT 7;
IF COL_LENGTH('BarcodeLabelSettings', 'ContactFontSize') IS NULL ALTER TABLE BarcodeLabelSettings ADD ContactFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_ContactFontSize DEFAULT 6;
IF COL_LENGTH('BarcodeLabelSettings', 'SecretFontSize') IS NULL ALTER TABLE BarcodeLabelSettings ADD SecretFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_SecretFontSize DEFAULT 6;
IF COL_LENGTH('BarcodeLabelSettings', 'InnerPaddingTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD InnerPaddingTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_InnerPaddingTenthsMm DEFAULT 15;
IF COL_LENGTH('BarcodeLabelSettings', 'FieldGapTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD FieldGapTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_FieldGapTenthsMm DEFAULT 3;
IF COL_LENGTH('BarcodeLabelSettings', 'BarcodeHeightMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD BarcodeHeightMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_BarcodeHeightMm DEFAULT 8;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}

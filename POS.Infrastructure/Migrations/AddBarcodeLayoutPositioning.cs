/*
 * Adds six positioning columns to BarcodeLabelSettings: three alignment strings, two integer
 * offsets and a bit flag. Every ALTER sits behind its own COL_LENGTH check, so repeated runs skip
 * columns that are already present.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260816130000_AddBarcodeLayoutPositioning")]
public sealed class AddBarcodeLayoutPositioning : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows receive the defaults: each alignment reads 'center', both offsets read 0,
        // and ContactOnNewLine reads 1, which is true for a bit column. nvarchar(10) limits the
        // alignment values to ten characters, so any value written to them must fit that length.
        migrationBuilder.Sql("""
IF COL_LENGTH('BarcodeLabelSettings', 'VerticalAlign') IS NULL ALTER TABLE BarcodeLabelSettings ADD VerticalAlign nvarchar(10) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_VerticalAlign DEFAULT 'center';
IF COL_LENGTH('BarcodeLabelSettings', 'BarcodeAlign') IS NULL ALTER TABLE BarcodeLabelSettings ADD BarcodeAlign nvarchar(10) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_BarcodeAlign DEFAULT 'center';
IF COL_LENGTH('BarcodeLabelSettings', 'FooterAlign') IS NULL ALTER TABLE BarcodeLabelSettings ADD FooterAlign nvarchar(10) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_FooterAlign DEFAULT 'center';
IF COL_LENGTH('BarcodeLabelSettings', 'HorizontalOffsetTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD HorizontalOffsetTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_HorizontalOffset DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'VerticalOffsetTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD VerticalOffsetTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_VerticalOffset DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'ContactOnNewLine') IS NULL ALTER TABLE BarcodeLabelSettings ADD ContactOnNewLine bit NOT NULL CONSTRAINT DF_BarcodeLabelSettings_ContactNewLine DEFAULT 1;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}

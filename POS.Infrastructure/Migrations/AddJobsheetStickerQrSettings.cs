/*
 * Adds a QR code on/off flag and a QR size to the jobsheet sticker settings, each created only
 * when missing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260830163000_AddJobsheetStickerQrSettings")]
public sealed class AddJobsheetStickerQrSettings : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows get the QR shown (1) and a size of 140 tenths of a millimetre, 14 mm.
        // AddRasterLabelQualityControls later raises any size below 120 to 120, but it leaves 140
        // as it is.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerShowQrCode') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerShowQrCode bit NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerQr DEFAULT 1;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerQrSizeTenthsMm') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerQrSizeTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerQrSize DEFAULT 140;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

/*
 * Adds a raster threshold percentage to barcode label settings, defaulting to 72, and lifts small
 * jobsheet sticker QR sizes up to a floor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260906120000_AddRasterLabelQualityControls")]
public sealed class AddRasterLabelQualityControls : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The UPDATE needs JobsheetStickerQrSizeTenthsMm, which AddJobsheetStickerQrSettings adds
        // and which sorts earlier by migration id. A stored 100 becomes 120, while 140 stays 140.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'RasterThresholdPercent') IS NULL
    ALTER TABLE dbo.BarcodeLabelSettings ADD RasterThresholdPercent int NOT NULL
        CONSTRAINT DF_BarcodeLabelSettings_RasterThresholdPercent DEFAULT 72;
UPDATE dbo.BarcodeLabelSettings SET JobsheetStickerQrSizeTenthsMm=120 WHERE JobsheetStickerQrSizeTenthsMm<120;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

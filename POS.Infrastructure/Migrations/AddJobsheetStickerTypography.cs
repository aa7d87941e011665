/*
 * Adds the sticker typography columns to BarcodeLabelSettings. These are one font family name and
 * four integer sizes, for the number, device, detail and unlock text. Each ALTER is skipped when
 * its column already exists, so reapplying is harmless.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260830153000_AddJobsheetStickerTypography")]
public sealed class AddJobsheetStickerTypography : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing and new rows start with Arial and sizes 13, 10, 8 and 8. The family name is
        // limited to 60 characters. The default constraints get fixed names rather than generated
        // ones, so a later script can drop or change them by those names.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerFontFamily') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerFontFamily nvarchar(60) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerFont DEFAULT N'Arial';
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerNumberFontSize') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerNumberFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerNumberSize DEFAULT 13;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerDeviceFontSize') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerDeviceFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerDeviceSize DEFAULT 10;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerDetailFontSize') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerDetailFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerDetailSize DEFAULT 8;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerUnlockFontSize') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerUnlockFontSize int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerUnlockSize DEFAULT 8;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

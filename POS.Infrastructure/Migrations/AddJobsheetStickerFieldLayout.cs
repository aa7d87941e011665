/*
 * Adds two sticker layout columns to BarcodeLabelSettings: a pattern size in tenths of a
 * millimetre and a JSON text of per-field offsets. Each column is added only if absent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260830170000_AddJobsheetStickerFieldLayout")]
public sealed class AddJobsheetStickerFieldLayout : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows get a pattern size of 95, that is 9.5 mm, and the offsets text '{}', an
        // empty JSON object with no entries. Offset text must fit in 1000 characters.
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerPatternSizeTenthsMm') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerPatternSizeTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerPatternSize DEFAULT 95;
IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'JobsheetStickerFieldOffsetsJson') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD JobsheetStickerFieldOffsetsJson nvarchar(1000) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_JobStickerOffsets DEFAULT N'{}';
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

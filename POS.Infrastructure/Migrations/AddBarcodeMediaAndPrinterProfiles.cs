/*
 * Adds label-media, print-tuning and printer-language columns to BarcodeLabelSettings and a set of
 * printer-profile columns to PrintRoutes, all in one raw SQL batch run by Up. Every ADD is wrapped
 * in a COL_LENGTH IS NULL check. Columns that already exist are therefore skipped, and the batch
 * also succeeds on a database where only some of them were created earlier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to PosDbContext, and the Migration id fixes its
    /// place in the applied sequence, since EF Core orders migrations by that id.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260830110000_AddBarcodeMediaAndPrinterProfiles")]
    public sealed class AddBarcodeMediaAndPrinterProfiles : Migration
    {
        /// <summary>
        /// The NOT NULL columns get named DEFAULT constraints so that rows already in
        /// BarcodeLabelSettings receive a value when the column appears. For example, each existing
        /// label gets CustomWidthTenthsMm 750 and CustomHeightTenthsMm 500, which is 75.0 mm by
        /// 50.0 mm. It also gets one column, 203 dpi, rotation 0, zero offsets, gap and liners,
        /// speed 3, density 10, 'gap' tracking and 'tspl' language.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The PrintRoutes columns fall into two groups. PrinterModel and the Native* string
            // columns are NOT NULL with an empty default, while the numeric Native* columns are
            // nullable with no default, so every existing route gets NULL in each of them. Both
            // tables are named without a schema here, so they resolve against the executing user's
            // default schema.
            migrationBuilder.Sql("""
IF COL_LENGTH('BarcodeLabelSettings', 'CustomWidthTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD CustomWidthTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_CustomWidth DEFAULT 750;
IF COL_LENGTH('BarcodeLabelSettings', 'CustomHeightTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD CustomHeightTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_CustomHeight DEFAULT 500;
IF COL_LENGTH('BarcodeLabelSettings', 'CustomColumns') IS NULL ALTER TABLE BarcodeLabelSettings ADD CustomColumns int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_CustomColumns DEFAULT 1;
IF COL_LENGTH('BarcodeLabelSettings', 'PrinterDpi') IS NULL ALTER TABLE BarcodeLabelSettings ADD PrinterDpi int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PrinterDpi DEFAULT 203;
IF COL_LENGTH('BarcodeLabelSettings', 'PrintRotation') IS NULL ALTER TABLE BarcodeLabelSettings ADD PrintRotation int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PrintRotation DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'PrintOffsetXTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD PrintOffsetXTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PrintOffsetX DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'PrintOffsetYTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD PrintOffsetYTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PrintOffsetY DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'PrintSpeed') IS NULL ALTER TABLE BarcodeLabelSettings ADD PrintSpeed int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PrintSpeed DEFAULT 3;
IF COL_LENGTH('BarcodeLabelSettings', 'PrintDensity') IS NULL ALTER TABLE BarcodeLabelSettings ADD PrintDensity int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PrintDensity DEFAULT 10;
IF COL_LENGTH('BarcodeLabelSettings', 'MediaTracking') IS NULL ALTER TABLE BarcodeLabelSettings ADD MediaTracking nvarchar(12) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_MediaTracking DEFAULT 'gap';
IF COL_LENGTH('BarcodeLabelSettings', 'PrinterLanguage') IS NULL ALTER TABLE BarcodeLabelSettings ADD PrinterLanguage nvarchar(12) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PrinterLanguage DEFAULT 'tspl';
IF COL_LENGTH('BarcodeLabelSettings', 'ColumnGapTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD ColumnGapTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_ColumnGap DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'LinerLeftTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD LinerLeftTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_LinerLeft DEFAULT 0;
IF COL_LENGTH('BarcodeLabelSettings', 'LinerRightTenthsMm') IS NULL ALTER TABLE BarcodeLabelSettings ADD LinerRightTenthsMm int NOT NULL CONSTRAINT DF_BarcodeLabelSettings_LinerRight DEFAULT 0;
IF COL_LENGTH('PrintRoutes', 'PrinterModel') IS NULL ALTER TABLE PrintRoutes ADD PrinterModel nvarchar(120) NOT NULL CONSTRAINT DF_PrintRoutes_PrinterModel DEFAULT '';
IF COL_LENGTH('PrintRoutes', 'NativePrinterLanguage') IS NULL ALTER TABLE PrintRoutes ADD NativePrinterLanguage nvarchar(12) NOT NULL CONSTRAINT DF_PrintRoutes_NativeLanguage DEFAULT '';
IF COL_LENGTH('PrintRoutes', 'NativePrinterDpi') IS NULL ALTER TABLE PrintRoutes ADD NativePrinterDpi int NULL;
IF COL_LENGTH('PrintRoutes', 'NativePrintRotation') IS NULL ALTER TABLE PrintRoutes ADD NativePrintRotation int NULL;
IF COL_LENGTH('PrintRoutes', 'NativeMediaTracking') IS NULL ALTER TABLE PrintRoutes ADD NativeMediaTracking nvarchar(12) NOT NULL CONSTRAINT DF_PrintRoutes_NativeTracking DEFAULT '';
IF COL_LENGTH('PrintRoutes', 'NativeRollGapTenthsMm') IS NULL ALTER TABLE PrintRoutes ADD NativeRollGapTenthsMm int NULL;
IF COL_LENGTH('PrintRoutes', 'NativeOffsetXTenthsMm') IS NULL ALTER TABLE PrintRoutes ADD NativeOffsetXTenthsMm int NULL;
IF COL_LENGTH('PrintRoutes', 'NativeOffsetYTenthsMm') IS NULL ALTER TABLE PrintRoutes ADD NativeOffsetYTenthsMm int NULL;
IF COL_LENGTH('PrintRoutes', 'NativePrintSpeed') IS NULL ALTER TABLE PrintRoutes ADD NativePrintSpeed int NULL;
IF COL_LENGTH('PrintRoutes', 'NativePrintDarkness') IS NULL ALTER TABLE PrintRoutes ADD NativePrintDarkness int NULL;
""");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

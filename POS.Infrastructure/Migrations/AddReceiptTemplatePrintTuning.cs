/*
 * Adds four receipt print-tuning columns to dbo.ReceiptTemplateSettings and drops them again in
 * Down, with each step guarded by COL_LENGTH so that existing or missing columns are skipped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260823180000_AddReceiptTemplatePrintTuning")]
public class AddReceiptTemplatePrintTuning : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing templates receive PrintDensity 3, FontScale 100, LineWidthChars 32 and
        // SafeWidthMm 0 through the named DEFAULT constraints. A NOT NULL column can only be added
        // to a table that already has rows when it carries a default.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.ReceiptTemplateSettings','PrintDensity') IS NULL
    ALTER TABLE dbo.ReceiptTemplateSettings ADD PrintDensity int NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_PrintDensity DEFAULT 3;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','FontScale') IS NULL
    ALTER TABLE dbo.ReceiptTemplateSettings ADD FontScale int NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_FontScale DEFAULT 100;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','LineWidthChars') IS NULL
    ALTER TABLE dbo.ReceiptTemplateSettings ADD LineWidthChars int NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_LineWidthChars DEFAULT 32;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','SafeWidthMm') IS NULL
    ALTER TABLE dbo.ReceiptTemplateSettings ADD SafeWidthMm int NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_SafeWidthMm DEFAULT 0;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Columns are dropped in the reverse order of Up. For each one the default constraint is
        // removed first, because SQL Server will not drop a column that still has a default bound
        // to it. The constraint is dropped by the exact name Up gave it, so the column must carry
        // that name or the DROP CONSTRAINT fails.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.ReceiptTemplateSettings','SafeWidthMm') IS NOT NULL BEGIN ALTER TABLE dbo.ReceiptTemplateSettings DROP CONSTRAINT DF_ReceiptTemplateSettings_SafeWidthMm; ALTER TABLE dbo.ReceiptTemplateSettings DROP COLUMN SafeWidthMm; END;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','LineWidthChars') IS NOT NULL BEGIN ALTER TABLE dbo.ReceiptTemplateSettings DROP CONSTRAINT DF_ReceiptTemplateSettings_LineWidthChars; ALTER TABLE dbo.ReceiptTemplateSettings DROP COLUMN LineWidthChars; END;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','FontScale') IS NOT NULL BEGIN ALTER TABLE dbo.ReceiptTemplateSettings DROP CONSTRAINT DF_ReceiptTemplateSettings_FontScale; ALTER TABLE dbo.ReceiptTemplateSettings DROP COLUMN FontScale; END;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','PrintDensity') IS NOT NULL BEGIN ALTER TABLE dbo.ReceiptTemplateSettings DROP CONSTRAINT DF_ReceiptTemplateSettings_PrintDensity; ALTER TABLE dbo.ReceiptTemplateSettings DROP COLUMN PrintDensity; END;
""");
    }
}

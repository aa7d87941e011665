/*
 * Adds a nullable EffectsHash column of up to 64 characters to FinancialSyncCommands, so existing
 * commands stay valid with no value. Rollback is refused.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260911180000_AddStockCorrectionEvidence")]
public sealed class AddStockCorrectionEvidence : Migration
{
    protected override void Up(MigrationBuilder m)
        => m.Sql("ALTER TABLE dbo.FinancialSyncCommands ADD EffectsHash varchar(64) NULL;", false);
    protected override void Down(MigrationBuilder m) => throw new NotSupportedException("Retain accepted stock correction evidence.");
}

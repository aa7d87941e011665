/*
 * Adds a PrintMethod text column to the barcode label settings table, and a named default fills
 * 'direct' into existing rows and into new rows that omit it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260902110000_AddBarcodePrintMethod")]
public sealed class AddBarcodePrintMethod : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The COL_LENGTH check skips the ALTER when the column already exists, so running the
        // migration again changes nothing.
        migrationBuilder.Sql("IF COL_LENGTH(N'dbo.BarcodeLabelSettings',N'PrintMethod') IS NULL ALTER TABLE dbo.BarcodeLabelSettings ADD PrintMethod nvarchar(12) NOT NULL CONSTRAINT DF_BarcodeLabelSettings_PrintMethod DEFAULT N'direct';");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

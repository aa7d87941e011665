/*
 * Adds a ContentStyle text column of up to 32 characters to dbo.ReceiptTemplateSettings through
 * raw SQL, and every existing row gets 'Balanced'.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260804143000_AddInvoiceContentStyle")]
public sealed class AddInvoiceContentStyle : Migration
{
 /// <summary>
 /// The COL_LENGTH guard skips the ALTER when the column already exists, so the step can rerun
 /// without error. NOT NULL with a named DEFAULT fills every existing row.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"IF COL_LENGTH('dbo.ReceiptTemplateSettings','ContentStyle') IS NULL
    ALTER TABLE dbo.ReceiptTemplateSettings ADD ContentStyle nvarchar(32) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ContentStyle DEFAULT N'Balanced';");
 protected override void Down(MigrationBuilder migrationBuilder){}
}

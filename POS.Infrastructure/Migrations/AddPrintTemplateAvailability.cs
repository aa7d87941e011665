/*
 * Adds four on/off flags for print template types to the receipt template settings table, and
 * removes them on rollback. Up adds each column only when COL_LENGTH reports it missing, so a
 * database that already has some of the columns skips those and gets the rest.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))]
[Migration("20260806120000_AddPrintTemplateAvailability")]
public sealed class AddPrintTemplateAvailability:Migration
{
 protected override void Up(MigrationBuilder migrationBuilder){
  // Each flag is bit NOT NULL with a named default of 1, so rows already in the table come out
  // with all four templates enabled. Down drops the defaults by these constraint names.
  migrationBuilder.Sql("IF COL_LENGTH('dbo.ReceiptTemplateSettings','EnableThermalReceipt') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EnableThermalReceipt bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EnableThermal DEFAULT 1;\nIF COL_LENGTH('dbo.ReceiptTemplateSettings','EnableProfessionalInvoice') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EnableProfessionalInvoice bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EnableProfessional DEFAULT 1;\nIF COL_LENGTH('dbo.ReceiptTemplateSettings','EnableKot') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EnableKot bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EnableKot DEFAULT 1;\nIF COL_LENGTH('dbo.ReceiptTemplateSettings','EnableJobsheet') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EnableJobsheet bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EnableJobsheet DEFAULT 1;");
 }
 protected override void Down(MigrationBuilder migrationBuilder){
  // SQL Server will not drop a column still bound to a default constraint, so the constraints go
  // in the first statement and the columns in the second.
  migrationBuilder.Sql("ALTER TABLE dbo.ReceiptTemplateSettings DROP CONSTRAINT DF_ReceiptTemplateSettings_EnableThermal, DF_ReceiptTemplateSettings_EnableProfessional, DF_ReceiptTemplateSettings_EnableKot, DF_ReceiptTemplateSettings_EnableJobsheet;\nALTER TABLE dbo.ReceiptTemplateSettings DROP COLUMN EnableThermalReceipt, EnableProfessionalInvoice, EnableKot, EnableJobsheet;");
 }
}

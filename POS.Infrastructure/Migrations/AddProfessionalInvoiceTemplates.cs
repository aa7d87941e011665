/*
 * Adds thirteen columns to dbo.ReceiptTemplateSettings in one batch: layout mode, document title,
 * email and website, four bank fields, terms text and four display switches.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260804120000_AddProfessionalInvoiceTemplates")]
public sealed class AddProfessionalInvoiceTemplates : Migration
{
 /// <summary>
 /// Each ALTER has its own COL_LENGTH guard, so a database that already has some of these columns
 /// gets only the missing ones and the batch can rerun without error. Every column is NOT NULL with
 /// a named default that fills existing rows. LayoutMode becomes 'Thermal' and DocumentTitle
 /// becomes 'TAX INVOICE'. ShowHsnCode, ShowAmountInWords and ShowSignatureBlocks start on (1), and
 /// ShowBankDetails starts off (0). The nvarchar sizes cap what can be stored; for example,
 /// TermsAndConditions holds at most 1200 characters.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"IF COL_LENGTH('dbo.ReceiptTemplateSettings','LayoutMode') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD LayoutMode nvarchar(24) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_LayoutMode DEFAULT N'Thermal';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','DocumentTitle') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD DocumentTitle nvarchar(80) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_DocumentTitle DEFAULT N'TAX INVOICE';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','Email') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD Email nvarchar(160) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_Email DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','Website') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD Website nvarchar(160) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_Website DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','BankName') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD BankName nvarchar(120) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_BankName DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','BankAccountName') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD BankAccountName nvarchar(160) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_BankAccountName DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','BankAccountNumber') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD BankAccountNumber nvarchar(60) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_BankAccountNumber DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','BankIfsc') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD BankIfsc nvarchar(30) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_BankIfsc DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','TermsAndConditions') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD TermsAndConditions nvarchar(1200) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_Terms DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowHsnCode') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowHsnCode bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowHsn DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowAmountInWords') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowAmountInWords bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowWords DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowBankDetails') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowBankDetails bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowBank DEFAULT 0;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowSignatureBlocks') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowSignatureBlocks bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowSignatures DEFAULT 1;");
 protected override void Down(MigrationBuilder migrationBuilder){}
}

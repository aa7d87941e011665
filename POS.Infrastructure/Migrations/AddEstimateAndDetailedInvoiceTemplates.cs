/*
 * Adds estimate and detailed-invoice options to dbo.ReceiptTemplateSettings in one guarded SQL
 * batch and removes them again in Down. Up creates fifteen columns, each NOT NULL with a named
 * default constraint, so existing template rows are filled in place. Down walks a list that pairs
 * every column with that same constraint name. The names in the two batches therefore have to stay
 * in step.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260823193000_AddEstimateAndDetailedInvoiceTemplates")]
public sealed class AddEstimateAndDetailedInvoiceTemplates : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each ADD runs only when COL_LENGTH finds no such column, so a rerun, or a database that
        // already has some of the columns, does not fail. Existing rows get the defaults: an empty
        // specialization, footer and terms, the title 'ESTIMATE / QUOTATION', a validity of 7
        // days, and 1 for every Show flag and for EnableEstimate. Text limits range from 120
        // characters for the title to 1600 for the terms.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.ReceiptTemplateSettings','BusinessSpecialization') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD BusinessSpecialization nvarchar(600) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_BusinessSpecialization DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','EstimateDocumentTitle') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EstimateDocumentTitle nvarchar(120) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EstimateTitle DEFAULT N'ESTIMATE / QUOTATION';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','EstimateFooterText') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EstimateFooterText nvarchar(500) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EstimateFooter DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','EstimateTermsAndConditions') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EstimateTermsAndConditions nvarchar(1600) NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EstimateTerms DEFAULT N'';
IF COL_LENGTH('dbo.ReceiptTemplateSettings','EstimateValidityDays') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EstimateValidityDays int NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EstimateValidity DEFAULT 7;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowBuyerAddress') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowBuyerAddress bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowBuyerAddress DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowBuyerGstin') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowBuyerGstin bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowBuyerGstin DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowOrderDetails') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowOrderDetails bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowOrderDetails DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowVehicleDetails') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowVehicleDetails bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowVehicleDetails DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowUnitColumn') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowUnitColumn bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowUnitColumn DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowTaxBreakdown') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowTaxBreakdown bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowTaxBreakdown DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowEstimateAdvance') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowEstimateAdvance bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowEstimateAdvance DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowEstimateBalance') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowEstimateBalance bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowEstimateBalance DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','ShowCustomerSignature') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD ShowCustomerSignature bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_ShowCustomerSignature DEFAULT 1;
IF COL_LENGTH('dbo.ReceiptTemplateSettings','EnableEstimate') IS NULL ALTER TABLE dbo.ReceiptTemplateSettings ADD EnableEstimate bit NOT NULL CONSTRAINT DF_ReceiptTemplateSettings_EnableEstimate DEFAULT 1;
""");
    }

    /// <summary>
    /// Down can run against a partly migrated table, since every step checks for the column first.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The table variable holds one row per column with its default constraint name, and a
        // local fast-forward cursor visits them in turn. A column is handled only if it still
        // exists. Its default is dropped first, because SQL Server refuses to drop a column with a
        // default bound to it, and the constraint is looked up by name alone in
        // sys.default_constraints. Both drops go through EXEC with QUOTENAME, since ALTER TABLE
        // takes no variables for object names. If ShowUnitColumn is absent, its row is skipped and
        // the loop moves on to ShowTaxBreakdown.
        migrationBuilder.Sql("""
DECLARE @columns TABLE(Name sysname, ConstraintName sysname);
INSERT @columns VALUES
('BusinessSpecialization','DF_ReceiptTemplateSettings_BusinessSpecialization'),('EstimateDocumentTitle','DF_ReceiptTemplateSettings_EstimateTitle'),('EstimateFooterText','DF_ReceiptTemplateSettings_EstimateFooter'),('EstimateTermsAndConditions','DF_ReceiptTemplateSettings_EstimateTerms'),('EstimateValidityDays','DF_ReceiptTemplateSettings_EstimateValidity'),('ShowBuyerAddress','DF_ReceiptTemplateSettings_ShowBuyerAddress'),('ShowBuyerGstin','DF_ReceiptTemplateSettings_ShowBuyerGstin'),('ShowOrderDetails','DF_ReceiptTemplateSettings_ShowOrderDetails'),('ShowVehicleDetails','DF_ReceiptTemplateSettings_ShowVehicleDetails'),('ShowUnitColumn','DF_ReceiptTemplateSettings_ShowUnitColumn'),('ShowTaxBreakdown','DF_ReceiptTemplateSettings_ShowTaxBreakdown'),('ShowEstimateAdvance','DF_ReceiptTemplateSettings_ShowEstimateAdvance'),('ShowEstimateBalance','DF_ReceiptTemplateSettings_ShowEstimateBalance'),('ShowCustomerSignature','DF_ReceiptTemplateSettings_ShowCustomerSignature'),('EnableEstimate','DF_ReceiptTemplateSettings_EnableEstimate');
DECLARE @name sysname,@df sysname,@sql nvarchar(max); DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Name,ConstraintName FROM @columns; OPEN c; FETCH NEXT FROM c INTO @name,@df; WHILE @@FETCH_STATUS=0 BEGIN IF COL_LENGTH('dbo.ReceiptTemplateSettings',@name) IS NOT NULL BEGIN IF EXISTS(SELECT 1 FROM sys.default_constraints WHERE name=@df) EXEC(N'ALTER TABLE dbo.ReceiptTemplateSettings DROP CONSTRAINT '+QUOTENAME(@df)); SET @sql=N'ALTER TABLE dbo.ReceiptTemplateSettings DROP COLUMN '+QUOTENAME(@name); EXEC(@sql); END; FETCH NEXT FROM c INTO @name,@df; END; CLOSE c; DEALLOCATE c;
""");
    }
}

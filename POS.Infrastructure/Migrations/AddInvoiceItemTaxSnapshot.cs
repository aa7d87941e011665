/*
 * Adds a tax-rate column and a tax-amount column to invoice items, both defaulting to zero, plus
 * an index on invoice and rate. It then fills in lines that have no tax yet, using their product's
 * current rate. Each schema step checks for the column or index first. The backfill skips rows
 * that already carry a rate or an amount, so Up can run more than once.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260504113000_AddInvoiceItemTaxSnapshot")]
public class AddInvoiceItemTaxSnapshot : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.InvoiceItems', N'TaxRate') IS NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems
    ADD TaxRate DECIMAL(9,2) NOT NULL CONSTRAINT DF_InvoiceItems_TaxRate DEFAULT(0);
END;

IF COL_LENGTH(N'dbo.InvoiceItems', N'TaxAmount') IS NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems
    ADD TaxAmount DECIMAL(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_TaxAmount DEFAULT(0);
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_InvoiceId_TaxRate' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    CREATE INDEX IX_InvoiceItems_InvoiceId_TaxRate ON dbo.InvoiceItems(InvoiceId, TaxRate);
""");

        // Only rows with both values at zero and a product rate above zero are changed. For
        // example, LineTotal 250.00 with a product rate of 5 gives TaxRate 5 and TaxAmount
        // ROUND(250.00 * 5 / 100.0, 2) = 12.50. A NULL LineTotal yields a TaxAmount of 0.
        migrationBuilder.Sql("""
UPDATE ii
SET TaxRate = ISNULL(p.TaxRate, 0),
    TaxAmount = ROUND(ISNULL(ii.LineTotal, 0) * ISNULL(p.TaxRate, 0) / 100.0, 2)
FROM dbo.InvoiceItems ii
INNER JOIN dbo.Products p ON p.Id = ii.ProductId
WHERE ii.TaxRate = 0
  AND ii.TaxAmount = 0
  AND ISNULL(p.TaxRate, 0) > 0;
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped first, then each default constraint before its column, in reverse
        // order of how Up added them.
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_InvoiceId_TaxRate' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    DROP INDEX IX_InvoiceItems_InvoiceId_TaxRate ON dbo.InvoiceItems;

IF COL_LENGTH(N'dbo.InvoiceItems', N'TaxAmount') IS NOT NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems DROP CONSTRAINT IF EXISTS DF_InvoiceItems_TaxAmount;
    ALTER TABLE dbo.InvoiceItems DROP COLUMN TaxAmount;
END;

IF COL_LENGTH(N'dbo.InvoiceItems', N'TaxRate') IS NOT NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems DROP CONSTRAINT IF EXISTS DF_InvoiceItems_TaxRate;
    ALTER TABLE dbo.InvoiceItems DROP COLUMN TaxRate;
END;
""");
    }
}

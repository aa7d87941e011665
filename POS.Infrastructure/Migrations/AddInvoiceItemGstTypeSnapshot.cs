/*
 * Gives each invoice line its own GST type, stored separately from the product's, and fills in
 * existing lines from their product. Each step checks what already exists, so running Up again
 * changes nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260504114500_AddInvoiceItemGstTypeSnapshot")]
public class AddInvoiceItemGstTypeSnapshot : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF COL_LENGTH(N'dbo.InvoiceItems', N'GstType') IS NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems
    ADD GstType NVARCHAR(30) NOT NULL CONSTRAINT DF_InvoiceItems_GstType DEFAULT(N'CGST + SGST');
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_GstType' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    CREATE INDEX IX_InvoiceItems_GstType ON dbo.InvoiceItems(GstType);
""");

        // Only lines still holding the column default are touched, and only when the product's
        // trimmed type is non-blank and not 'CGST + SGST'. A NULL or blank product type counts as
        // 'CGST + SGST', so those lines keep the default.
        migrationBuilder.Sql("""
UPDATE ii
SET GstType = ISNULL(NULLIF(LTRIM(RTRIM(p.GstType)), N''), N'CGST + SGST')
FROM dbo.InvoiceItems ii
INNER JOIN dbo.Products p ON p.Id = ii.ProductId
WHERE ii.GstType = N'CGST + SGST'
  AND ISNULL(NULLIF(LTRIM(RTRIM(p.GstType)), N''), N'CGST + SGST') <> N'CGST + SGST';
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index and the default constraint are dropped before the column, because SQL Server
        // will not drop a column that they still depend on.
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_GstType' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    DROP INDEX IX_InvoiceItems_GstType ON dbo.InvoiceItems;

IF COL_LENGTH(N'dbo.InvoiceItems', N'GstType') IS NOT NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems DROP CONSTRAINT IF EXISTS DF_InvoiceItems_GstType;
    ALTER TABLE dbo.InvoiceItems DROP COLUMN GstType;
END;
""");
    }
}

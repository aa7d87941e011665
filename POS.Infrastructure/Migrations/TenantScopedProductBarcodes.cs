/*
 * Changes barcode uniqueness on Products and ProductVariants from global to per tenant. Up first
 * copies each product's tenant onto its variants that lack one. It then replaces the global unique
 * Barcode indexes with filtered unique indexes on (ClientTenantId, Barcode), and Down swaps them
 * back. Each direction is a single SQL batch, and every index step checks for the index first so a
 * second run skips finished work.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Data.PosDbContext))]
[Migration("20260702213000_TenantScopedProductBarcodes")]
public class TenantScopedProductBarcodes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The variant backfill comes before the new index because the index filter leaves out rows
        // with a null tenant, so a variant without a tenant would escape the per-tenant check. It
        // only fills nulls: a variant that already has a tenant keeps it, even if it differs from
        // its product's tenant.
        migrationBuilder.Sql("""
            UPDATE pv
            SET ClientTenantId = p.ClientTenantId
            FROM dbo.ProductVariants pv
            INNER JOIN dbo.Products p ON p.Id = pv.ProductId
            WHERE pv.ClientTenantId IS NULL
              AND p.ClientTenantId IS NOT NULL;

            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_Barcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                DROP INDEX IX_Products_Barcode ON dbo.Products;

            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_Barcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                DROP INDEX IX_ProductVariants_Barcode ON dbo.ProductVariants;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_Barcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                CREATE UNIQUE INDEX IX_Products_ClientTenantId_Barcode
                ON dbo.Products(ClientTenantId, Barcode)
                WHERE Barcode <> '' AND ClientTenantId IS NOT NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_Barcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_Barcode
                ON dbo.ProductVariants(ClientTenantId, Barcode)
                WHERE Barcode <> '' AND ClientTenantId IS NOT NULL;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Recreating the global indexes fails if two tenants hold the same non-empty barcode, for
        // example 'A1' under tenant 1 and under tenant 2. The per-tenant index allowed that, but a
        // single global index on Barcode does not.
        migrationBuilder.Sql("""
            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_Barcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                DROP INDEX IX_Products_ClientTenantId_Barcode ON dbo.Products;

            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_Barcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                DROP INDEX IX_ProductVariants_ClientTenantId_Barcode ON dbo.ProductVariants;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_Barcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                CREATE UNIQUE INDEX IX_Products_Barcode
                ON dbo.Products(Barcode)
                WHERE Barcode <> '';

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_Barcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                CREATE UNIQUE INDEX IX_ProductVariants_Barcode
                ON dbo.ProductVariants(Barcode)
                WHERE Barcode <> '';
            """);
    }
}

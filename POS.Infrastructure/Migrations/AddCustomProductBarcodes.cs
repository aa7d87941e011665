/*
 * Adds a CustomBarcode column to Products and ProductVariants, and makes each non-empty value
 * unique within a tenant. Every step is raw T-SQL behind an existence check, so Up and Down both
 * work on a database that already partly matches. Up adds the columns before the indexes that use
 * them. Down works the other way: it drops the indexes, then each named default constraint, then
 * the columns, because SQL Server will not drop a column that an index or default constraint still
 * depends on.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Data.PosDbContext))]
[Migration("20260702221000_AddCustomProductBarcodes")]
public class AddCustomProductBarcodes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is NOT NULL with a named empty-string default, so existing rows get '' when
        // it is added. The fixed constraint name is what lets Down find and drop the constraint
        // later.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.Products', 'CustomBarcode') IS NULL
                ALTER TABLE dbo.Products ADD CustomBarcode NVARCHAR(64) NOT NULL CONSTRAINT DF_Products_CustomBarcode DEFAULT N'';
            """);

        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.ProductVariants', 'CustomBarcode') IS NULL
                ALTER TABLE dbo.ProductVariants ADD CustomBarcode NVARCHAR(64) NOT NULL CONSTRAINT DF_ProductVariants_CustomBarcode DEFAULT N'';
            """);

        // The filter leaves out empty barcodes and rows with no tenant. Any number of rows can
        // therefore hold '' or a null tenant, but a second (5, 'A1') pair within one tenant is
        // rejected.
        migrationBuilder.Sql("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                CREATE UNIQUE INDEX IX_Products_ClientTenantId_CustomBarcode
                ON dbo.Products(ClientTenantId, CustomBarcode)
                WHERE CustomBarcode <> '' AND ClientTenantId IS NOT NULL;
            """);

        migrationBuilder.Sql("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_CustomBarcode
                ON dbo.ProductVariants(ClientTenantId, CustomBarcode)
                WHERE CustomBarcode <> '' AND ClientTenantId IS NOT NULL;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // All four removals go in one batch, and each IF skips its step when the object is already
        // gone, so running Down again does not fail.
        migrationBuilder.Sql("""
            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                DROP INDEX IX_ProductVariants_ClientTenantId_CustomBarcode ON dbo.ProductVariants;

            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                DROP INDEX IX_Products_ClientTenantId_CustomBarcode ON dbo.Products;

            IF COL_LENGTH('dbo.ProductVariants', 'CustomBarcode') IS NOT NULL
            BEGIN
                IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_ProductVariants_CustomBarcode')
                    ALTER TABLE dbo.ProductVariants DROP CONSTRAINT DF_ProductVariants_CustomBarcode;

                ALTER TABLE dbo.ProductVariants DROP COLUMN CustomBarcode;
            END;

            IF COL_LENGTH('dbo.Products', 'CustomBarcode') IS NOT NULL
            BEGIN
                IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_Products_CustomBarcode')
                    ALTER TABLE dbo.Products DROP CONSTRAINT DF_Products_CustomBarcode;

                ALTER TABLE dbo.Products DROP COLUMN CustomBarcode;
            END;
            """);
    }
}

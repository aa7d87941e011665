/*
 * Renames the CustomBarcode columns, their default constraints and their tenant-scoped unique
 * indexes on Products and ProductVariants to UniversalBarcode names; Down renames them back. The
 * indexes are not renamed: they are dropped first and created again at the end under the new
 * names, on the renamed column. Each step checks COL_LENGTH or a sys catalog view first. That lets
 * the migration run where the old column never existed, where the rename already happened, or
 * where an earlier run stopped part way.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Data.PosDbContext))]
[Migration("20260702223000_RenameCustomBarcodesToUniversalBarcodes")]
public class RenameCustomBarcodesToUniversalBarcodes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The old-named indexes are removed here so that, once Up finishes, only the
        // UniversalBarcode-named indexes created at its end remain.
        migrationBuilder.Sql("""
            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                DROP INDEX IX_ProductVariants_ClientTenantId_CustomBarcode ON dbo.ProductVariants;

            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                DROP INDEX IX_Products_ClientTenantId_CustomBarcode ON dbo.Products;
            """);

        // A column is renamed only when the new name is absent and the old one is present. This
        // keeps the existing barcode values, and skips a table that was already renamed instead of
        // failing on a name clash.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.Products', 'UniversalBarcode') IS NULL AND COL_LENGTH('dbo.Products', 'CustomBarcode') IS NOT NULL
                EXEC sp_rename 'dbo.Products.CustomBarcode', 'UniversalBarcode', 'COLUMN';

            IF COL_LENGTH('dbo.ProductVariants', 'UniversalBarcode') IS NULL AND COL_LENGTH('dbo.ProductVariants', 'CustomBarcode') IS NOT NULL
                EXEC sp_rename 'dbo.ProductVariants.CustomBarcode', 'UniversalBarcode', 'COLUMN';
            """);

        // Handles a database where CustomBarcode never existed: the column is added fresh with an
        // empty-string default. After this step both tables have UniversalBarcode whichever path
        // was taken.
        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.Products', 'UniversalBarcode') IS NULL
                ALTER TABLE dbo.Products ADD UniversalBarcode NVARCHAR(64) NOT NULL CONSTRAINT DF_Products_UniversalBarcode DEFAULT N'';

            IF COL_LENGTH('dbo.ProductVariants', 'UniversalBarcode') IS NULL
                ALTER TABLE dbo.ProductVariants ADD UniversalBarcode NVARCHAR(64) NOT NULL CONSTRAINT DF_ProductVariants_UniversalBarcode DEFAULT N'';
            """);

        // Renaming a column with sp_rename does not rename its default constraint, so the
        // constraint is renamed here on its own. When the column was just added above, its
        // constraint already has the new name, and the check on the old name skips it.
        migrationBuilder.Sql("""
            IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_Products_CustomBarcode')
                EXEC sp_rename 'DF_Products_CustomBarcode', 'DF_Products_UniversalBarcode';

            IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_ProductVariants_CustomBarcode')
                EXEC sp_rename 'DF_ProductVariants_CustomBarcode', 'DF_ProductVariants_UniversalBarcode';
            """);

        // Uses the same filter as the indexes dropped at the start: empty barcodes and null
        // tenants are left out, so uniqueness applies only to real barcodes within one tenant.
        migrationBuilder.Sql("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_UniversalBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                CREATE UNIQUE INDEX IX_Products_ClientTenantId_UniversalBarcode
                ON dbo.Products(ClientTenantId, UniversalBarcode)
                WHERE UniversalBarcode <> '' AND ClientTenantId IS NOT NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_UniversalBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_UniversalBarcode
                ON dbo.ProductVariants(ClientTenantId, UniversalBarcode)
                WHERE UniversalBarcode <> '' AND ClientTenantId IS NOT NULL;
            """);
    }

    /// <summary>
    /// Down repeats Up's order with the names swapped: drop the UniversalBarcode indexes, rename
    /// the columns and then the constraints back, then rebuild the CustomBarcode indexes. Unlike
    /// Up, it adds no column when neither name exists, so its final index step needs CustomBarcode
    /// to be present.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_UniversalBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                DROP INDEX IX_ProductVariants_ClientTenantId_UniversalBarcode ON dbo.ProductVariants;

            IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_UniversalBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                DROP INDEX IX_Products_ClientTenantId_UniversalBarcode ON dbo.Products;
            """);

        migrationBuilder.Sql("""
            IF COL_LENGTH('dbo.Products', 'CustomBarcode') IS NULL AND COL_LENGTH('dbo.Products', 'UniversalBarcode') IS NOT NULL
                EXEC sp_rename 'dbo.Products.UniversalBarcode', 'CustomBarcode', 'COLUMN';

            IF COL_LENGTH('dbo.ProductVariants', 'CustomBarcode') IS NULL AND COL_LENGTH('dbo.ProductVariants', 'UniversalBarcode') IS NOT NULL
                EXEC sp_rename 'dbo.ProductVariants.UniversalBarcode', 'CustomBarcode', 'COLUMN';
            """);

        // Runs after the column rename so that each table's column and constraint end up with
        // matching CustomBarcode names. Each rename is skipped when no UniversalBarcode-named
        // constraint exists.
        migrationBuilder.Sql("""
            IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_Products_UniversalBarcode')
                EXEC sp_rename 'DF_Products_UniversalBarcode', 'DF_Products_CustomBarcode';

            IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_ProductVariants_UniversalBarcode')
                EXEC sp_rename 'DF_ProductVariants_UniversalBarcode', 'DF_ProductVariants_CustomBarcode';
            """);

        migrationBuilder.Sql("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                CREATE UNIQUE INDEX IX_Products_ClientTenantId_CustomBarcode
                ON dbo.Products(ClientTenantId, CustomBarcode)
                WHERE CustomBarcode <> '' AND ClientTenantId IS NOT NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_CustomBarcode
                ON dbo.ProductVariants(ClientTenantId, CustomBarcode)
                WHERE CustomBarcode <> '' AND ClientTenantId IS NOT NULL;
            """);
    }
}

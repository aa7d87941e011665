/*
 * Gives products and variants an outlet scope and a separate catalogue sync identity, then narrows
 * barcode uniqueness from tenant-wide to per tenant and outlet. Up adds the columns, backfills
 * them from existing SyncId values and from the owning category or product, swaps the unique
 * indexes, and finally adds outlet foreign keys. The steps run in that order so each one sees the
 * data the previous step produced. Down refuses to run while a barcode repeats within a tenant,
 * because the tenant-wide indexes it restores would fail; otherwise it removes everything Up
 * added.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261104090000_AddSharedOutletCatalogIdentity")]
    public sealed class AddSharedOutletCatalogIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column is added only if it is missing. WITH VALUES makes the NEWSEQUENTIALID
            // default fill existing rows when the NOT NULL column is added. OutletId starts
            // nullable because the next step populates it.
            migrationBuilder.Sql(
@"IF COL_LENGTH(N'dbo.Products', N'CatalogMasterSyncId') IS NULL
    ALTER TABLE dbo.Products ADD CatalogMasterSyncId uniqueidentifier NOT NULL
        CONSTRAINT DF_Products_CatalogMasterSyncId DEFAULT NEWSEQUENTIALID() WITH VALUES;

IF COL_LENGTH(N'dbo.Products', N'OutletId') IS NULL
    ALTER TABLE dbo.Products ADD OutletId int NULL;

IF COL_LENGTH(N'dbo.ProductVariants', N'CatalogVariantSyncId') IS NULL
    ALTER TABLE dbo.ProductVariants ADD CatalogVariantSyncId uniqueidentifier NOT NULL
        CONSTRAINT DF_ProductVariants_CatalogVariantSyncId DEFAULT NEWSEQUENTIALID() WITH VALUES;

IF COL_LENGTH(N'dbo.ProductVariants', N'OutletId') IS NULL
    ALTER TABLE dbo.ProductVariants ADD OutletId int NULL;");

            // Each product keeps its existing SyncId as its catalogue identity unless that SyncId
            // is null or the empty GUID; in those cases NEWID supplies a new one. OutletId is
            // copied from the product's category. Variants run second because they copy OutletId
            // from their product, which the first UPDATE has just set. Only rows whose OutletId is
            // still NULL are touched. The inner joins skip products or variants with no matching
            // category or product row, which leaves them unscoped.
            migrationBuilder.Sql(
@"UPDATE product
SET CatalogMasterSyncId = CASE WHEN product.SyncId IS NULL OR product.SyncId = '00000000-0000-0000-0000-000000000000'
                               THEN NEWID() ELSE product.SyncId END,
    OutletId = category.OutletId
FROM dbo.Products product
INNER JOIN dbo.Categories category ON category.Id = product.CategoryId
WHERE product.OutletId IS NULL;

UPDATE variant
SET CatalogVariantSyncId = CASE WHEN variant.SyncId IS NULL OR variant.SyncId = '00000000-0000-0000-0000-000000000000'
                                THEN NEWID() ELSE variant.SyncId END,
    OutletId = product.OutletId
FROM dbo.ProductVariants variant
INNER JOIN dbo.Products product ON product.Id = variant.ProductId
WHERE variant.OutletId IS NULL;");

            // The old tenant-wide unique indexes are dropped before the per-outlet ones are
            // created. Under the new keys, tenant 7 may use barcode 123 in outlet 1 and in outlet
            // 2, but not twice in outlet 1. The filters leave empty barcodes and rows with a null
            // tenant or outlet outside the uniqueness rule, so those values can repeat. The
            // non-unique indexes support lookups by catalogue sync identity within a tenant and by
            // outlet.
            migrationBuilder.Sql(
@"IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Products') AND name = N'IX_Products_ClientTenantId_Barcode')
    DROP INDEX IX_Products_ClientTenantId_Barcode ON dbo.Products;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Products') AND name = N'IX_Products_ClientTenantId_UniversalBarcode')
    DROP INDEX IX_Products_ClientTenantId_UniversalBarcode ON dbo.Products;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ProductVariants') AND name = N'IX_ProductVariants_ClientTenantId_Barcode')
    DROP INDEX IX_ProductVariants_ClientTenantId_Barcode ON dbo.ProductVariants;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ProductVariants') AND name = N'IX_ProductVariants_ClientTenantId_UniversalBarcode')
    DROP INDEX IX_ProductVariants_ClientTenantId_UniversalBarcode ON dbo.ProductVariants;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Products') AND name = N'IX_Products_ClientTenantId_OutletId_Barcode')
    CREATE UNIQUE INDEX IX_Products_ClientTenantId_OutletId_Barcode
        ON dbo.Products(ClientTenantId, OutletId, Barcode)
        WHERE Barcode <> N'' AND ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Products') AND name = N'IX_Products_ClientTenantId_OutletId_UniversalBarcode')
    CREATE UNIQUE INDEX IX_Products_ClientTenantId_OutletId_UniversalBarcode
        ON dbo.Products(ClientTenantId, OutletId, UniversalBarcode)
        WHERE UniversalBarcode <> N'' AND ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Products') AND name = N'IX_Products_ClientTenantId_CatalogMasterSyncId')
    CREATE INDEX IX_Products_ClientTenantId_CatalogMasterSyncId ON dbo.Products(ClientTenantId, CatalogMasterSyncId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Products') AND name = N'IX_Products_OutletId')
    CREATE INDEX IX_Products_OutletId ON dbo.Products(OutletId);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ProductVariants') AND name = N'IX_ProductVariants_ClientTenantId_OutletId_Barcode')
    CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_OutletId_Barcode
        ON dbo.ProductVariants(ClientTenantId, OutletId, Barcode)
        WHERE Barcode <> N'' AND ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ProductVariants') AND name = N'IX_ProductVariants_ClientTenantId_OutletId_UniversalBarcode')
    CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_OutletId_UniversalBarcode
        ON dbo.ProductVariants(ClientTenantId, OutletId, UniversalBarcode)
        WHERE UniversalBarcode <> N'' AND ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ProductVariants') AND name = N'IX_ProductVariants_ClientTenantId_CatalogVariantSyncId')
    CREATE INDEX IX_ProductVariants_ClientTenantId_CatalogVariantSyncId ON dbo.ProductVariants(ClientTenantId, CatalogVariantSyncId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ProductVariants') AND name = N'IX_ProductVariants_OutletId')
    CREATE INDEX IX_ProductVariants_OutletId ON dbo.ProductVariants(OutletId);");

            // These keys are added after the backfill. WITH CHECK validates the copied OutletId
            // values against Outlets, and NULL values pass. Each key is created only if it is
            // missing.
            migrationBuilder.Sql(
@"IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE parent_object_id = OBJECT_ID(N'dbo.Products') AND name = N'FK_Products_Outlets_OutletId')
    ALTER TABLE dbo.Products WITH CHECK ADD CONSTRAINT FK_Products_Outlets_OutletId
        FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id);
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE parent_object_id = OBJECT_ID(N'dbo.ProductVariants') AND name = N'FK_ProductVariants_Outlets_OutletId')
    ALTER TABLE dbo.ProductVariants WITH CHECK ADD CONSTRAINT FK_ProductVariants_Outlets_OutletId
        FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The guard runs first and throws 51290 before anything is dropped if any tenant has
            // the same non-empty Barcode on more than one product or more than one variant. SQL
            // Server will not drop a column that an index, foreign key or default constraint still
            // references, so those are removed first. The DF constraints are dropped
            // unconditionally. The tenant-wide unique indexes are recreated last, after the
            // OutletId columns are gone.
            migrationBuilder.Sql(
@"IF EXISTS
(
    SELECT 1 FROM dbo.Products
    WHERE ClientTenantId IS NOT NULL AND Barcode <> N''
    GROUP BY ClientTenantId, Barcode HAVING COUNT(*) > 1
)
OR EXISTS
(
    SELECT 1 FROM dbo.ProductVariants
    WHERE ClientTenantId IS NOT NULL AND Barcode <> N''
    GROUP BY ClientTenantId, Barcode HAVING COUNT(*) > 1
)
    THROW 51290, 'Shared outlet catalogue data exists. Downgrade would recreate tenant-wide barcode uniqueness and is unsafe.', 1;

IF EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_ProductVariants_Outlets_OutletId')
    ALTER TABLE dbo.ProductVariants DROP CONSTRAINT FK_ProductVariants_Outlets_OutletId;
IF EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Products_Outlets_OutletId')
    ALTER TABLE dbo.Products DROP CONSTRAINT FK_Products_Outlets_OutletId;

DROP INDEX IF EXISTS IX_ProductVariants_ClientTenantId_OutletId_Barcode ON dbo.ProductVariants;
DROP INDEX IF EXISTS IX_ProductVariants_ClientTenantId_OutletId_UniversalBarcode ON dbo.ProductVariants;
DROP INDEX IF EXISTS IX_ProductVariants_ClientTenantId_CatalogVariantSyncId ON dbo.ProductVariants;
DROP INDEX IF EXISTS IX_ProductVariants_OutletId ON dbo.ProductVariants;
DROP INDEX IF EXISTS IX_Products_ClientTenantId_OutletId_Barcode ON dbo.Products;
DROP INDEX IF EXISTS IX_Products_ClientTenantId_OutletId_UniversalBarcode ON dbo.Products;
DROP INDEX IF EXISTS IX_Products_ClientTenantId_CatalogMasterSyncId ON dbo.Products;
DROP INDEX IF EXISTS IX_Products_OutletId ON dbo.Products;

ALTER TABLE dbo.ProductVariants DROP CONSTRAINT DF_ProductVariants_CatalogVariantSyncId;
ALTER TABLE dbo.ProductVariants DROP COLUMN CatalogVariantSyncId, OutletId;
ALTER TABLE dbo.Products DROP CONSTRAINT DF_Products_CatalogMasterSyncId;
ALTER TABLE dbo.Products DROP COLUMN CatalogMasterSyncId, OutletId;

CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_Barcode ON dbo.ProductVariants(ClientTenantId, Barcode)
    WHERE Barcode <> N'' AND ClientTenantId IS NOT NULL;
CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_UniversalBarcode ON dbo.ProductVariants(ClientTenantId, UniversalBarcode)
    WHERE UniversalBarcode <> N'' AND ClientTenantId IS NOT NULL;
CREATE UNIQUE INDEX IX_Products_ClientTenantId_Barcode ON dbo.Products(ClientTenantId, Barcode)
    WHERE Barcode <> N'' AND ClientTenantId IS NOT NULL;
CREATE UNIQUE INDEX IX_Products_ClientTenantId_UniversalBarcode ON dbo.Products(ClientTenantId, UniversalBarcode)
    WHERE UniversalBarcode <> N'' AND ClientTenantId IS NOT NULL;");
        }
    }
}

/*
 * Adds a nullable ClientTenantId column and an index on it to the Categories, Products and
 * ProductVariants tables, fills the variant values from their parent product, and redefines the
 * procedure that replaces a menu's category and product assignments so it keeps only rows of the
 * given tenant. Each schema step checks for the existing object first, so running Up on a database
 * that already has the columns or indexes does not fail.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260501110000_AddTenantScopeToItemMasters")]
public class AddTenantScopeToItemMasters : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each Sql call runs as its own batch, which lets the later UPDATE and index statements
        // refer to columns that did not exist when this batch was compiled.
        migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Categories', 'ClientTenantId') IS NULL
    ALTER TABLE dbo.Categories ADD ClientTenantId int NULL;
IF COL_LENGTH('dbo.Products', 'ClientTenantId') IS NULL
    ALTER TABLE dbo.Products ADD ClientTenantId int NULL;
IF COL_LENGTH('dbo.ProductVariants', 'ClientTenantId') IS NULL
    ALTER TABLE dbo.ProductVariants ADD ClientTenantId int NULL;");

        // Copies each product's tenant onto its variants that have none yet; variants whose value
        // is already set are left unchanged.
        migrationBuilder.Sql(@"
UPDATE pv
SET ClientTenantId = p.ClientTenantId
FROM dbo.ProductVariants pv
INNER JOIN dbo.Products p ON p.Id = pv.ProductId
WHERE pv.ClientTenantId IS NULL;");

        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Categories_ClientTenantId' AND object_id = OBJECT_ID('dbo.Categories'))
    CREATE INDEX IX_Categories_ClientTenantId ON dbo.Categories(ClientTenantId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Products_ClientTenantId' AND object_id = OBJECT_ID('dbo.Products'))
    CREATE INDEX IX_Products_ClientTenantId ON dbo.Products(ClientTenantId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ProductVariants_ClientTenantId' AND object_id = OBJECT_ID('dbo.ProductVariants'))
    CREATE INDEX IX_ProductVariants_ClientTenantId ON dbo.ProductVariants(ClientTenantId);");

        // A null @ClientTenantId turns off every tenant check. Ids are split on commas, and
        // entries that are not integers, unknown ids and another tenant's ids are dropped while
        // duplicates collapse, so "5,3,x,3" stores categories 3 and 5 with DisplayOrder 1 and 2.
        // The menu's old assignments are deleted and rewritten in one transaction that any error
        // rolls back before rethrowing. A menu that is missing, or whose outlet belongs to another
        // tenant, raises 51013.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveMenuAssignments
    @MenuId int,
    @CategoryIds nvarchar(max),
    @ProductIds nvarchar(max),
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.Menus m
            INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
            WHERE m.Id = @MenuId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        )
            THROW 51013, 'Catalog was not found for this client.', 1;

        DECLARE @Categories TABLE (CategoryId int NOT NULL PRIMARY KEY);
        DECLARE @Products TABLE (ProductId int NOT NULL PRIMARY KEY);

        INSERT INTO @Categories (CategoryId)
        SELECT DISTINCT c.Id
        FROM STRING_SPLIT(ISNULL(@CategoryIds, ''), ',') AS split
        INNER JOIN dbo.Categories c ON c.Id = TRY_CONVERT(int, split.value)
        WHERE (@ClientTenantId IS NULL OR c.ClientTenantId = @ClientTenantId);

        INSERT INTO @Products (ProductId)
        SELECT DISTINCT p.Id
        FROM STRING_SPLIT(ISNULL(@ProductIds, ''), ',') AS split
        INNER JOIN dbo.Products p ON p.Id = TRY_CONVERT(int, split.value)
        WHERE (@ClientTenantId IS NULL OR p.ClientTenantId = @ClientTenantId);

        DELETE FROM dbo.MenuCategories WHERE MenuId = @MenuId;
        DELETE FROM dbo.MenuProducts WHERE MenuId = @MenuId;

        INSERT INTO dbo.MenuCategories (MenuId, CategoryId, DisplayOrder, IsActive)
        SELECT @MenuId, CategoryId, ROW_NUMBER() OVER (ORDER BY CategoryId), 1
        FROM @Categories;

        INSERT INTO dbo.MenuProducts (MenuId, ProductId, PriceOverride, DisplayOrder, IsAvailable)
        SELECT @MenuId, ProductId, NULL, ROW_NUMBER() OVER (ORDER BY ProductId), 1
        FROM @Products;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}

/*
 * Migration that redefines three owner-admin stored procedures so a menu's category and product
 * assignments follow the outlet client's active catalog. The menu list counts only assignments
 * whose category, or whose product and its category, are active and belong to the outlet's client.
 * The assignment reader first deletes links that fail those tests, then returns what is left. The
 * saver rebuilds a menu's assignments from comma-separated id lists filtered by the same tests. In
 * all three procedures a NULL client id skips the client check, and a failed outlet or menu lookup
 * throws error 51013.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260505100000_SyncMenuAssignmentsWithOutletCatalog")]
    public class SyncMenuAssignmentsWithOutletCatalog : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Throws 51013 when the outlet is missing or belongs to another client, so callers can
            // tell that apart from an outlet with no menus, which returns an empty set. COUNT
            // DISTINCT is needed because the category and product left joins multiply rows: a menu
            // with 3 category links and 4 product links yields 12 joined rows, and distinct link
            // ids bring the counts back to 3 and 4. A product is counted only when both it and its
            // category are active and belong to the outlet's client.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenus
    @OutletId int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    IF NOT EXISTS (
        SELECT 1
        FROM dbo.Outlets o
        WHERE o.Id = @OutletId
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
    )
        THROW 51013, 'Outlet was not found for this client.', 1;

    SELECT m.Id,
           m.OutletId,
           o.Name AS OutletName,
           m.Name,
           m.ServiceMode,
           m.ActiveFrom,
           m.ActiveTo,
           m.ActiveDaysCsv,
           m.ActiveStartTime,
           m.ActiveEndTime,
           m.Priority,
           m.IsActive,
           COUNT(DISTINCT CASE WHEN c.Id IS NOT NULL THEN mc.Id END) AS CategoryCount,
           COUNT(DISTINCT CASE WHEN p.Id IS NOT NULL AND pc.Id IS NOT NULL THEN mp.Id END) AS ProductCount
    FROM dbo.Menus m
    INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
    LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id
    LEFT JOIN dbo.Categories c ON c.Id = mc.CategoryId
        AND c.IsActive = 1
        AND c.ClientTenantId = o.ClientTenantId
    LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id
    LEFT JOIN dbo.Products p ON p.Id = mp.ProductId
        AND p.IsActive = 1
        AND p.ClientTenantId = o.ClientTenantId
    LEFT JOIN dbo.Categories pc ON pc.Id = p.CategoryId
        AND pc.IsActive = 1
        AND pc.ClientTenantId = o.ClientTenantId
    WHERE m.OutletId = @OutletId
      AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
    GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo,
             m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.Priority, m.IsActive
    ORDER BY m.Priority, m.Name, m.ServiceMode;
END");

            // Despite reading, this procedure writes: inside one transaction it first deletes the
            // menu's category links whose category is missing, inactive or another client's, and
            // product links whose product or that product's category fails the same tests. It then
            // returns two result sets in order, categories and then products, so callers must read
            // them in that sequence. The owning client is taken from the menu's outlet, so the
            // filters still apply when @ClientTenantId is NULL. With XACT_ABORT on, any error
            // rolls back the deletes and is rethrown.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenuAssignments
    @MenuId int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @OutletId int;
        DECLARE @ResolvedClientTenantId int;

        SELECT @OutletId = m.OutletId,
               @ResolvedClientTenantId = o.ClientTenantId
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        WHERE m.Id = @MenuId
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        IF @OutletId IS NULL
            THROW 51013, 'Catalog was not found for this client.', 1;

        DELETE mc
        FROM dbo.MenuCategories mc
        LEFT JOIN dbo.Categories c ON c.Id = mc.CategoryId
            AND c.IsActive = 1
            AND c.ClientTenantId = @ResolvedClientTenantId
        WHERE mc.MenuId = @MenuId
          AND c.Id IS NULL;

        DELETE mp
        FROM dbo.MenuProducts mp
        LEFT JOIN dbo.Products p ON p.Id = mp.ProductId
            AND p.IsActive = 1
            AND p.ClientTenantId = @ResolvedClientTenantId
        LEFT JOIN dbo.Categories c ON c.Id = p.CategoryId
            AND c.IsActive = 1
            AND c.ClientTenantId = @ResolvedClientTenantId
        WHERE mp.MenuId = @MenuId
          AND (p.Id IS NULL OR c.Id IS NULL);

        SELECT mc.Id, mc.CategoryId, c.Name AS CategoryName, mc.DisplayOrder, mc.IsActive
        FROM dbo.MenuCategories mc
        INNER JOIN dbo.Categories c ON c.Id = mc.CategoryId
        WHERE mc.MenuId = @MenuId
          AND c.IsActive = 1
          AND c.ClientTenantId = @ResolvedClientTenantId
        ORDER BY mc.DisplayOrder, c.Name;

        SELECT mp.Id, mp.ProductId, p.Name AS ProductName, c.Name AS CategoryName, p.SellingPrice, mp.PriceOverride, mp.DisplayOrder, mp.IsAvailable
        FROM dbo.MenuProducts mp
        INNER JOIN dbo.Products p ON p.Id = mp.ProductId
        INNER JOIN dbo.Categories c ON c.Id = p.CategoryId
        WHERE mp.MenuId = @MenuId
          AND p.IsActive = 1
          AND c.IsActive = 1
          AND p.ClientTenantId = @ResolvedClientTenantId
          AND c.ClientTenantId = @ResolvedClientTenantId
        ORDER BY mp.DisplayOrder, p.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

            // Ids are parsed from the comma lists; a NULL list becomes empty, and entries that
            // TRY_CONVERT cannot turn into an int match no row and are dropped, as are unknown,
            // inactive or other-client ids. The primary keys and DISTINCT remove duplicates. The
            // category of each kept product is then added, so every saved product's category is
            // assigned: with CategoryIds '3' and ProductIds '10,x,10', where product 10 is in
            // category 5, the categories become 3 and 5 and the products 10. All existing links
            // are then replaced, with DisplayOrder numbered 1 upward by ascending id and
            // PriceOverride reset to NULL.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveMenuAssignments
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

        DECLARE @OutletId int;
        DECLARE @ResolvedClientTenantId int;

        SELECT @OutletId = m.OutletId,
               @ResolvedClientTenantId = o.ClientTenantId
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        WHERE m.Id = @MenuId
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        IF @OutletId IS NULL
            THROW 51013, 'Catalog was not found for this client.', 1;

        DECLARE @Categories TABLE (CategoryId int NOT NULL PRIMARY KEY);
        DECLARE @Products TABLE (ProductId int NOT NULL PRIMARY KEY);

        INSERT INTO @Categories (CategoryId)
        SELECT DISTINCT c.Id
        FROM STRING_SPLIT(ISNULL(@CategoryIds, ''), ',') AS split
        INNER JOIN dbo.Categories c ON c.Id = TRY_CONVERT(int, split.value)
        WHERE c.IsActive = 1
          AND c.ClientTenantId = @ResolvedClientTenantId;

        INSERT INTO @Products (ProductId)
        SELECT DISTINCT p.Id
        FROM STRING_SPLIT(ISNULL(@ProductIds, ''), ',') AS split
        INNER JOIN dbo.Products p ON p.Id = TRY_CONVERT(int, split.value)
        INNER JOIN dbo.Categories c ON c.Id = p.CategoryId
        WHERE p.IsActive = 1
          AND c.IsActive = 1
          AND p.ClientTenantId = @ResolvedClientTenantId
          AND c.ClientTenantId = @ResolvedClientTenantId;

        INSERT INTO @Categories (CategoryId)
        SELECT DISTINCT c.Id
        FROM @Products selectedProduct
        INNER JOIN dbo.Products p ON p.Id = selectedProduct.ProductId
        INNER JOIN dbo.Categories c ON c.Id = p.CategoryId
        WHERE NOT EXISTS (SELECT 1 FROM @Categories existing WHERE existing.CategoryId = c.Id);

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

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

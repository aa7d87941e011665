/*
 * Assigns categories, products and product variants that have no ClientTenantId to the one active
 * client tenant, and changes nothing when there are zero or several active tenants.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260507145000_BackfillGlobalMastersToSingleClient")]
    public class BackfillGlobalMastersToSingleClient : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With exactly one active tenant, MIN(Id) is that tenant's id, so active ids {7} give
            // 7 while {3, 7} skip every update. Only rows whose tenant is still NULL are written,
            // so running the script again changes nothing.
            migrationBuilder.Sql(@"DECLARE @OnlyClientId int;

SELECT @OnlyClientId = MIN(Id)
FROM dbo.ClientTenants
WHERE IsActive = 1;

IF (SELECT COUNT(1) FROM dbo.ClientTenants WHERE IsActive = 1) = 1
   AND @OnlyClientId IS NOT NULL
BEGIN
    UPDATE dbo.Categories
    SET ClientTenantId = @OnlyClientId
    WHERE ClientTenantId IS NULL;

    UPDATE dbo.Products
    SET ClientTenantId = @OnlyClientId
    WHERE ClientTenantId IS NULL;

    UPDATE dbo.ProductVariants
    SET ClientTenantId = @OnlyClientId
    WHERE ClientTenantId IS NULL;
END");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Non-destructive backfill. Keep tenant assignment intact on rollback.
        }
    }
}

/*
 * Adds receipt naming data: a product-name template setting, plus three name snapshots on each
 * invoice line that keep the names fixed as they were. Up first adds the columns, then fills the
 * snapshots for existing lines from the current product and variant rows in one UPDATE. Down
 * removes the four columns again.
 */
namespace POS.Infrastructure.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(Data.PosDbContext))]
[Migration("20260919100000_AddReceiptProductNaming")]
public sealed class AddReceiptProductNaming : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is NOT NULL with a default, existing settings rows receive this
        // template when it is added.
        migrationBuilder.AddColumn<string>(
            "ProductNameTemplate",
            "ReceiptTemplateSettings",
            "nvarchar(240)",
            maxLength: 240,
            nullable: false,
            defaultValue: "{Product} - {Variant}");

        // The empty-string defaults let these NOT NULL columns be added to tables that already
        // hold rows; the UPDATE below then overwrites them.
        migrationBuilder.AddColumn<string>(
            "ProductNameSnapshot",
            "InvoiceItems",
            "nvarchar(240)",
            maxLength: 240,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            "VariantNameSnapshot",
            "InvoiceItems",
            "nvarchar(160)",
            maxLength: 160,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            "ReceiptItemNameSnapshot",
            "InvoiceItems",
            "nvarchar(500)",
            maxLength: 500,
            nullable: false,
            defaultValue: "");

        // Trimmed names are used, and a blank or missing product becomes "Product #" plus
        // ProductId. Example: product "  Tea " with variant "Large" gives "Tea", "Large" and "Tea
        // - Large", while ProductId 7 with no product row and no variant gives "Product #7", ""
        // and "Product #7".
        migrationBuilder.Sql(
            "UPDATE line\r\n" +
            "SET ProductNameSnapshot=COALESCE(NULLIF(LTRIM(RTRIM(product.Name)),N''),CONCAT(N'Product #',line.ProductId)),\r\n" +
            "    VariantNameSnapshot=COALESCE(NULLIF(LTRIM(RTRIM(variant.Name)),N''),N''),\r\n" +
            "    ReceiptItemNameSnapshot=CASE\r\n" +
            "        WHEN NULLIF(LTRIM(RTRIM(variant.Name)),N'') IS NULL THEN COALESCE(NULLIF(LTRIM(RTRIM(product.Name)),N''),CONCAT(N'Product #',line.ProductId))\r\n" +
            "        ELSE CONCAT(COALESCE(NULLIF(LTRIM(RTRIM(product.Name)),N''),CONCAT(N'Product #',line.ProductId)),N' - ',LTRIM(RTRIM(variant.Name)))\r\n" +
            "    END\r\n" +
            "FROM dbo.InvoiceItems line\r\n" +
            "LEFT JOIN dbo.Products product ON product.Id=line.ProductId\r\n" +
            "LEFT JOIN dbo.ProductVariants variant ON variant.Id=line.ProductVariantId;");
    }

    /// <summary>
    /// Drops in reverse order of Up, and the snapshot values filled by Up are lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn("ReceiptItemNameSnapshot", "InvoiceItems");
        migrationBuilder.DropColumn("VariantNameSnapshot", "InvoiceItems");
        migrationBuilder.DropColumn("ProductNameSnapshot", "InvoiceItems");
        migrationBuilder.DropColumn("ProductNameTemplate", "ReceiptTemplateSettings");
    }
}

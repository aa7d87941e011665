/*
 * Adds a non-null IsSalesReturn bit column to Invoices, defaulting to false so existing invoices
 * read as ordinary sales, and Down drops it. The builder call does not check first, so Up expects
 * the column not to exist yet.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260617031500_AddInvoiceSalesReturnFlag")]
    public class AddInvoiceSalesReturnFlag : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "IsSalesReturn",
                table: "Invoices",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IsSalesReturn",
                table: "Invoices");
        }
    }
}

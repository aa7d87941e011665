/*
 * Adds a non-null IsSalesReturn bit column to TableOrders and ParkedBills, defaulting to false so
 * existing rows read as not being sales returns, and Down drops both. These builder calls do not
 * check for the column first, so Up expects neither table to have it yet.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260617032500_AddBillDraftSalesReturnFlags")]
    public class AddBillDraftSalesReturnFlags : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "IsSalesReturn",
                table: "TableOrders",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsSalesReturn",
                table: "ParkedBills",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IsSalesReturn",
                table: "TableOrders");

            migrationBuilder.DropColumn(
                name: "IsSalesReturn",
                table: "ParkedBills");
        }
    }
}

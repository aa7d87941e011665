/*
 * Extends the invoice, parked-bill and table-order tables so each bill records who it is assigned
 * to: a free-text assignee, a role, and an optional staff user id and name. Up adds the columns,
 * widens the assignee column on the two tables that already had one, and indexes the staff id on
 * all three tables. Down undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// EF Core applies migrations bound to PosDbContext in the order of the ID in the Migration
    /// attribute, and records that ID once the migration is applied.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260615204500_AddBillAssignmentFields")]
    public class AddBillAssignmentFields : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-null column needs a default so that rows already in Invoices get a value,
            // which means existing invoices read as assigned to "Counter Desk" in both new
            // columns.
            migrationBuilder.AddColumn<string>("AssignedTo", "Invoices", "nvarchar(120)", maxLength: 120, nullable: false, defaultValue: "Counter Desk");
            migrationBuilder.AddColumn<string>("AssignedRole", "Invoices", "nvarchar(40)", maxLength: 40, nullable: false, defaultValue: "Counter Desk");
            // Staff id and name are nullable, so existing rows simply have no staff member set; no
            // foreign key is created here.
            migrationBuilder.AddColumn<int>("AssignedStaffUserId", "Invoices", "int", nullable: true);
            migrationBuilder.AddColumn<string>("AssignedStaffName", "Invoices", "nvarchar(120)", maxLength: 120, nullable: true);

            // ParkedBills and TableOrders already have AssignedTo, so here it is widened from 60
            // to 120 characters to match Invoices rather than added.
            migrationBuilder.AlterColumn<string>("AssignedTo", "ParkedBills", "nvarchar(120)", maxLength: 120, nullable: false, oldClrType: typeof(string), oldType: "nvarchar(60)", oldMaxLength: 60);
            migrationBuilder.AddColumn<string>("AssignedRole", "ParkedBills", "nvarchar(40)", maxLength: 40, nullable: false, defaultValue: "Counter Desk");
            migrationBuilder.AddColumn<int>("AssignedStaffUserId", "ParkedBills", "int", nullable: true);
            migrationBuilder.AddColumn<string>("AssignedStaffName", "ParkedBills", "nvarchar(120)", maxLength: 120, nullable: true);

            migrationBuilder.AlterColumn<string>("AssignedTo", "TableOrders", "nvarchar(120)", maxLength: 120, nullable: false, oldClrType: typeof(string), oldType: "nvarchar(60)", oldMaxLength: 60);
            migrationBuilder.AddColumn<string>("AssignedRole", "TableOrders", "nvarchar(40)", maxLength: 40, nullable: false, defaultValue: "Counter Desk");
            migrationBuilder.AddColumn<int>("AssignedStaffUserId", "TableOrders", "int", nullable: true);
            migrationBuilder.AddColumn<string>("AssignedStaffName", "TableOrders", "nvarchar(120)", maxLength: 120, nullable: true);

            // These are plain non-unique indexes that support filtering bills by
            // AssignedStaffUserId.
            migrationBuilder.CreateIndex("IX_Invoices_AssignedStaffUserId", "Invoices", "AssignedStaffUserId");
            migrationBuilder.CreateIndex("IX_ParkedBills_AssignedStaffUserId", "ParkedBills", "AssignedStaffUserId");
            migrationBuilder.CreateIndex("IX_TableOrders_AssignedStaffUserId", "TableOrders", "AssignedStaffUserId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The indexes are dropped first because SQL Server will not drop a column that an
            // index still covers.
            migrationBuilder.DropIndex("IX_TableOrders_AssignedStaffUserId", "TableOrders");
            migrationBuilder.DropIndex("IX_ParkedBills_AssignedStaffUserId", "ParkedBills");
            migrationBuilder.DropIndex("IX_Invoices_AssignedStaffUserId", "Invoices");

            // Invoices lose AssignedTo entirely because this migration created it there.
            migrationBuilder.DropColumn("AssignedTo", "Invoices");
            migrationBuilder.DropColumn("AssignedRole", "Invoices");
            migrationBuilder.DropColumn("AssignedStaffUserId", "Invoices");
            migrationBuilder.DropColumn("AssignedStaffName", "Invoices");

            migrationBuilder.DropColumn("AssignedRole", "ParkedBills");
            migrationBuilder.DropColumn("AssignedStaffUserId", "ParkedBills");
            migrationBuilder.DropColumn("AssignedStaffName", "ParkedBills");

            migrationBuilder.DropColumn("AssignedRole", "TableOrders");
            migrationBuilder.DropColumn("AssignedStaffUserId", "TableOrders");
            migrationBuilder.DropColumn("AssignedStaffName", "TableOrders");

            // Narrowing back to 60 characters fails if any row now holds an assignee longer than
            // 60.
            migrationBuilder.AlterColumn<string>("AssignedTo", "ParkedBills", "nvarchar(60)", maxLength: 60, nullable: false, oldClrType: typeof(string), oldType: "nvarchar(120)", oldMaxLength: 120);
            migrationBuilder.AlterColumn<string>("AssignedTo", "TableOrders", "nvarchar(60)", maxLength: 60, nullable: false, oldClrType: typeof(string), oldType: "nvarchar(120)", oldMaxLength: 120);
        }
    }
}

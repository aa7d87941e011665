/*
 * Adds who-opened-the-shift fields to shift sessions: a required display name that defaults to
 * empty, two nullable ids, and a composite index led by outlet and staff user. Down drops the
 * index before the columns it covers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260522103000_AddShiftOwnershipFields")]
    public class AddShiftOwnershipFields : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing sessions receive an empty opener name rather than NULL, so the column can
            // be NOT NULL from the start.
            migrationBuilder.AddColumn<string>(
                name: "OpenedByName",
                table: "ShiftSessions",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "OpenedByStaffUserId",
                table: "ShiftSessions",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "OpenedByUserId",
                table: "ShiftSessions",
                type: "int",
                nullable: true);

            // The column order OutletId, OpenedByStaffUserId, ClosedAt lets a query filtering on
            // outlet and staff user seek straight to that user's sessions. It can then narrow
            // further by ClosedAt, including ClosedAt IS NULL.
            migrationBuilder.CreateIndex(
                name: "IX_ShiftSessions_OutletId_OpenedByStaffUserId_ClosedAt",
                table: "ShiftSessions",
                columns: new[] { "OutletId", "OpenedByStaffUserId", "ClosedAt" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server refuses to drop a column that an index still uses, so the index goes
            // first.
            migrationBuilder.DropIndex(
                name: "IX_ShiftSessions_OutletId_OpenedByStaffUserId_ClosedAt",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OpenedByName",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OpenedByStaffUserId",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OpenedByUserId",
                table: "ShiftSessions");
        }
    }
}

/*
 * Adds two filtered unique indexes on ShiftSessions. An outlet may then have several open shifts
 * at once, but each person may have only one open shift per outlet. Creating either index fails if
 * the existing open rows already break its rule.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260721143000_EnableConcurrentEmployeeShifts")]
public class EnableConcurrentEmployeeShifts : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // This index covers open shifts opened by staff. For example, staff user 7 with an open
        // shift at outlet 3 cannot open another there until ClosedAt is set, while staff user 8
        // can.
        migrationBuilder.CreateIndex(
            name: "UX_ShiftSessions_OpenStaffOutlet",
            table: "ShiftSessions",
            columns: new[] { "OutletId", "OpenedByStaffUserId" },
            unique: true,
            filter: "[ClosedAt] IS NULL AND [OpenedByStaffUserId] IS NOT NULL");

        // This index covers open shifts with no staff opener, keyed by the user who opened them.
        // Rows that have a staff id are left out, so they never collide here.
        migrationBuilder.CreateIndex(
            name: "UX_ShiftSessions_OpenOwnerOutlet",
            table: "ShiftSessions",
            columns: new[] { "OutletId", "OpenedByUserId" },
            unique: true,
            filter: "[ClosedAt] IS NULL AND [OpenedByStaffUserId] IS NULL AND [OpenedByUserId] IS NOT NULL");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(name: "UX_ShiftSessions_OpenStaffOutlet", table: "ShiftSessions");
        migrationBuilder.DropIndex(name: "UX_ShiftSessions_OpenOwnerOutlet", table: "ShiftSessions");
    }
}

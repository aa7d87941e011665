/*
 * Adds a RecoveryRequired flag, defaulting to 0, to the outlet sync state row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(Data.PosDbContext))][Migration("20260910160000_AddOutletRecoveryGate")]
public sealed class AddOutletRecoveryGate:Migration{
 /// <summary>
 /// Skipped if the column exists. Because the column is NOT NULL, its default fills the existing
 /// row with 0.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"
IF COL_LENGTH('outlet_sync.State','RecoveryRequired') IS NULL
 ALTER TABLE outlet_sync.State ADD RecoveryRequired bit NOT NULL CONSTRAINT DF_OutletRecoveryRequired DEFAULT 0;");
 protected override void Down(MigrationBuilder migrationBuilder)=>throw new System.NotSupportedException("Recovery state must be retained.");
}

/*
 * Creates outlet_sync.ReconciliationState as a single-row store. The CHECK(Id=1) key allows only
 * one row, which Up inserts with a NULL ResultJson so the row exists before any update. Down drops
 * the table along with its stored result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260910183000_AddOutletReconciliation")]
public sealed class AddOutletReconciliation : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(@"CREATE TABLE outlet_sync.ReconciliationState(Id int NOT NULL PRIMARY KEY CHECK(Id=1),ResultJson nvarchar(max) NULL);
INSERT outlet_sync.ReconciliationState(Id) VALUES(1);");
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("DROP TABLE outlet_sync.ReconciliationState;");
}

/*
 * Creates the table of repair estimates offered per jobsheet, each with a non-negative amount, a
 * scope text and a decision that starts as 'Pending'. Down drops it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))][Migration("20260909110000_AddCustomerRepairEstimates")]
public sealed class AddCustomerRepairEstimates : Migration
{
 /// <summary>
 /// The filtered unique index allows only one row per jobsheet with SupersededAt null. The current
 /// estimate must therefore get SupersededAt set before a new one is inserted, or the insert fails.
 /// </summary>
 protected override void Up(MigrationBuilder m)=>m.Sql("""
CREATE TABLE dbo.CustomerRepairEstimates(Id uniqueidentifier NOT NULL PRIMARY KEY,JobsheetId int NOT NULL,
 ClientTenantId int NOT NULL,Amount decimal(18,2) NOT NULL CHECK(Amount>=0),Scope nvarchar(1000) NOT NULL,
 Decision nvarchar(20) NOT NULL DEFAULT 'Pending',CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
 DecidedAt datetime2 NULL,SupersededAt datetime2 NULL,
 CONSTRAINT FK_CustomerRepairEstimate_Job FOREIGN KEY(JobsheetId) REFERENCES dbo.Jobsheets(Id));
CREATE UNIQUE INDEX UX_CustomerRepairEstimate_Current ON dbo.CustomerRepairEstimates(JobsheetId) WHERE SupersededAt IS NULL;
""");
 protected override void Down(MigrationBuilder m)=>m.Sql("DROP TABLE dbo.CustomerRepairEstimates;");
}

/*
 * Adds attempt time, failure count and last error columns to dbo.RecurringFinancialRules through
 * raw SQL in an Entity Framework Core migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext)), Migration("20260807160000_AddFinancialControlHealth")]
public sealed class AddFinancialControlHealth : Migration
{
    /// <summary>
    /// COL_LENGTH guards skip columns that already exist; the NOT NULL columns carry defaults so
    /// existing rows get 0 or an empty string.
    /// </summary>
    protected override void Up(MigrationBuilder m)=>m.Sql("""
IF COL_LENGTH('dbo.RecurringFinancialRules','LastAttemptAt') IS NULL ALTER TABLE dbo.RecurringFinancialRules ADD LastAttemptAt datetime2 NULL;
IF COL_LENGTH('dbo.RecurringFinancialRules','FailureCount') IS NULL ALTER TABLE dbo.RecurringFinancialRules ADD FailureCount int NOT NULL CONSTRAINT DF_RecurringFinancialRules_FailureCount DEFAULT(0);
IF COL_LENGTH('dbo.RecurringFinancialRules','LastError') IS NULL ALTER TABLE dbo.RecurringFinancialRules ADD LastError nvarchar(500) NOT NULL CONSTRAINT DF_RecurringFinancialRules_LastError DEFAULT('');
""",false);
    /// <summary>
    /// Rolling back leaves the added columns in place.
    /// </summary>
    protected override void Down(MigrationBuilder m){}
}

/*
 * Adds SyncCommandHash to dbo.FinancialOperations as a non-null varchar(64). The named default
 * constraint fills every existing row with the default. Down throws, so a rollback never removes
 * the column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260910190000_AddFinancialCommandIdentity")]
public sealed class AddFinancialCommandIdentity : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("ALTER TABLE dbo.FinancialOperations ADD SyncCommandHash varchar(64) NOT NULL CONSTRAINT DF_FinancialOperations_SyncCommandHash DEFAULT ''; ");
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException("Retain financial command identities.");
}

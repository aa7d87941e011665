/*
 * Creates dbo.FinancialSyncCommands, which records a Kind and RequestHash per operation id, and
 * puts it under the tenant security policy. Down throws.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260910200000_AddJournalSyncCommands")]
public sealed class AddJournalSyncCommands : Migration
{
    /// <summary>
    /// The primary key is ClientTenantId plus OperationId, so a second insert of the same operation
    /// within one tenant fails, even from another outlet or with another Kind. The filter predicate
    /// hides other tenants' rows, and the block predicate rejects inserts that fn_TenantAccess
    /// denies.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(@"CREATE TABLE dbo.FinancialSyncCommands(
 ClientTenantId int NOT NULL, OutletId int NOT NULL, OperationId uniqueidentifier NOT NULL,
 Kind nvarchar(30) NOT NULL, RequestHash varchar(64) NOT NULL,
 CONSTRAINT PK_FinancialSyncCommands PRIMARY KEY(ClientTenantId,OperationId));
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialSyncCommands');
EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialSyncCommands AFTER INSERT');");
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException("Retain financial retry identities.");
}

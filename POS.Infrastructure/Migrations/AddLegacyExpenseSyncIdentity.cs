/*
 * Backfills a unique, non-null SyncId on dbo.OperatingExpenses: a derived value for existing rows
 * and NEWID() for new ones. Down throws.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911030000_AddLegacyExpenseSyncIdentity")]
public sealed class AddLegacyExpenseSyncIdentity : Migration
{
 protected override void Up(MigrationBuilder m)
{
 // Runs as its own command so the following batch compiles against the new column.
 m.Sql("ALTER TABLE dbo.OperatingExpenses ADD SyncId uniqueidentifier NULL;");
 // The hash input includes ClientTenantId as well as Id, so the same Id under two tenants gets
 // different values. The first 16 bytes of the SHA-256 form the GUID.
 m.Sql(@"UPDATE dbo.OperatingExpenses SET SyncId=CONVERT(uniqueidentifier,SUBSTRING(HASHBYTES('SHA2_256',CONCAT(N'GaldaNo.Expense:',ClientTenantId,N':',Id)),1,16));
ALTER TABLE dbo.OperatingExpenses ALTER COLUMN SyncId uniqueidentifier NOT NULL;
ALTER TABLE dbo.OperatingExpenses ADD CONSTRAINT DF_OperatingExpenses_SyncId DEFAULT NEWID() FOR SyncId;
CREATE UNIQUE INDEX UX_OperatingExpenses_SyncId ON dbo.OperatingExpenses(SyncId);");
}
 protected override void Down(MigrationBuilder m)
{
 throw new NotSupportedException("Retain expense identities.");
}
}

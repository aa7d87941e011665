/*
 * Gives dbo.RecurringFinancialRules a unique, non-null SyncId. It also replaces
 * dbo.usp_Finance_PostDueRecurring with a body that only raises error 51000, so any call to that
 * procedure fails. Down throws.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911020000_AddRecurringSyncIdentity")]
public sealed class AddRecurringSyncIdentity : Migration
{
 protected override void Up(MigrationBuilder m)
{
 m.Sql("ALTER TABLE dbo.RecurringFinancialRules ADD SyncId uniqueidentifier NULL;");
 // Uses the same backfill as expenses: tenant and Id are hashed, the first 16 bytes of the SHA-256
 // become the GUID, and rows added later get NEWID().
 m.Sql(@"UPDATE dbo.RecurringFinancialRules SET SyncId=CONVERT(uniqueidentifier,SUBSTRING(HASHBYTES('SHA2_256',CONCAT(N'GaldaNo.Recurring:',ClientTenantId,N':',Id)),1,16));
ALTER TABLE dbo.RecurringFinancialRules ALTER COLUMN SyncId uniqueidentifier NOT NULL;
ALTER TABLE dbo.RecurringFinancialRules ADD CONSTRAINT DF_RecurringFinancialRules_SyncId DEFAULT NEWID() FOR SyncId;
CREATE UNIQUE INDEX UX_RecurringFinancialRules_SyncId ON dbo.RecurringFinancialRules(SyncId);");
 m.Sql("CREATE OR ALTER PROCEDURE dbo.usp_Finance_PostDueRecurring AS THROW 51000,'Use the authoritative recurring scheduler.',1;");
}
 protected override void Down(MigrationBuilder m)
{
 throw new NotSupportedException("Retain recurring identities and scheduler ownership.");
}
}

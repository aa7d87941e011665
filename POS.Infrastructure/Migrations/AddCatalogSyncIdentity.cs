/*
 * Gives four catalog tables a unique, non-null SyncId. Existing rows get a value derived from
 * their table name and Id, later rows get NEWID(), and Down refuses to run.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911060000_AddCatalogSyncIdentity")]
public sealed class AddCatalogSyncIdentity : Migration
{
 protected override void Up(MigrationBuilder m)
{
 // For each table, the UPDATE runs through EXEC so it compiles after the ALTER has added SyncId.
 // The first 16 bytes of a SHA-256 hash form the GUID, so a given table and Id yield the same
 // SyncId in every database; the tenant is not part of the hash.
 foreach(var c in new[]{"Categories","Products","ProductVariants","DiningTables"})
  m.Sql($"""
ALTER TABLE dbo.[{c}] ADD SyncId uniqueidentifier NULL;
EXEC(N'UPDATE dbo.[{c}] SET SyncId=CONVERT(uniqueidentifier,SUBSTRING(HASHBYTES(''SHA2_256'',CONCAT(''GaldaNo.{c}:'',Id)),1,16))');
ALTER TABLE dbo.[{c}] ALTER COLUMN SyncId uniqueidentifier NOT NULL;
ALTER TABLE dbo.[{c}] ADD CONSTRAINT [DF_{c}_SyncId] DEFAULT NEWID() FOR SyncId;
CREATE UNIQUE INDEX [UX_{c}_SyncId] ON dbo.[{c}](SyncId);
""");
}
 protected override void Down(MigrationBuilder m)
{
 throw new NotSupportedException("Retain catalog synchronization identities.");
}
}

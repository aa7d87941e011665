/*
 * Applies the catalog SyncId pattern to dbo.Menus: a deterministic backfill from Id, NOT NULL, a
 * NEWID() default and a unique index. Down throws.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911070000_AddMenuSyncIdentity")]
public sealed class AddMenuSyncIdentity : Migration
{
 protected override void Up(MigrationBuilder m)
{
  // EXEC defers compiling the UPDATE until SyncId exists. The hash covers only a fixed prefix and
  // the Id, so the same menu Id gives the same SyncId in every database.
  m.Sql("""
ALTER TABLE dbo.Menus ADD SyncId uniqueidentifier NULL;
EXEC(N'UPDATE dbo.Menus SET SyncId=CONVERT(uniqueidentifier,SUBSTRING(HASHBYTES(''SHA2_256'',CONCAT(''GaldaNo.Menus:'',Id)),1,16))');
ALTER TABLE dbo.Menus ALTER COLUMN SyncId uniqueidentifier NOT NULL;
ALTER TABLE dbo.Menus ADD CONSTRAINT DF_Menus_SyncId DEFAULT NEWID() FOR SyncId;
CREATE UNIQUE INDEX UX_Menus_SyncId ON dbo.Menus(SyncId);
""");
}
 protected override void Down(MigrationBuilder m)
{
 throw new NotSupportedException("Retain menu identities.");
}
}

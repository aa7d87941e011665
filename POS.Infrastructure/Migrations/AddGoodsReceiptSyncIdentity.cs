/*
 * Gives goods receipt notes and their lines a unique SyncId, derived from each existing row and
 * random for new rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;[DbContext(typeof(Data.PosDbContext))][Migration("20260910173000_AddGoodsReceiptSyncIdentity")]
public sealed class AddGoodsReceiptSyncIdentity:Migration{protected override void Up(MigrationBuilder migrationBuilder){
// Existing rows hash the prefix, table name and Id, so a note and a line sharing an Id still get
// different values. The COL_LENGTH guard skips a table already migrated.
foreach(var c in new[]{"GoodsReceiptNotes","GoodsReceiptNoteLines"})migrationBuilder.Sql($@"
IF COL_LENGTH('dbo.{c}','SyncId') IS NULL
BEGIN
 ALTER TABLE dbo.{c} ADD SyncId uniqueidentifier NULL;
 EXEC(N'UPDATE dbo.{c} SET SyncId=CONVERT(uniqueidentifier,HASHBYTES(''MD5'',CONCAT(''GaldaNo:{c}:'',Id)))');
 EXEC(N'ALTER TABLE dbo.{c} ALTER COLUMN SyncId uniqueidentifier NOT NULL');
 EXEC(N'ALTER TABLE dbo.{c} ADD CONSTRAINT DF_{c}_SyncId DEFAULT NEWID() FOR SyncId');
 EXEC(N'CREATE UNIQUE INDEX UX_{c}_SyncId ON dbo.{c}(SyncId)');
END;");}
 /// <summary>
 /// Rollback is refused so receipt identities stay.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>throw new System.NotSupportedException("Receipt identities must be retained.");
}

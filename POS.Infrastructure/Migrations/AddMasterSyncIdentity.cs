/*
 * Adds a unique SyncId to customers and suppliers in steps: add it nullable, fill it, make it NOT
 * NULL, default it to NEWID() and index it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;[DbContext(typeof(Data.PosDbContext))][Migration("20260910163000_AddMasterSyncIdentity")]
public sealed class AddMasterSyncIdentity:Migration{protected override void Up(MigrationBuilder migrationBuilder){
// Filling from the MD5 of the prefix, table name and Id makes the value repeatable for a given
// row, and the 16-byte hash fits a uniqueidentifier exactly.
foreach(var c in new[]{"Customers","Suppliers"})migrationBuilder.Sql($@"
IF COL_LENGTH('dbo.{c}','SyncId') IS NULL
BEGIN
 ALTER TABLE dbo.{c} ADD SyncId uniqueidentifier NULL;
 EXEC(N'UPDATE dbo.{c} SET SyncId=CONVERT(uniqueidentifier,HASHBYTES(''MD5'',CONCAT(''GaldaNo:{c}:'',Id)))');
 EXEC(N'ALTER TABLE dbo.{c} ALTER COLUMN SyncId uniqueidentifier NOT NULL');
 EXEC(N'ALTER TABLE dbo.{c} ADD CONSTRAINT DF_{c}_SyncId DEFAULT NEWID() FOR SyncId');
 EXEC(N'CREATE UNIQUE INDEX UX_{c}_SyncId ON dbo.{c}(SyncId)');
END;");}
 /// <summary>
 /// Rollback is refused so these identities stay.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>throw new System.NotSupportedException("Stable master identities must be retained.");
}

/*
 * Gives purchase orders a unique SyncId. Existing rows get a value hashed from the prefix, table
 * name and Id, then the column becomes NOT NULL with a NEWID() default for new rows, and a unique
 * index enforces it. The whole block is skipped when SyncId already exists.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;[DbContext(typeof(Data.PosDbContext))][Migration("20260910170000_AddPurchaseOrderSyncIdentity")]
public sealed class AddPurchaseOrderSyncIdentity:Migration{protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.PurchaseOrders','SyncId') IS NULL
BEGIN
 ALTER TABLE dbo.PurchaseOrders ADD SyncId uniqueidentifier NULL;
 EXEC(N'UPDATE dbo.PurchaseOrders SET SyncId=CONVERT(uniqueidentifier,HASHBYTES(''MD5'',CONCAT(''GaldaNo:PurchaseOrders:'',Id)))');
 EXEC(N'ALTER TABLE dbo.PurchaseOrders ALTER COLUMN SyncId uniqueidentifier NOT NULL');
 EXEC(N'ALTER TABLE dbo.PurchaseOrders ADD CONSTRAINT DF_PurchaseOrders_SyncId DEFAULT NEWID() FOR SyncId');
 EXEC(N'CREATE UNIQUE INDEX UX_PurchaseOrders_SyncId ON dbo.PurchaseOrders(SyncId)');
END;");
 /// <summary>
 /// Rollback is refused so purchase order identities stay.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>throw new System.NotSupportedException("Purchase order identities must be retained.");
}

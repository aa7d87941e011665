/*
 * Adds an order source, an external status and accept and reject timestamps to table orders, plus
 * a unique random SyncId. Every step checks first, so rerunning changes nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(Data.PosDbContext))][Migration("20260910120000_AddTableOrderSyncIdentity")]
public sealed class AddTableOrderSyncIdentity : Migration{
 /// <summary>
 /// WITH VALUES fills existing rows from the defaults: source POS, an empty external status, and a
 /// separate NEWID() per row, so the unique index can be built straight after.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.TableOrders','OrderSource') IS NULL
    ALTER TABLE dbo.TableOrders ADD OrderSource nvarchar(20) NOT NULL CONSTRAINT DF_TableOrders_OrderSource DEFAULT N'POS' WITH VALUES;
IF COL_LENGTH('dbo.TableOrders','ExternalOrderStatus') IS NULL
    ALTER TABLE dbo.TableOrders ADD ExternalOrderStatus nvarchar(30) NOT NULL CONSTRAINT DF_TableOrders_ExternalOrderStatus DEFAULT N'' WITH VALUES;
IF COL_LENGTH('dbo.TableOrders','AcceptedAt') IS NULL ALTER TABLE dbo.TableOrders ADD AcceptedAt datetime2 NULL;
IF COL_LENGTH('dbo.TableOrders','RejectedAt') IS NULL ALTER TABLE dbo.TableOrders ADD RejectedAt datetime2 NULL;
IF COL_LENGTH('dbo.TableOrders','SyncId') IS NULL
    ALTER TABLE dbo.TableOrders ADD SyncId uniqueidentifier NOT NULL CONSTRAINT DF_TableOrders_SyncId DEFAULT NEWID() WITH VALUES;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.TableOrders') AND name='IX_TableOrders_SyncId')
    CREATE UNIQUE INDEX IX_TableOrders_SyncId ON dbo.TableOrders(SyncId);");
 /// <summary>
 /// Only SyncId, its default and its index are removed, and the other four columns stay. The index
 /// and constraint go first because the column can't be dropped while they use it.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"
DROP INDEX IF EXISTS IX_TableOrders_SyncId ON dbo.TableOrders;
ALTER TABLE dbo.TableOrders DROP CONSTRAINT DF_TableOrders_SyncId;
ALTER TABLE dbo.TableOrders DROP COLUMN SyncId;");
}

/*
 * Adds a client command id and hash to invoices and payments, so that no two invoices, or two
 * payments, can carry the same command id. Every step checks first, so a rerun does nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(Data.PosDbContext))][Migration("20260910123000_AddClientBillingCommandIdentity")]
public sealed class AddClientBillingCommandIdentity : Migration{
 /// <summary>
 /// Index creation goes through EXEC because the columns may be added earlier in this same batch.
 /// The WHERE filter lets any number of rows keep a NULL id while non-null ids stay unique.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices','ClientCommandId') IS NULL ALTER TABLE dbo.Invoices ADD ClientCommandId uniqueidentifier NULL,ClientCommandHash nvarchar(64) NULL;
IF COL_LENGTH('dbo.Payments','ClientCommandId') IS NULL ALTER TABLE dbo.Payments ADD ClientCommandId uniqueidentifier NULL,ClientCommandHash nvarchar(64) NULL;
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.Invoices') AND name='IX_Invoices_ClientCommandId')
 EXEC(N'CREATE UNIQUE INDEX IX_Invoices_ClientCommandId ON dbo.Invoices(ClientCommandId) WHERE ClientCommandId IS NOT NULL');
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.Payments') AND name='IX_Payments_ClientCommandId')
 EXEC(N'CREATE UNIQUE INDEX IX_Payments_ClientCommandId ON dbo.Payments(ClientCommandId) WHERE ClientCommandId IS NOT NULL');");
 /// <summary>
 /// Indexes are dropped before the columns they cover, since SQL Server won't drop a column an
 /// index still uses.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"
DROP INDEX IF EXISTS IX_Invoices_ClientCommandId ON dbo.Invoices;
DROP INDEX IF EXISTS IX_Payments_ClientCommandId ON dbo.Payments;
ALTER TABLE dbo.Invoices DROP COLUMN ClientCommandId,ClientCommandHash;
ALTER TABLE dbo.Payments DROP COLUMN ClientCommandId,ClientCommandHash;");
}

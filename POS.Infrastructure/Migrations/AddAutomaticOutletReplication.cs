/*
 * Sets up the outlet change-capture store. A State table's CHECK(Id=1) allows only one row, which
 * starts with capture off and acknowledged sequence 0. A Journal holds before and after JSON for
 * table rows, ordered by an identity Sequence and grouped by BatchId and by transaction. A
 * Receipts table, keyed by hub and batch, records the last sequence applied for each tenant and
 * outlet.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(Data.PosDbContext))][Migration("20260910140000_AddAutomaticOutletReplication")]
public sealed class AddAutomaticOutletReplication:Migration{
 /// <summary>
 /// Schemas are created only when absent, and all three tables only when State is absent, so a
 /// rerun skips the whole block.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"
IF SCHEMA_ID('outlet') IS NULL EXEC('CREATE SCHEMA outlet');
IF SCHEMA_ID('outlet_sync') IS NULL EXEC('CREATE SCHEMA outlet_sync');
IF OBJECT_ID('outlet_sync.State') IS NULL
BEGIN
 CREATE TABLE outlet_sync.State(Id int NOT NULL PRIMARY KEY CHECK(Id=1), CaptureEnabled bit NOT NULL, AcknowledgedSequence bigint NOT NULL DEFAULT 0);
 INSERT outlet_sync.State(Id,CaptureEnabled) VALUES(1,0);
 CREATE TABLE outlet_sync.Journal(
  Sequence bigint IDENTITY PRIMARY KEY, BatchId uniqueidentifier NOT NULL,
  TransactionId bigint NOT NULL, ServerStartedAt datetime NOT NULL,
  TableName sysname NOT NULL, SchemaHash varchar(64) NOT NULL,
  BeforeJson nvarchar(max) NOT NULL, AfterJson nvarchar(max) NOT NULL,
  CreatedAtUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
 CREATE INDEX IX_Journal_Batch ON outlet_sync.Journal(BatchId,Sequence);
 CREATE INDEX IX_Journal_Transaction ON outlet_sync.Journal(TransactionId,ServerStartedAt,Sequence) INCLUDE(BatchId);
 CREATE TABLE outlet_sync.Receipts(
  HubId nvarchar(128) NOT NULL, BatchId uniqueidentifier NOT NULL,
  ClientTenantId int NOT NULL, OutletId int NOT NULL, LastSequence bigint NOT NULL,
  ContentHash varchar(64) NOT NULL, AppliedAtUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
  PRIMARY KEY(HubId,BatchId));
 CREATE INDEX IX_Receipts_Checkpoint ON outlet_sync.Receipts(HubId,ClientTenantId,OutletId,LastSequence);
END;");
 /// <summary>
 /// Rollback is refused so journal rows are never dropped.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>throw new System.NotSupportedException("Replication journals must be retained for recovery.");
}

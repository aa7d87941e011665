/*
 * Adds a size bound and a row count to each entry of the outlet sync journal and backfills them
 * for every existing entry. It refuses the upgrade if any unacknowledged batch would break the
 * replication limits. The columns are added first, then the backfill and the limit checks run. The
 * non-negative constraints and the rebuilt batch index are created only after every check has
 * passed. Down always throws.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))][Migration("20261015200000_AddOutletReplicationBounds")]
public sealed class AddOutletReplicationBounds:Migration
{protected override void Up(MigrationBuilder migrationBuilder){
// Each column is added only when missing, as NOT NULL with a default of 0, so existing rows stay
// valid until the backfill writes real values.
migrationBuilder.Sql("IF COL_LENGTH(N'outlet_sync.Journal',N'ContentWireUpperBoundBytes') IS NULL\r\n    ALTER TABLE outlet_sync.Journal ADD ContentWireUpperBoundBytes bigint NOT NULL\r\n        CONSTRAINT DF_OutletSync_Journal_ContentWireUpperBoundBytes DEFAULT 0;\r\nIF COL_LENGTH(N'outlet_sync.Journal',N'AffectedRowCount') IS NULL\r\n    ALTER TABLE outlet_sync.Journal ADD AffectedRowCount bigint NOT NULL\r\n        CONSTRAINT DF_OutletSync_Journal_AffectedRowCount DEFAULT 0;");
// For each image, the bound is its character count plus 5 for each non-alphanumeric character.
// TRANSLATE under a binary collation maps the 62 ASCII letters and digits to '0', and REPLACE then
// deletes them, leaving only the other characters. For {"a":1}, 7 characters with 5 others gives 7
// + 25 = 32, and a null image counts as 0. AffectedRowCount counts the distinct Id values across
// both images. The checks cover only entries past AcknowledgedSequence and throw on any of four
// limits: 10485760 characters per image, 512 entries per batch, 10000 affected rows per batch, or
// 8192 + sum(bound + 4097) above 67108864 bytes. decimal(38,0) keeps these sums from overflowing
// bigint.
migrationBuilder.Sql("UPDATE journal\r\nSET ContentWireUpperBoundBytes=\r\n       (CONVERT(bigint,DATALENGTH(COALESCE(journal.BeforeJson,N'')))/2\r\n        +5*(CONVERT(bigint,DATALENGTH(REPLACE(TRANSLATE(\r\n            COALESCE(journal.BeforeJson,N'') COLLATE Latin1_General_100_BIN2,\r\n            N'0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz',REPLICATE(N'0',62)),N'0',N'')))/2))\r\n      +(CONVERT(bigint,DATALENGTH(COALESCE(journal.AfterJson,N'')))/2\r\n        +5*(CONVERT(bigint,DATALENGTH(REPLACE(TRANSLATE(\r\n            COALESCE(journal.AfterJson,N'') COLLATE Latin1_General_100_BIN2,\r\n            N'0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz',REPLICATE(N'0',62)),N'0',N'')))/2)),\r\n    AffectedRowCount=\r\n       (SELECT COUNT_BIG(*)\r\n        FROM\r\n        (\r\n            SELECT Id FROM OPENJSON(journal.BeforeJson) WITH(Id uniqueidentifier '$.Id')\r\n            UNION\r\n            SELECT Id FROM OPENJSON(journal.AfterJson) WITH(Id uniqueidentifier '$.Id')\r\n        ) affected)\r\nFROM outlet_sync.Journal journal;\r\n\r\nDECLARE @acknowledged bigint=(SELECT AcknowledgedSequence FROM outlet_sync.State WHERE Id=1);\r\n\r\nIF EXISTS\r\n(\r\n    SELECT 1\r\n    FROM outlet_sync.Journal\r\n    WHERE Sequence>@acknowledged\r\n      AND (CONVERT(bigint,DATALENGTH(BeforeJson))/2>10485760\r\n           OR CONVERT(bigint,DATALENGTH(AfterJson))/2>10485760)\r\n)\r\n    THROW 51243,'A retained outlet transaction contains a row image above the 10 MiB JSON character limit. Preserve the journal and contact support before upgrading; the transaction must never be split or deleted.',1;\r\n\r\nIF EXISTS\r\n(\r\n    SELECT BatchId\r\n    FROM outlet_sync.Journal\r\n    WHERE Sequence>@acknowledged\r\n    GROUP BY BatchId\r\n    HAVING COUNT_BIG(*)>512\r\n)\r\n    THROW 51240,'A retained outlet transaction contains more than 512 change envelopes. Preserve the journal and contact support before upgrading; the transaction must never be split.',1;\r\n\r\nIF EXISTS\r\n(\r\n    SELECT BatchId\r\n    FROM outlet_sync.Journal\r\n    WHERE Sequence>@acknowledged\r\n    GROUP BY BatchId\r\n    HAVING SUM(CONVERT(decimal(38,0),AffectedRowCount))>10000\r\n)\r\n    THROW 51241,'A retained outlet transaction contains more than 10,000 affected rows. Preserve the journal and contact support before upgrading; the transaction must never be split.',1;\r\n\r\nIF EXISTS\r\n(\r\n    SELECT BatchId\r\n    FROM outlet_sync.Journal\r\n    WHERE Sequence>@acknowledged\r\n    GROUP BY BatchId\r\n    HAVING CONVERT(decimal(38,0),8192)\r\n         +SUM(CONVERT(decimal(38,0),ContentWireUpperBoundBytes)+CONVERT(decimal(38,0),4097))\r\n         >67108864\r\n)\r\n    THROW 51242,'A retained outlet transaction can exceed the 64 MiB replication envelope. Preserve the journal and contact support before upgrading; the transaction must never be split or deleted.',1;\r\n\r\nIF NOT EXISTS\r\n(\r\n    SELECT 1 FROM sys.check_constraints\r\n    WHERE parent_object_id=OBJECT_ID(N'outlet_sync.Journal')\r\n      AND name=N'CK_OutletSync_Journal_ContentWireUpperBoundBytes'\r\n)\r\n    ALTER TABLE outlet_sync.Journal WITH CHECK ADD\r\n        CONSTRAINT CK_OutletSync_Journal_ContentWireUpperBoundBytes\r\n        CHECK(ContentWireUpperBoundBytes>=0);\r\n\r\nIF NOT EXISTS\r\n(\r\n    SELECT 1 FROM sys.check_constraints\r\n    WHERE parent_object_id=OBJECT_ID(N'outlet_sync.Journal')\r\n      AND name=N'CK_OutletSync_Journal_AffectedRowCount'\r\n)\r\n    ALTER TABLE outlet_sync.Journal WITH CHECK ADD\r\n        CONSTRAINT CK_OutletSync_Journal_AffectedRowCount\r\n        CHECK(AffectedRowCount>=0);\r\n\r\nIF EXISTS\r\n(\r\n    SELECT 1 FROM sys.indexes\r\n    WHERE object_id=OBJECT_ID(N'outlet_sync.Journal') AND name=N'IX_Journal_Batch'\r\n)\r\n    DROP INDEX IX_Journal_Batch ON outlet_sync.Journal;\r\nCREATE INDEX IX_Journal_Batch ON outlet_sync.Journal(BatchId,Sequence)\r\n    INCLUDE(ContentWireUpperBoundBytes,AffectedRowCount);");
}
/// <summary>
/// Always throws, so a downgrade cannot remove the bound columns, their constraints or the index.
/// </summary>
protected override void Down(MigrationBuilder migrationBuilder)=>throw new NotSupportedException("Outlet replication bounds protect retained transaction identity and cannot be removed safely.");
}

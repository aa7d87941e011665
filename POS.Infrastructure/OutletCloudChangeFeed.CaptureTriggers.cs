/*
 * Builds the SQL Server triggers that turn each insert, update and delete on a feed table into
 * cloud_sync.Journal rows with delivery targets. It also keeps cloud_sync.ParentScopeCurrent, a
 * cache that routes child tables whose tenant comes from a parent row. BuildCaptureTrigger
 * assembles one trigger from helper fragments: route projections and parent joins fill the change
 * table, target inserts address each journal row, cache maintenance records the scope, and
 * dependent-scope fan-out re-touches child rows when a parent moves. IsParentScopeCacheValidAsync
 * checks that cache against live data and BootstrapParentScopeCacheAsync rebuilds it, both on the
 * caller's connection and transaction.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace POS.Infrastructure;

/// <summary>
/// Coordinates the outlet server's immutable business-operation feed.
/// </summary>
public sealed partial class OutletCloudChangeFeed
{
    /// <summary>
    /// Returns true only when, for every parent-scoped contract, each child row has a parent with a
    /// positive tenant (and a positive outlet where one is required), a cache row with
    /// byte-identical key JSON, and cached tenant and outlet equal to the live values, and the
    /// cache holds as many rows for the table as the table itself. It stops at the first failing
    /// table; with no parent-scoped contracts it returns true.
    /// </summary>
    private static async Task<bool> IsParentScopeCacheValidAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var contract in OutletCloudChangeCatalog.Contracts
            .Where(x => x.ParentScope is not null))
        {
            var parent = contract.ParentScope!;
            // The same key JSON expression the capture trigger builds from the stable key columns,
            // so hashes and byte comparisons here line up with the rows the trigger writes.
            var childKey = JsonKeyObject("child", contract.StableKeyColumns);
            var parentTenant = "TRY_CONVERT(int,parent." +
                Q(parent.ParentTenantColumn) + ")";
            // The outlet comes from the child's own column, else the parent's outlet column, else
            // a typed NULL so the comparisons below still compile. TRY_CONVERT turns a non-numeric
            // value into NULL, which the WHERE clause treats as invalid.
            var childOutlet = contract.OutletColumn is not null
                ? "TRY_CONVERT(int,child." + Q(contract.OutletColumn) + ")"
                : parent.ParentOutletColumn is not null
                    ? "TRY_CONVERT(int,parent." +
                        Q(parent.ParentOutletColumn) + ")"
                    : "CONVERT(int,NULL)";
            // Only when some outlet source exists is a NULL or non-positive outlet a failure;
            // tenant-only scopes legitimately cache a NULL outlet.
            var outletValueRequired = contract.OutletColumn is not null ||
                parent.ParentOutletColumn is not null;
            // NOT EXISTS finds children missing or stale in the cache; the COUNT_BIG equality
            // catches the reverse, cache rows left over for children that no longer exist. Mapping
            // NULL to int.MinValue lets NULL equal NULL: a cached NULL outlet against a live NULL
            // passes, NULL against 7 fails.
            var sql = $@"SELECT CASE WHEN
    NOT EXISTS
    (
        SELECT 1
        FROM [dbo].{Q(contract.TableName)} child
        LEFT JOIN [dbo].{Q(parent.ParentTable)} parent
          ON parent.{Q(parent.ParentKeyColumn)}=child.{Q(parent.ChildForeignKeyColumn)}
        LEFT JOIN cloud_sync.ParentScopeCurrent cached
          ON cached.TableName=N'{SqlLiteral(contract.TableName)}'
         AND cached.RecordKeyHash=HASHBYTES('SHA2_256',CONVERT(varbinary(max),{childKey}))
         AND CONVERT(varbinary(max),cached.RecordKeyJson)=CONVERT(varbinary(max),{childKey})
        WHERE parent.{Q(parent.ParentKeyColumn)} IS NULL
           OR {parentTenant} IS NULL OR {parentTenant}<=0
           OR {(outletValueRequired ? childOutlet + " IS NULL OR " + childOutlet + "<=0 OR" : string.Empty)}
              cached.RecordKeyHash IS NULL
           OR cached.ClientTenantId<>{parentTenant}
           OR ISNULL(cached.OutletId,-2147483648)<>ISNULL({childOutlet},-2147483648)
    )
    AND (SELECT COUNT_BIG(*) FROM cloud_sync.ParentScopeCurrent WHERE TableName=N'{SqlLiteral(contract.TableName)}')
        =(SELECT COUNT_BIG(*) FROM [dbo].{Q(contract.TableName)})
THEN 1 ELSE 0 END;";
            // The scalar is 1 only when both conditions hold; anything else marks the cache
            // invalid.
            if (await ExecuteScalarIntAsync(
                connection,
                transaction,
                sql,
                cancellationToken) != 1)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the cache table by table inside the caller's transaction: reject orphaned or
    /// out-of-range children (51848), collect hash, key JSON, tenant and outlet for every child,
    /// reject repeated hashes (51847), then merge so existing rows are updated, new ones inserted,
    /// and this table's rows with no live child deleted. The delete branch is limited by TableName,
    /// so other tables' cache rows are untouched.
    /// </summary>
    private static async Task BootstrapParentScopeCacheAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var contract in OutletCloudChangeCatalog.Contracts
            .Where(x => x.ParentScope is not null))
        {
            var parent = contract.ParentScope!;
            var childKey = JsonKeyObject("child", contract.StableKeyColumns);
            var parentTenant = "TRY_CONVERT(int,parent." +
                Q(parent.ParentTenantColumn) + ")";
            var childOutlet = contract.OutletColumn is not null
                ? "TRY_CONVERT(int,child." + Q(contract.OutletColumn) + ")"
                : parent.ParentOutletColumn is not null
                    ? "TRY_CONVERT(int,parent." +
                        Q(parent.ParentOutletColumn) + ")"
                    : "CONVERT(int,NULL)";
            var outletValueRequired = contract.OutletColumn is not null ||
                parent.ParentOutletColumn is not null;
            // "1=0" keeps the OR clause valid when no outlet is required. The inner JOIN below
            // drops no child only because this check has already thrown for any child without a
            // parent. A repeated hash means identical key JSON or a SHA-256 collision; rejecting
            // it before the MERGE keeps each cache row tied to exactly one child.
            var sql = $@"IF EXISTS
(
    SELECT 1
    FROM [dbo].{Q(contract.TableName)} child
    LEFT JOIN [dbo].{Q(parent.ParentTable)} parent
      ON parent.{Q(parent.ParentKeyColumn)}=child.{Q(parent.ChildForeignKeyColumn)}
    WHERE parent.{Q(parent.ParentKeyColumn)} IS NULL
       OR {parentTenant} IS NULL OR {parentTenant}<=0
       OR {(outletValueRequired ? childOutlet + " IS NULL OR " + childOutlet + "<=0" : "1=0")}
)
    THROW 51848,N'Cloud parent scope bootstrap found an orphaned or invalid dbo.{SqlLiteral(contract.TableName)} row. Correct its parent tenant/outlet relationship and retry refresh.',1;

DECLARE @ParentScopeRows TABLE
(
    RecordKeyHash binary(32) NOT NULL,
    RecordKeyJson nvarchar(2000) NOT NULL,
    ClientTenantId int NOT NULL,
    OutletId int NULL
);
INSERT @ParentScopeRows(RecordKeyHash,RecordKeyJson,ClientTenantId,OutletId)
SELECT HASHBYTES('SHA2_256',CONVERT(varbinary(max),{childKey})),
       CONVERT(nvarchar(2000),{childKey}),
       {parentTenant},{childOutlet}
FROM [dbo].{Q(contract.TableName)} child
JOIN [dbo].{Q(parent.ParentTable)} parent
  ON parent.{Q(parent.ParentKeyColumn)}=child.{Q(parent.ChildForeignKeyColumn)};

IF EXISTS
(
    SELECT RecordKeyHash
    FROM @ParentScopeRows
    GROUP BY RecordKeyHash
    HAVING COUNT_BIG(*)>1
)
    THROW 51847,N'Cloud parent scope bootstrap found duplicate or colliding stable keys in dbo.{SqlLiteral(contract.TableName)}. Preserve the rows and contact support.',1;

MERGE cloud_sync.ParentScopeCurrent WITH(HOLDLOCK) AS target
USING
(
    SELECT N'{SqlLiteral(contract.TableName)}' TableName,
           RecordKeyHash,RecordKeyJson,ClientTenantId,OutletId
    FROM @ParentScopeRows
) AS source
ON target.TableName=source.TableName AND target.RecordKeyHash=source.RecordKeyHash
WHEN MATCHED THEN UPDATE SET
    RecordKeyJson=source.RecordKeyJson,
    ClientTenantId=source.ClientTenantId,
    OutletId=source.OutletId,
    UpdatedAtUtc=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
    (TableName,RecordKeyHash,RecordKeyJson,ClientTenantId,OutletId,UpdatedAtUtc)
    VALUES(source.TableName,source.RecordKeyHash,source.RecordKeyJson,
           source.ClientTenantId,source.OutletId,SYSUTCDATETIME())
WHEN NOT MATCHED BY SOURCE AND target.TableName=N'{SqlLiteral(contract.TableName)}' THEN DELETE;";
            // Uses the longer metadata timeout because each statement scans the whole child and
            // parent tables.
            await ExecuteAsync(
                connection,
                transaction,
                sql,
                cancellationToken,
                CaptureMetadataCommandTimeoutSeconds);
        }
    }

    /// <summary>
    /// Generates the CREATE OR ALTER TRIGGER text for one table. The trigger exits on the
    /// suppression or replay session flags and fails the write when capture state is missing, in
    /// maintenance or lacks a boot id. When capture is disabled it skips the write. Otherwise it
    /// opens or continues a per-transaction batch, journals each changed row, requires at least one
    /// target per journal row, and updates the parent-scope cache. It then re-touches dependent
    /// children and rejects batches over 10,000 changes or an estimated 64 MiB.
    /// </summary>
    private static string BuildCaptureTrigger(
        OutletCloudChangeContract contract,
        TableMetadata table,
        int dependencyRank)
    {
        var triggerName = CaptureTriggerName(contract.TableName);
        // Only the first key column is tested for NULL to tell which side of the FULL OUTER JOIN
        // is present; a stored primary key column is never NULL, so NULL there means that side is
        // absent. Because the join uses every key column, an update that changes the key yields a
        // delete plus an insert, not one update.
        var firstKey = Q(table.PrimaryKey[0]);
        var pairs = string.Join(" AND ",
            table.PrimaryKey.Select(key => "i." + Q(key) + "=d." + Q(key)));
        // The trigger's ContentHash hashes operation, keys, images and the schema hash joined by
        // '|', with NULLs as empty strings, and stores it via style 2 as 64 hex characters without
        // a 0x prefix.
        var beforeJson = JsonObject("d", table.Columns, contract, false);
        var afterJson = JsonObject("i", table.Columns, contract, true);
        // RecordKeyJson takes the after key except for deletes, which have only the before key.
        var beforeKey = JsonKeyObject("d", contract.StableKeyColumns);
        var afterKey = JsonKeyObject("i", contract.StableKeyColumns);
        var route = BuildRouteProjection(contract);
        var parentJoins = BuildParentJoins(contract, beforeKey);
        // Origin operation and hub come from session context only for contracts with
        // originating-hub echo suppression; otherwise typed NULLs are written. NULLIF turns an
        // empty hub id into NULL.
        var originOperationSource = contract.EchoSuppression?.Kind ==
                OutletCloudChangeEchoSuppressionKind.OriginatingHubOperationReceipt
            ? "TRY_CONVERT(uniqueidentifier,SESSION_CONTEXT(N'OutletCloudOriginOperationId'))"
            : "CONVERT(uniqueidentifier,NULL)";
        var originHubSource = contract.EchoSuppression?.Kind ==
                OutletCloudChangeEchoSuppressionKind.OriginatingHubOperationReceipt
            ? "NULLIF(CONVERT(nvarchar(120),SESSION_CONTEXT(N'OutletCloudOriginHubId')),N'')"
            : "CONVERT(nvarchar(120),NULL)";
        var targetInsert = BuildTargetInsert(contract);
        var parentScopeCacheMaintenance = BuildParentScopeCacheMaintenance(contract);
        // Empty unless other contracts name this table as their parent.
        var dependentScopeMoveFanout = BuildDependentScopeMoveFanout(contract);
        // Adds the worst-case wire size of the five JSON fields of each change row, giving the
        // value stored in ContentWireUpperBoundBytes.
        var contentWireUpperBound = string.Join("+",
            new[] { "c.RecordKeyJson", "c.BeforeKeyJson",
                "c.AfterKeyJson", "c.BeforeJson", "c.AfterJson" }
                .Select(JsonStringWireUpperBoundSql));
        // The first firing in a transaction finds no matching transaction id, so it creates a
        // batch id and start time and stores them in session context; later statements in that
        // transaction read them back and share the batch. If the batch's MAX(ChangeOrdinal) is 4,
        // the base is 5 and three new rows get 5, 6 and 7 in EventId order, which is random since
        // EventIds come from NEWID(). The size check sums every journal row of the batch,
        // including earlier statements and other tables.
        return $@"CREATE OR ALTER TRIGGER [dbo].{Q(triggerName)}
ON [dbo].{Q(contract.TableName)}
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    -- GaldaNo Cloud feed contract revision: {CaptureContractRevision}
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    IF TRY_CONVERT(bit,SESSION_CONTEXT(N'{CaptureSuppressionKey}'))=1
       OR TRY_CONVERT(bit,SESSION_CONTEXT(N'{CaptureReplayKey}'))=1
        RETURN;

    DECLARE @maintenance bit,@captureEnabled bit;
    DECLARE @serverBoot uniqueidentifier;
    SELECT @maintenance=MaintenanceMode,@captureEnabled=CaptureEnabled,@serverBoot=CurrentServerBootId
    FROM cloud_sync.State
    WHERE Id=1;
    IF @maintenance IS NULL
        THROW 51839,N'Cloud change capture state is missing. The business write was rolled back; apply the operation-feed migration and retry.',1;
    IF @maintenance=1
        THROW 51840,N'Cloud change capture is being refreshed. The business write was rolled back safely; retry after Cloud startup completes.',1;
    IF @captureEnabled=0 RETURN;
    IF @serverBoot IS NULL
        THROW 51839,N'Cloud change capture boot identity is missing. The business write was rolled back; repair cloud_sync.State and retry.',1;

    DECLARE @transactionId bigint=CURRENT_TRANSACTION_ID();
    DECLARE @batchId uniqueidentifier=TRY_CONVERT(uniqueidentifier,SESSION_CONTEXT(N'{BatchContextKey}'));
    DECLARE @contextTransactionId bigint=TRY_CONVERT(bigint,SESSION_CONTEXT(N'{TransactionContextKey}'));
    DECLARE @startedAt datetime2(7)=TRY_CONVERT(datetime2(7),CONVERT(nvarchar(50),SESSION_CONTEXT(N'{StartedContextKey}')),126);
    IF @batchId IS NULL OR @contextTransactionId IS NULL OR @contextTransactionId<>@transactionId OR @startedAt IS NULL
    BEGIN
        SET @batchId=NEWID();
        SET @startedAt=SYSUTCDATETIME();
        EXEC sys.sp_set_session_context @key=N'{TransactionContextKey}',@value=@transactionId;
        EXEC sys.sp_set_session_context @key=N'{BatchContextKey}',@value=@batchId;
        DECLARE @startedText nvarchar(50)=CONVERT(nvarchar(50),@startedAt,126);
        EXEC sys.sp_set_session_context @key=N'{StartedContextKey}',@value=@startedText;
    END;

    DECLARE @CloudFeedChanges TABLE
    (
        EventId uniqueidentifier NOT NULL PRIMARY KEY,
        Operation char(1) NOT NULL,
        RecordKeyJson nvarchar(2000) NOT NULL,
        BeforeKeyJson nvarchar(2000) NULL,
        AfterKeyJson nvarchar(2000) NULL,
        BeforeJson nvarchar(max) NULL,
        AfterJson nvarchar(max) NULL,
        BeforeTenantId int NULL,
        BeforeOutletId int NULL,
        BeforeSecondaryOutletId int NULL,
        AfterTenantId int NULL,
        AfterOutletId int NULL,
        AfterSecondaryOutletId int NULL,
        HasBefore bit NOT NULL,
        HasAfter bit NOT NULL,
        OriginOperationId uniqueidentifier NULL
    );

    INSERT @CloudFeedChanges
    (
        EventId,Operation,RecordKeyJson,BeforeKeyJson,AfterKeyJson,BeforeJson,AfterJson,
        BeforeTenantId,BeforeOutletId,BeforeSecondaryOutletId,
        AfterTenantId,AfterOutletId,AfterSecondaryOutletId,HasBefore,HasAfter,OriginOperationId
    )
    SELECT NEWID(),
           CASE WHEN d.{firstKey} IS NULL THEN 'I' WHEN i.{firstKey} IS NULL THEN 'D' ELSE 'U' END,
           CASE WHEN i.{firstKey} IS NULL THEN {beforeKey} ELSE {afterKey} END,
           CASE WHEN d.{firstKey} IS NULL THEN NULL ELSE {beforeKey} END,
           CASE WHEN i.{firstKey} IS NULL THEN NULL ELSE {afterKey} END,
           CASE WHEN d.{firstKey} IS NULL THEN NULL ELSE {beforeJson} END,
           CASE WHEN i.{firstKey} IS NULL THEN NULL ELSE {afterJson} END,
           {route.BeforeTenant},{route.BeforeOutlet},{route.BeforeSecondaryOutlet},
           {route.AfterTenant},{route.AfterOutlet},{route.AfterSecondaryOutlet},
           CASE WHEN d.{firstKey} IS NULL THEN CONVERT(bit,0) ELSE CONVERT(bit,1) END,
           CASE WHEN i.{firstKey} IS NULL THEN CONVERT(bit,0) ELSE CONVERT(bit,1) END,
           {originOperationSource}
    FROM inserted i
    FULL OUTER JOIN deleted d ON {pairs}
    {parentJoins};

    IF NOT EXISTS(SELECT 1 FROM @CloudFeedChanges) RETURN;

    -- BatchId is transaction-local. Force the BatchId index so concurrent source
    -- transactions never scan one another's uncommitted clustered Journal rows while
    -- calculating an ordinal; that scan forms an avoidable S/X deadlock cycle.
    DECLARE @baseOrdinal int=ISNULL((SELECT MAX(ChangeOrdinal)+1
        FROM cloud_sync.Journal WITH(INDEX(UX_CloudSync_Journal_Batch_Ordinal),FORCESEEK)
        WHERE BatchId=@batchId),0);
    DECLARE @capturedAt datetime2(7)=SYSUTCDATETIME();
    DECLARE @originHub nvarchar(120)={originHubSource};
    DECLARE @CloudFeedJournalMap TABLE(EventId uniqueidentifier NOT NULL PRIMARY KEY,JournalSequence bigint NOT NULL UNIQUE);

    INSERT cloud_sync.Journal
    (
        EventId,BatchId,TransactionId,ServerBootId,ChangeOrdinal,DependencyRank,
        SchemaName,TableName,Operation,RecordKeyJson,BeforeKeyJson,AfterKeyJson,BeforeJson,AfterJson,
        SchemaHash,ContentHash,ContentType,ContentEncoding,ContentLengthBytes,ContentWireUpperBoundBytes,
        OriginHubId,OriginOperationId,TransactionStartedAtUtc,CommittedAtUtc,CapturedAtUtc
    )
    OUTPUT inserted.EventId,inserted.JournalSequence INTO @CloudFeedJournalMap(EventId,JournalSequence)
    SELECT c.EventId,@batchId,@transactionId,@serverBoot,
           @baseOrdinal+CONVERT(int,ROW_NUMBER() OVER(ORDER BY c.EventId))-1,{dependencyRank},
           N'dbo',N'{SqlLiteral(contract.TableName)}',c.Operation,c.RecordKeyJson,c.BeforeKeyJson,c.AfterKeyJson,c.BeforeJson,c.AfterJson,
           '{table.SchemaHash}',
           CONVERT(varchar(64),HASHBYTES('SHA2_256',CONCAT(c.Operation,N'|',c.RecordKeyJson,N'|',COALESCE(c.BeforeKeyJson,N''),N'|',COALESCE(c.AfterKeyJson,N''),N'|',COALESCE(c.BeforeJson,N''),N'|',COALESCE(c.AfterJson,N''),N'|','{table.SchemaHash}')),2),
           N'application/json',N'utf-8',
           CONVERT(bigint,DATALENGTH(c.RecordKeyJson))
             +CONVERT(bigint,DATALENGTH(COALESCE(c.BeforeKeyJson,N'')))
             +CONVERT(bigint,DATALENGTH(COALESCE(c.AfterKeyJson,N'')))
             +CONVERT(bigint,DATALENGTH(COALESCE(c.BeforeJson,N'')))
             +CONVERT(bigint,DATALENGTH(COALESCE(c.AfterJson,N''))),
           {contentWireUpperBound},
           @originHub,c.OriginOperationId,@startedAt,@capturedAt,@capturedAt
    FROM @CloudFeedChanges c;

    {targetInsert}

    IF EXISTS
    (
        SELECT 1
        FROM @CloudFeedJournalMap m
        WHERE NOT EXISTS(SELECT 1 FROM cloud_sync.JournalTargets t WHERE t.JournalSequence=m.JournalSequence)
    )
        THROW 51841,N'Cloud change capture could not resolve a valid tenant/outlet target. Refresh the operation-feed parent scope cache and retry; the business transaction was rolled back to prevent an undeliverable change.',1;

    {parentScopeCacheMaintenance}

    {dependentScopeMoveFanout}

    -- ContentWireUpperBoundBytes is computed once, while each immutable journal row is written.
    -- Every UTF-16 code unit is charged the constant-time six-byte System.Text.Json worst case.
    -- This deliberately trades a tighter payload ceiling for predictable source-commit latency:
    -- capture never scans a multi-megabyte evidence string again merely to classify its characters.
    -- Fixed row/batch/delivery bounds come from the real serializer with maximally escaped metadata.
    -- The check is inside the source transaction, so an undeliverable poison batch cannot commit.
    DECLARE @estimatedBatchWireBytes decimal(38,0),@batchChangeCount bigint;
    SELECT @estimatedBatchWireBytes=
        CONVERT(decimal(38,0),{MaximumDeliveryEnvelopeFixedWireBytes + MaximumBatchEnvelopeFixedWireBytes + AdmissionSafetyMarginBytes})
        +COALESCE(SUM(
            CONVERT(decimal(38,0),ContentWireUpperBoundBytes)
            +CONVERT(decimal(38,0),{MaximumRowEnvelopeFixedWireBytes + 1L})
        ),0),
        @batchChangeCount=COUNT_BIG(*)
    FROM cloud_sync.Journal WITH(INDEX(UX_CloudSync_Journal_Batch_Ordinal),FORCESEEK)
    WHERE BatchId=@batchId;
    IF @batchChangeCount>{10_000.ToString(CultureInfo.InvariantCulture)}
        THROW 51850,N'This transaction creates more than 10,000 Cloud synchronization changes. The business write was rolled back safely; save fewer rows in one transaction and retry.',1;
    IF @estimatedBatchWireBytes>{(64 * 1024 * 1024).ToString(CultureInfo.InvariantCulture)}
        THROW 51849,N'This transaction can exceed the Cloud synchronization protocol 64 MiB maximum after JSON escaping. The business write was rolled back safely; save fewer attachments, text characters, or rows in each transaction and retry.',1;
END;";
    }

    /// <summary>
    /// The parentheses keep each term intact when the fragments are joined with '+', and a NULL
    /// field counts as zero. Example: a 10-character value has DATALENGTH 20 and is charged 60
    /// bytes.
    /// </summary>
    private static string JsonStringWireUpperBoundSql(string expression) =>
        "(" +
        // DATALENGTH counts two bytes per UTF-16 code unit, so tripling it
        // charges six bytes for each code unit without scanning the evidence
        // a second time.
        $"3*CONVERT(bigint,DATALENGTH(COALESCE({expression},N'')))" +
        ")";

    /// <summary>
    /// For parent-scoped contracts the before tenant comes from the cache row for the before key
    /// (alias psb) and the after tenant from the current parent row (alias pi). After a parent move
    /// the parent row already shows the new scope, so only the cache still holds the old one. The
    /// outlet uses the child's own column when present, otherwise the cached or parent value, and
    /// secondary outlets are NULL. Other contracts read all three route values straight from
    /// deleted and inserted.
    /// </summary>
    private static RouteProjection BuildRouteProjection(OutletCloudChangeContract contract)
    {
        if (contract.ParentScope is not null)
        {
            var outletBefore = contract.OutletColumn is not null
                ? ProjectionFor("d", contract.OutletColumn)
                : ProjectionFor("psb", "OutletId");
            var outletAfter = contract.OutletColumn is not null
                ? ProjectionFor("i", contract.OutletColumn)
                : ProjectionFor("pi", contract.ParentScope.ParentOutletColumn);
            return new RouteProjection(
                ProjectionFor("psb", "ClientTenantId"),
                outletBefore,
                "CONVERT(int,NULL)",
                ProjectionFor("pi", contract.ParentScope.ParentTenantColumn),
                outletAfter,
                "CONVERT(int,NULL)");
        }

        return new RouteProjection(
            ProjectionFor("d", contract.TenantColumn),
            ProjectionFor("d", contract.OutletColumn),
            ProjectionFor("d", contract.SecondaryOutletColumn),
            ProjectionFor("i", contract.TenantColumn),
            ProjectionFor("i", contract.OutletColumn),
            ProjectionFor("i", contract.SecondaryOutletColumn));
    }

    /// <summary>
    /// Both joins are LEFT so no change row is lost; for an insert the before key JSON is NULL, its
    /// hash is NULL, and psb matches nothing. The exact JSON comparison next to the hash keeps a
    /// hash collision from joining the wrong cache row. Contracts without a parent scope get no
    /// joins.
    /// </summary>
    private static string BuildParentJoins(
        OutletCloudChangeContract contract,
        string beforeKeyJson)
    {
        if (contract.ParentScope is null) return string.Empty;
        var parent = contract.ParentScope;
        return $@"LEFT JOIN cloud_sync.ParentScopeCurrent psb
       ON psb.TableName=N'{SqlLiteral(contract.TableName)}'
      AND psb.RecordKeyHash=HASHBYTES('SHA2_256',CONVERT(varbinary(max),{beforeKeyJson}))
      AND CONVERT(varbinary(max),psb.RecordKeyJson)=CONVERT(varbinary(max),{beforeKeyJson})
LEFT JOIN [dbo].{Q(parent.ParentTable)} pi ON pi.{Q(parent.ParentKeyColumn)}=i.{Q(parent.ChildForeignKeyColumn)}";
    }

    /// <summary>
    /// First throws 51847 when an after key's hash already belongs to a cache row with different
    /// key JSON, holding update locks on the rows it reads. It then deletes cache rows for deleted
    /// rows and for rows whose key changed, and upserts each after key with its after tenant and
    /// outlet. The MERGE matches on hash alone, which the collision check makes equal to matching
    /// the key. Example: a key change from A to B removes A's row and inserts B's.
    /// </summary>
    private static string BuildParentScopeCacheMaintenance(
        OutletCloudChangeContract contract)
    {
        if (contract.ParentScope is null) return string.Empty;
        return $@"IF EXISTS
(
    SELECT 1
    FROM @CloudFeedChanges c
    JOIN cloud_sync.ParentScopeCurrent p WITH(UPDLOCK,HOLDLOCK)
      ON p.TableName=N'{SqlLiteral(contract.TableName)}'
     AND p.RecordKeyHash=HASHBYTES('SHA2_256',CONVERT(varbinary(max),c.AfterKeyJson))
    WHERE c.HasAfter=1
      AND CONVERT(varbinary(max),p.RecordKeyJson)<>CONVERT(varbinary(max),c.AfterKeyJson)
)
    THROW 51847,N'Cloud parent scope cache detected a stable-key hash collision. The business transaction was rolled back; preserve the rows and contact support.',1;

DELETE p
FROM cloud_sync.ParentScopeCurrent p
JOIN @CloudFeedChanges c
  ON p.TableName=N'{SqlLiteral(contract.TableName)}'
 AND p.RecordKeyHash=HASHBYTES('SHA2_256',CONVERT(varbinary(max),c.BeforeKeyJson))
 AND CONVERT(varbinary(max),p.RecordKeyJson)=CONVERT(varbinary(max),c.BeforeKeyJson)
WHERE c.HasBefore=1
  AND (c.HasAfter=0 OR CONVERT(varbinary(max),c.BeforeKeyJson)<>CONVERT(varbinary(max),c.AfterKeyJson));

MERGE cloud_sync.ParentScopeCurrent WITH(HOLDLOCK) AS target
USING
(
    SELECT c.AfterKeyJson RecordKeyJson,
           HASHBYTES('SHA2_256',CONVERT(varbinary(max),c.AfterKeyJson)) RecordKeyHash,
           c.AfterTenantId ClientTenantId,c.AfterOutletId OutletId
    FROM @CloudFeedChanges c
    WHERE c.HasAfter=1
) AS source
ON target.TableName=N'{SqlLiteral(contract.TableName)}'
AND target.RecordKeyHash=source.RecordKeyHash
WHEN MATCHED THEN UPDATE SET
    RecordKeyJson=source.RecordKeyJson,
    ClientTenantId=source.ClientTenantId,
    OutletId=source.OutletId,
    UpdatedAtUtc=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
    (TableName,RecordKeyHash,RecordKeyJson,ClientTenantId,OutletId,UpdatedAtUtc)
    VALUES(N'{SqlLiteral(contract.TableName)}',source.RecordKeyHash,source.RecordKeyJson,
           source.ClientTenantId,source.OutletId,SYSUTCDATETIME());";
    }

    /// <summary>
    /// Runs in the parent table's trigger. For each contract naming this table as its parent
    /// (ignoring case), it emits an UPDATE that sets the child foreign key to its own value. The
    /// UPDATE targets children whose parent's tenant changed, or whose parent outlet changed when
    /// the child takes its outlet from the parent. Nothing changes, but the child's capture trigger
    /// fires in the same transaction and batch. It journals the move, taking the old scope from the
    /// cache and the new one from the parent, and refreshes the cache.
    /// </summary>
    private static string BuildDependentScopeMoveFanout(OutletCloudChangeContract parentContract)
    {
        var children = OutletCloudChangeCatalog.Contracts
            .Where(candidate => string.Equals(
                candidate.ParentScope?.ParentTable,
                parentContract.TableName,
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (children is [])
        {
            return string.Empty;
        }

        var boundaryChanges = children.Select(child =>
        {
            var parent = child.ParentScope!;
            // NULL maps to int.MinValue so NULL to 5 or 5 to NULL counts as a change while NULL to
            // NULL does not.
            var predicate = $"ISNULL(TRY_CONVERT(int,pold.{Q(parent.ParentTenantColumn)}),-2147483648)" +
                $"<>ISNULL(TRY_CONVERT(int,pnew.{Q(parent.ParentTenantColumn)}),-2147483648)";
            // A child with its own outlet column keeps its outlet when the parent's outlet
            // changes, so only a tenant change re-touches it.
            if (parent.ParentOutletColumn is not null &&
                child.OutletColumn is null)
            {
                predicate += $" OR ISNULL(TRY_CONVERT(int,pold.{Q(parent.ParentOutletColumn)}),-2147483648)" +
                    $"<>ISNULL(TRY_CONVERT(int,pnew.{Q(parent.ParentOutletColumn)}),-2147483648)";
            }

            return $@"UPDATE child
SET {Q(parent.ChildForeignKeyColumn)}=child.{Q(parent.ChildForeignKeyColumn)}
FROM [dbo].{Q(child.TableName)} child
JOIN inserted pnew ON pnew.{Q(parent.ParentKeyColumn)}=child.{Q(parent.ChildForeignKeyColumn)}
JOIN deleted pold ON pold.{Q(parent.ParentKeyColumn)}=pnew.{Q(parent.ParentKeyColumn)}
WHERE {predicate};";
        });
        // One UPDATE per child contract, separated by newlines.
        return string.Join(Environment.NewLine, boundaryChanges);
    }

    /// <summary>
    /// Chooses target rows by scope kind. Global emits one row per change with image mask 2 for
    /// inserts, 1 for deletes and 3 for updates, matching HasAfter as 2 and HasBefore as 1. The
    /// other kinds pass the same FROM clause to TenantTargets or OutletTargets. ParentDerived uses
    /// tenant targets only when neither the child nor the parent supplies an outlet column, the
    /// same condition under which the cache checks treat the outlet as optional. An unknown kind
    /// throws during generation, so no trigger is built.
    /// </summary>
    private static string BuildTargetInsert(OutletCloudChangeContract contract)
    {
        return contract.ScopeKind switch
        {
            OutletCloudChangeScopeKind.Global => @"INSERT cloud_sync.JournalTargets(JournalSequence,AudienceType,ClientTenantId,OutletId,ImageMask)
SELECT m.JournalSequence,N'Global',NULL,NULL,
       CONVERT(tinyint,CASE c.Operation WHEN 'I' THEN 2 WHEN 'D' THEN 1 ELSE 3 END)
FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId;",
            OutletCloudChangeScopeKind.Tenant => TenantTargets(
                "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId", false),
            OutletCloudChangeScopeKind.GlobalOrTenant => TenantTargets(
                "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId", true),
            OutletCloudChangeScopeKind.Outlet => OutletTargets(
                "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId",
                false, false, null),
            OutletCloudChangeScopeKind.OptionalOutlet => OutletTargets(
                "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId",
                true, false, null),
            OutletCloudChangeScopeKind.DualOutlet => OutletTargets(
                "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId",
                false, true, null),
            OutletCloudChangeScopeKind.TenantDefaultOutlet => OutletTargets(
                "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId",
                true, false, contract.DefaultOutletId),
            OutletCloudChangeScopeKind.ParentDerived =>
                contract.OutletColumn is null &&
                contract.ParentScope?.ParentOutletColumn is null
                    ? TenantTargets(
                        "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId", false)
                    : OutletTargets(
                        "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId",
                        false, false, null),
            OutletCloudChangeScopeKind.StaffUserOutlet => OutletTargets(
                "FROM @CloudFeedChanges c JOIN @CloudFeedJournalMap m ON m.EventId=c.EventId",
                false, false, null),
            _ => throw new InvalidOperationException($"Unsupported Cloud feed scope {contract.ScopeKind} for dbo.{contract.TableName}.")
        };
    }
}

/*
 * Checks and prepares a cloud outlet snapshot against the local SQL Server database, with every
 * query run on the caller's connection and transaction so that it sees, and locks, the same
 * uncommitted state. Foreign-key closure is checked by reading constraint metadata from the system
 * catalog, matching child keys against parent rows in the payload, and asking the database only
 * for keys the payload lacks. Row scope, operational readiness and pending-upload checks each
 * throw InvalidOperationException, or SQL error 51440, to stop the apply. Helpers convert JSON
 * values to CLR or parameter values, list writable columns, toggle table constraints, and rewrite
 * cloud catalog ids to local ids matched by SyncId.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    private static async Task ValidateForeignKeyClosureAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        IReadOnlyList<OutletBootstrapTableDto> tables,
        CancellationToken cancellationToken)
    {
        // Each payload table's rows, keyed case-insensitively by table name; a later table with
        // the same name replaces the earlier entry.
        var payloadRows = new Dictionary<string, List<JsonElement>>(
            StringComparer.OrdinalIgnoreCase);
        var documents = new List<JsonDocument>();

        try
        {
            foreach (var table in tables)
            {
                // Documents are kept until the finally block disposes them. Each row is cloned
                // below, so it no longer depends on its document.
                var document = JsonDocument.Parse(table.RowsJson);

                documents.Add(document);

                payloadRows[table.TableName] = document
                    .RootElement
                    .EnumerateArray()
                    .Select(static row => row.Clone())
                    .ToList();
            }

            var foreignKeys = await ReadForeignKeysAsync(
                connection,
                transaction,
                cancellationToken);

            var failures = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Caches the database answer per constraint name and key, so a parent referenced by
            // many child rows is queried only once.
            var localChecks = new Dictionary<string, bool>(StringComparer.Ordinal);

            // Only constraints whose child table is in the payload are checked; a parent table
            // absent from the payload gives an empty key set, so every keyed child of it falls
            // through to the database lookup.
            foreach (var foreignKey in foreignKeys.Where(fk =>
                payloadRows.ContainsKey(fk.ChildTable)))
            {
                var parentRows = payloadRows.GetValueOrDefault(foreignKey.ParentTable) ?? [];

                // Parent rows missing any key column, or holding null in one, produce no key and
                // cannot satisfy a child.
                var parentKeys = parentRows
                    .Select(row => TryCreateKey(
                        row,
                        foreignKey.ParentColumns,
                        out var key)
                            ? key
                            : null)
                    .Where(static key => key is not null)
                    .ToHashSet(StringComparer.Ordinal)!;

                foreach (var childRow in payloadRows[foreignKey.ChildTable])
                {
                    // A child whose foreign-key columns are missing or null is skipped, the same
                    // as a nullable foreign key with no value; a key found among the payload
                    // parents needs no query.
                    if (!TryCreateKey(childRow, foreignKey.ChildColumns, out var key) ||
                        parentKeys.Contains(key))
                    {
                        continue;
                    }

                    var cacheKey = $"{foreignKey.Name}|{key}";

                    if (!localChecks.TryGetValue(cacheKey, out var parentExists))
                    {
                        // TryCreateKey has just confirmed that the row holds every child column,
                        // so the GetProperty calls inside ParentExistsAsync find each one.
                        parentExists = await ParentExistsAsync(
                            connection,
                            transaction,
                            foreignKey,
                            childRow,
                            cancellationToken);

                        localChecks[cacheKey] = parentExists;
                    }

                    if (!parentExists)
                    {
                        // The SortedSet removes duplicate messages and orders them, so the summary
                        // does not depend on row order.
                        failures.Add(
                            $"{foreignKey.ChildTable} requires " +
                            $"{foreignKey.ParentTable} " +
                            $"({foreignKey.Name}, key {key})");
                    }
                }
            }

            if (failures.Count > 0)
            {
                // Example: 15 distinct failures list the first 12 in sort order, then "; plus 3
                // more".
                var summary = string.Join("; ", failures.Take(12));
                var suffix = failures.Count > 12
                    ? $"; plus {failures.Count - 12} more"
                    : string.Empty;

                // Thrown inside the caller's transaction before any payload row is written here,
                // which is what the message's "No local data was changed" relies on.
                throw new InvalidOperationException(
                    "The cloud outlet package is incomplete and was not applied. " +
                    $"Missing parent data: {summary}{suffix}. " +
                    "No local data was changed; regenerate the tenant/outlet package " +
                    "and retry.");
            }
        }
        finally
        {
            foreach (var document in documents)
            {
                document.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns one entry per foreign key whose child table is in the dbo schema; the child and
    /// parent tables are taken by bare object name.
    /// </summary>
    private static async Task<List<ForeignKeyMetadata>> ReadForeignKeysAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, ForeignKeyMetadata>(
            StringComparer.OrdinalIgnoreCase);

        await using var command = new SqlCommand(
            """
            SELECT fk.name, OBJECT_NAME(fk.parent_object_id), OBJECT_NAME(fk.referenced_object_id),
                   cc.name, pc.name, fkc.constraint_column_id
            FROM sys.foreign_keys fk
            JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id=fk.object_id
            JOIN sys.columns cc ON cc.object_id=fkc.parent_object_id AND cc.column_id=fkc.parent_column_id
            JOIN sys.columns pc ON pc.object_id=fkc.referenced_object_id AND pc.column_id=fkc.referenced_column_id
            WHERE SCHEMA_NAME(OBJECTPROPERTY(fk.parent_object_id, 'SchemaId'))=N'dbo'
            ORDER BY fk.object_id, fkc.constraint_column_id;
            """,
            connection,
            transaction);

        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            var name = reader.GetString(0);

            // Each result row is one column pair; rows sharing a constraint name are appended to
            // the same metadata entry.
            if (!map.TryGetValue(name, out var foreignKey))
            {
                foreignKey = new ForeignKeyMetadata(
                    name,
                    reader.GetString(1),
                    reader.GetString(2),
                    new(),
                    new());

                map[name] = foreignKey;
            }

            foreignKey.ChildColumns.Add(reader.GetString(3));
            foreignKey.ParentColumns.Add(reader.GetString(4));
        }

        return map.Values.ToList();
    }

    /// <summary>
    /// Builds a comparable text key from the listed columns in order, joined by "|". Example:
    /// columns (OutletId, Code) on {"OutletId":5,"Code":"A1"} give "5|A1". String values use their
    /// unescaped text, and other kinds use their raw JSON text.
    /// </summary>
    private static bool TryCreateKey(
        JsonElement row,
        IReadOnlyList<string> columns,
        out string key)
    {
        var values = new List<string>(columns.Count);

        foreach (var column in columns)
        {
            // One missing or null column makes the whole key fail, so partial composite keys never
            // match.
            if (!row.TryGetProperty(column, out var value) ||
                value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                key = string.Empty;

                return false;
            }

            values.Add(value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : value.GetRawText());
        }

        key = string.Join("|", values);

        return true;
    }

    private static async Task<bool> ParentExistsAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        ForeignKeyMetadata foreignKey,
        JsonElement childRow,
        CancellationToken cancellationToken)
    {
        var predicates = new List<string>(foreignKey.ChildColumns.Count);

        await using var command = new SqlCommand
        {
            Connection = connection,
            Transaction = transaction
        };

        for (var index = 0; index < foreignKey.ChildColumns.Count; index++)
        {
            // Child column i is compared with parent column i, following the order set by the
            // metadata query.
            var value = childRow.GetProperty(foreignKey.ChildColumns[index]);
            var parameter = $"@p{index}";

            predicates.Add(
                Quote(foreignKey.ParentColumns[index]) + "=" + parameter);

            command.Parameters.AddWithValue(
                parameter,
                ConvertJsonScalar(value));
        }

        command.CommandText =
            $"SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.{Quote(foreignKey.ParentTable)} " +
            $"WHERE {string.Join(" AND ", predicates)}) THEN 1 ELSE 0 END;";

        var result = await command.ExecuteScalarAsync(cancellationToken);

        return Convert.ToInt32(result, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Picks a parameter value type from the JSON. A string that parses as a Guid becomes a Guid,
    /// then one that parses as a date becomes a DateTime, and otherwise it stays text. Integral
    /// numbers that fit become long, other numbers become decimal, and any remaining kind is sent
    /// as raw JSON text.
    /// </summary>
    private static object ConvertJsonScalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String when value.TryGetGuid(out var guid) => guid,
        JsonValueKind.String when value.TryGetDateTime(out var date) => date,
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number when value.TryGetInt64(out var number) => number,
        JsonValueKind.Number => value.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => value.GetRawText()
    };

    /// <summary>
    /// Throws when a row names another tenant or outlet. A missing or null ClientTenantId or
    /// OutletId property passes, while a non-integer value such as the string "5" is rejected.
    /// </summary>
    private static void ValidateRowScope(
        string tableName,
        JsonElement row,
        int expectedClientTenantId,
        int expectedOutletId)
    {
        if (row.TryGetProperty("ClientTenantId", out var tenant) &&
            tenant.ValueKind != JsonValueKind.Null &&
            (!tenant.TryGetInt32(out var actualTenant) ||
             actualTenant != expectedClientTenantId))
        {
            throw new InvalidOperationException(
                $"Cloud synchronization rejected an out-of-scope tenant row " +
                $"in {tableName}.");
        }

        // Because && binds tighter than ||, rejection happens when the value is not an Int32, or
        // when it differs from expectedOutletId and is not the 0 allowed only for SmsPreferences;
        // an OutletId of 0 in any other table is rejected.
        if (row.TryGetProperty("OutletId", out var outlet) &&
            outlet.ValueKind != JsonValueKind.Null)
        {
            // SmsPreferences is the established tenant-wide configuration
            // exception; every other outlet-owned table must match exactly.
            if (!outlet.TryGetInt32(out var actualOutlet) ||
                actualOutlet != expectedOutletId &&
                !(tableName.Equals(
                      "SmsPreferences",
                      StringComparison.OrdinalIgnoreCase) &&
                  actualOutlet == 0))
            {
                throw new InvalidOperationException(
                    $"Cloud synchronization rejected an out-of-scope outlet row " +
                    $"in {tableName}.");
            }
        }
    }

    /// <summary>
    /// Lists the columns that can be written directly: computed columns and system type 189
    /// (timestamp/rowversion) are excluded. An unknown table makes OBJECT_ID return NULL, so the
    /// set comes back empty.
    /// </summary>
    private static async Task<HashSet<string>> ReadWritableColumnsAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using var command = new SqlCommand(
            """
            SELECT c.name
            FROM sys.columns c
            WHERE c.object_id=OBJECT_ID(@TableName) AND c.is_computed=0 AND c.system_type_id<>189;
            """,
            connection,
            transaction);

        // The name is prefixed with the schema without quoting, so OBJECT_ID parses it as a plain
        // two-part name.
        command.Parameters.AddWithValue("@TableName", "dbo." + tableName);

        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            columns.Add(reader.GetString(0));
        }

        return columns;
    }

    /// <summary>
    /// Converts a JSON value to the CLR type of a target column, with Nullable&lt;T&gt; unwrapped
    /// first. Each JsonElement getter throws if the JSON kind or range does not fit, e.g. GetByte
    /// on 300 or GetInt32 on a string.
    /// </summary>
    private static object ConvertJson(JsonElement value, Type type)
    {
        var actualType = Nullable.GetUnderlyingType(type) ?? type;

        if (actualType == typeof(string))
        {
            // A JSON null read as a string gives null from GetString, so it becomes an empty
            // string here.
            return value.GetString() ?? string.Empty;
        }

        if (actualType == typeof(int))
        {
            return value.GetInt32();
        }

        if (actualType == typeof(long))
        {
            return value.GetInt64();
        }

        if (actualType == typeof(short))
        {
            return value.GetInt16();
        }

        if (actualType == typeof(byte))
        {
            return value.GetByte();
        }

        if (actualType == typeof(bool))
        {
            return value.GetBoolean();
        }

        if (actualType == typeof(decimal))
        {
            return value.GetDecimal();
        }

        if (actualType == typeof(double))
        {
            return value.GetDouble();
        }

        if (actualType == typeof(float))
        {
            return value.GetSingle();
        }

        if (actualType == typeof(Guid))
        {
            return value.GetGuid();
        }

        if (actualType == typeof(DateTime))
        {
            return value.GetDateTime();
        }

        if (actualType == typeof(DateTimeOffset))
        {
            return value.GetDateTimeOffset();
        }

        if (actualType == typeof(TimeSpan))
        {
            // TimeSpan is expected as invariant text such as "01:30:00"; a null value is read as
            // zero.
            return TimeSpan.Parse(
                value.GetString() ?? "00:00:00",
                CultureInfo.InvariantCulture);
        }

        if (actualType == typeof(byte[]))
        {
            return value.GetBytesFromBase64();
        }

        // Types without a dedicated branch go through the element's text form and
        // Convert.ChangeType, which throws when no conversion exists.
        return Convert.ChangeType(
            value.ToString(),
            actualType,
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads six counts in one row from the data visible inside the transaction and turns the first
    /// failed readiness rule into an error.
    /// </summary>
    private static async Task ValidateOperationalDataAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        OutletBootstrapSnapshotDto snapshot,
        CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(
            """
            SELECT
                (SELECT COUNT(1) FROM dbo.Outlets WHERE Id=@OutletId AND ClientTenantId=@ClientTenantId AND IsActive=1),
                (SELECT COUNT(1) FROM dbo.AuthUsers WHERE ClientTenantId=@ClientTenantId AND IsActive=1),
                (SELECT COUNT(1) FROM dbo.StaffUsers s JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId=s.Id WHERE s.ClientTenantId=@ClientTenantId AND suo.OutletId=@OutletId AND s.IsActive=1),
                (SELECT COUNT(1) FROM dbo.InvoiceSeriesSettings WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND IsActive=1),
                (SELECT COUNT(1) FROM dbo.Products p JOIN dbo.Categories c ON c.Id=p.CategoryId WHERE p.ClientTenantId=@ClientTenantId AND c.OutletId=@OutletId AND p.IsActive=1),
                (SELECT COUNT(1) FROM dbo.TenantSubscriptions WHERE ClientTenantId=@ClientTenantId
                    AND Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod')
                    AND (EndsAt IS NULL OR EndsAt>=SYSUTCDATETIME() OR
                         (Status IN(N'PastDue',N'GracePeriod') AND (GraceEndsAt IS NULL OR GraceEndsAt>=SYSUTCDATETIME()))));
            """,
            connection,
            transaction);
        command.Parameters.AddWithValue("@ClientTenantId", snapshot.ClientTenantId);
        command.Parameters.AddWithValue("@OutletId", snapshot.OutletId);
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        await reader.ReadAsync(cancellationToken);
        // Exactly one matching active outlet is required for this tenant.
        if (reader.GetInt32(0)!=1)
            throw new InvalidOperationException("The selected outlet is not active in the local snapshot.");
        // Active tenant users and active staff assigned to the outlet are added together, so
        // either kind alone is enough.
        if (reader.GetInt32(1)+reader.GetInt32(2)==0)
            throw new InvalidOperationException("No authorized offline user is assigned to this outlet.");
        // Zero active series and two or more both fail, since the count must be exactly 1.
        if (reader.GetInt32(3)!=1)
            throw new InvalidOperationException("Configure one active invoice series for this outlet before enabling offline billing.");
        // Products count toward the outlet through their category's OutletId, not through any
        // OutletId on the product itself.
        if (reader.GetInt32(4)==0)
            throw new InvalidOperationException("Add at least one active product to this outlet before enabling offline billing.");
        if (reader.GetInt32(5)==0)
            throw new InvalidOperationException("An active tenant subscription was not included in the cloud outlet package.");
    }

    /// <summary>
    /// NOCHECK stops enforcing the table's foreign-key and check constraints; WITH CHECK CHECK
    /// enables them again and revalidates existing rows, so any row that violates one makes the
    /// statement fail.
    /// </summary>
    private static Task SetConstraintsAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        string tableName,
        bool enabled,
        CancellationToken cancellationToken) => ExecuteAsync(
            connection,
            transaction,
            $"ALTER TABLE dbo.{Quote(tableName)} {(enabled ? "WITH CHECK CHECK" : "NOCHECK")} CONSTRAINT ALL;",
            cancellationToken);

    private static async Task ExecuteAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        string sql,
        CancellationToken cancellationToken,
        Action<SqlCommand>? configure = null)
    {
        await using var command = new SqlCommand(sql, connection, transaction);
        // Lets callers add parameters or settings before the command runs.
        configure?.Invoke(command);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Doubles each closing bracket, so "a]b" becomes "[a]]b]" and stays one identifier.
    /// </summary>
    private static string Quote(string identifier) =>
        "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// Returns copies of the refreshable payload tables with catalog foreign keys rewritten from
    /// cloud ids to local ids, matched through each row's SyncId.
    /// </summary>
    internal static async Task<List<OutletBootstrapTableDto>>
        RemapPrimaryCatalogReferencesAsync(SqlConnection connection, SqlTransaction transaction,
            OutletBootstrapSnapshotDto snapshot, CancellationToken ct)
    {
        // Maps a foreign-key property name to the catalog table it references; the row's own Id is
        // not in this list, so only references are rewritten.
        var properties = new Dictionary<string,string> { ["ProductId"]="Products",
            ["ProductVariantId"]="ProductVariants", ["CategoryId"]="Categories",
            ["ParentCategoryId"]="Categories", ["DiningTableId"]="DiningTables",
            ["MenuId"]="Menus" };
        var maps=new Dictionary<string, Dictionary<int,int>>();
        foreach(var table in properties.Values.Distinct())
        {
            // Each of the five catalog tables must appear exactly once under its exact,
            // case-sensitive name; SingleOrDefault throws if one appears twice.
            var source=snapshot.Tables.SingleOrDefault(x=>x.TableName==table)
                ?? throw new InvalidOperationException(
                    "The Cloud refresh is missing catalog identity parents. Upgrade both applications.");
            var local=new Dictionary<Guid,int>();
            // Limits local rows to this tenant and outlet. Products and variants without an
            // OutletId count when their category, or their product's category, belongs to the
            // outlet, while DiningTables and Menus are matched by outlet only.
            var scope=table switch { "Categories"=>"ClientTenantId=@tenant AND OutletId=@outlet",
                "DiningTables" or "Menus"=>"OutletId=@outlet",
                "Products"=>"ClientTenantId=@tenant AND (OutletId=@outlet OR (OutletId IS NULL AND EXISTS(SELECT 1 FROM dbo.Categories c WHERE c.Id=dbo.Products.CategoryId AND c.OutletId=@outlet)))",
                "ProductVariants"=>"ClientTenantId=@tenant AND (OutletId=@outlet OR (OutletId IS NULL AND EXISTS(SELECT 1 FROM dbo.Products p JOIN dbo.Categories c ON c.Id=p.CategoryId WHERE p.Id=dbo.ProductVariants.ProductId AND c.OutletId=@outlet)))",
                _=>"ClientTenantId=@tenant AND OutletId=@outlet" };
            await using var command=new SqlCommand($"SELECT Id,SyncId FROM dbo.[{table}] WHERE {scope}",connection,transaction);
            command.Parameters.AddWithValue("@tenant",snapshot.ClientTenantId); command.Parameters.AddWithValue("@outlet",snapshot.OutletId);
            // Builds a SyncId-to-local-Id lookup; Add throws if two local rows share a SyncId.
            await using var reader=await command.ExecuteReaderAsync(ct); while(await reader.ReadAsync(ct)) local.Add(reader.GetGuid(1),reader.GetInt32(0));
            var map=new Dictionary<int,int>();
            foreach(var row in System.Text.Json.Nodes.JsonNode.Parse(source.RowsJson) !.AsArray()) {
                // Example: a cloud row with Id 40 and a SyncId held locally by Id 7 maps 40 to 7.
                // Cloud rows without a local match are left out, and a row with no SyncId throws.
                var sync=(row!["SyncId"]??throw new InvalidOperationException("A Cloud catalog row has no stable identity.")).GetValue<Guid>(); if(local.TryGetValue(sync,out int target)) map.Add(row["Id"] !.GetValue<int>(),target); }
            maps[table]=map;
        }
        var result=new List<OutletBootstrapTableDto>();
        foreach(var source in snapshot.Tables) {
            // Tables that OutletSnapshotOwnership.CanRefreshTable rejects are left out of the
            // result.
            if(!OutletSnapshotOwnership.CanRefreshTable(source.TableName,true)) continue;
            var rows=System.Text.Json.Nodes.JsonNode.Parse(source.RowsJson)!.AsArray();
            foreach(var row in rows) foreach(var property in properties) {
                // Only positive integer values are remapped, so 0, null, missing or non-integer
                // references pass through unchanged.
                if(row![property.Key] is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out int id) && id>0) {
                    // A positive reference with no local counterpart stops the whole remap rather
                    // than writing an id that belongs to another record locally.
                    if(!maps[property.Value].TryGetValue(id,out int mapped)) throw new InvalidOperationException(
                        "The "+source.TableName+" refresh references a catalog record not yet present on this Primary.");
                    row[property.Key]=mapped; } }
            // RowCount and ContentHash are copied from the source table, and RowsJson carries the
            // rewritten rows.
            result.Add(new OutletBootstrapTableDto { TableName=source.TableName,RowCount=source.RowCount,
                ContentHash=source.ContentHash,RowsJson=rows.ToJsonString() });
        }
        return result;
    }

    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the checked outbox and journal ranges locked until the
    /// transaction ends, so no new pending work can be added between this check and the commit.
    /// Unacknowledged outbox rows, or journal entries past the acknowledged sequence, raise error
    /// 51440. If State has no row with Id 1, the subquery is NULL and journal entries do not block.
    /// </summary>
    private static Task HoldPrimaryQueueAsync(SqlConnection c,SqlTransaction tx,CancellationToken ct)=>ExecuteAsync(c,tx,
        """
         IF EXISTS(SELECT 1 FROM dbo.OutletSyncOutbox WITH(UPDLOCK,HOLDLOCK) WHERE AcknowledgedAtUtc IS NULL)
          OR EXISTS(SELECT 1 FROM outlet_sync.Journal WITH(UPDLOCK,HOLDLOCK) WHERE Sequence>(SELECT AcknowledgedSequence FROM outlet_sync.State WHERE Id=1))
         THROW 51440,'Upload or recover pending outlet transactions before applying Cloud configuration.',1;
        """,ct);
}

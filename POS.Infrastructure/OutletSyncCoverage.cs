/*
 * Builds a report of how each user table in the connected SQL Server database is covered by outlet
 * synchronization. InspectAsync lists every non-system table, checks that list against
 * OutletSyncCatalog, gives each table an ownership and upload/download label, and then checks
 * capture through OutletSchemaReplication. Validation failures that surface as
 * InvalidOperationException are added to Problems so the report is still returned; other
 * exceptions propagate.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;

namespace POS.Infrastructure;

public sealed class OutletSyncCoverage(string connectionString)
{
    public async Task<OutletSyncCoverageDto> InspectAsync(CancellationToken ct = default)
    {
        var report = new OutletSyncCoverageDto { CheckedAtUtc = DateTime.UtcNow }; await using var connection = new SqlConnection(connectionString); await connection.OpenAsync(ct);
        // Names are built as "schema.table", for example "dbo.Products", and the classification
        // below depends on that exact prefix form.
        await using var command = new SqlCommand("SELECT SCHEMA_NAME(schema_id)+N'.'+name FROM sys.tables WHERE is_ms_shipped=0 ORDER BY schema_id,name", connection);
        var actual = new List<string>(); await using (var reader = await command.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct)) actual.Add(reader.GetString(0));
        // The catalog check runs before classification so a mismatch is reported even though every
        // table still gets a row below.
        try { OutletSyncCatalog.ValidateDatabaseTables(actual); } catch (InvalidOperationException error) { report.Problems.Add(error.Message); }
        foreach (var table in actual)
        {
            // Branch order matters: "dbo." tables with a catalog contract are matched by name
            // without the four-character "dbo." prefix, so "dbo.Products" looks up "Products"; any
            // table no branch matches is marked Unclassified.
            if (table.StartsWith("outlet.", StringComparison.OrdinalIgnoreCase)) report.Tables.Add(new OutletTableCoverageDto(table, "Primary", "Transactional database trigger", "Verified feature snapshot / recovery"));
            else if (table.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) && OutletSyncCatalog.Tables.FirstOrDefault(x => x.Name.Equals(table[4..], StringComparison.OrdinalIgnoreCase)) is { } contract)
                report.Tables.Add(new OutletTableCoverageDto(table, contract.Ownership.ToString(),
                    contract.UploadCoverage == OutletUploadCoverage.None ? "No Hub upload" : "Business replay: " + contract.UploadCoverage,
                    contract.IsBootstrapped && contract.Ownership is OutletTableOwnership.CloudAuthoritative or OutletTableOwnership.Mixed
                        ? "Committed Cloud operation feed; baseline only for install/recovery"
                        : contract.IsBootstrapped ? "Bootstrap / guarded recovery" : "Not replicated"));
            else if (table.StartsWith("outlet_sync.", StringComparison.OrdinalIgnoreCase) || table.StartsWith("cloud_sync.", StringComparison.OrdinalIgnoreCase) || table.Equals("dbo.__EFMigrationsHistory", StringComparison.OrdinalIgnoreCase)) report.Tables.Add(new(table, "System", "Local synchronization/migration metadata", "Not business replication"));
            else report.Tables.Add(new(table, "Unclassified", "Missing contract", "Missing contract"));
        }
        // The capture check runs last, on its own connection, and its failure message joins any
        // catalog problem already recorded.
        try { await new OutletSchemaReplication(connectionString).ValidateCaptureAsync(ct); } catch (InvalidOperationException error) { report.Problems.Add(error.Message); }
        return report;
    }
}

/*
 * Runs while EF Core finalizes the model and marks entity types so SQL Server writes to them skip
 * the OUTPUT clause. It covers every entity in the outlet schema, plus dbo entities whose table is
 * named in the cloud change catalog contracts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace POS.Infrastructure.Data;

// Outlet-sync tables and the dbo tables of the cloud change feed must not
// request SQL Server's OUTPUT clause for their writes.
internal sealed class OutletReplicationModelConvention : IModelFinalizingConvention
{
    public void ProcessModelFinalizing(
        IConventionModelBuilder modelBuilder,
        IConventionContext<IConventionModelBuilder> context)
    {
        // Table names match case-insensitively, so a contract naming customers matches a Customers
        // table.
        var cloudFeedTables = OutletCloudChangeCatalog.Contracts
            .Select(contract => contract.TableName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var entity in modelBuilder.Metadata.GetEntityTypes()
            .Where(entity =>
            {
                // An entity with no explicit schema is treated as dbo.
                var schema = entity.GetSchema() ?? "dbo";
                return schema.Equals("outlet", StringComparison.OrdinalIgnoreCase)
                    || (schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)
                        && entity.GetTableName() is { } tableName
                        && cloudFeedTables.Contains(tableName));
            }))
        {
            // A false value makes EF Core issue inserts and updates for these tables without an
            // OUTPUT clause.
            entity.Builder.HasAnnotation(
                "SqlServer:UseSqlOutputClause",
                false);
        }
    }
}

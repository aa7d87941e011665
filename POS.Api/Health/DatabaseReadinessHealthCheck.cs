/*
 * Reports readiness in three tiers. An unreachable database, a pending migration or any thrown
 * error is Unhealthy. A reachable database with a current schema but no migration history is
 * Degraded, and otherwise the result is Healthy and names the latest applied migration. Each step
 * runs only if the previous one passed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using POS.Infrastructure.Data;

namespace POS.Api.Health;

/// <summary>
/// Verifies that the API can reach its database and has no pending migration.
/// </summary>
public sealed class DatabaseReadinessHealthCheck : IHealthCheck
{
    private readonly PosDbContext _dbContext;

    public DatabaseReadinessHealthCheck(PosDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var canConnect = await _dbContext.Database.CanConnectAsync(cancellationToken);
            if (!canConnect)
            {
                return HealthCheckResult.Unhealthy("The ZippiBill database is not reachable.");
            }

            var pendingMigrations = (await _dbContext.Database
                .GetPendingMigrationsAsync(cancellationToken))
                .ToArray();
            // Only the first pending migration is named; with pending ["A","B"] the message
            // reports A.
            if (pendingMigrations.Length > 0)
            {
                return HealthCheckResult.Unhealthy(
                    $"The ZippiBill database is behind the application schema. Pending migration: {pendingMigrations[0]}.");
            }

            var appliedMigrations = await _dbContext.Database
                .GetAppliedMigrationsAsync(cancellationToken);
            // The last entry of the applied list is taken as the latest; an empty list gives null,
            // which chooses Degraded.
            var latestMigration = appliedMigrations.LastOrDefault();
            return string.IsNullOrWhiteSpace(latestMigration)
                ? HealthCheckResult.Degraded("The database is reachable but has no migration history.")
                : HealthCheckResult.Healthy($"Database ready at migration {latestMigration}.");
        }
        catch (Exception ex)
        {
            // Connection or query failures become an Unhealthy result with the exception attached
            // instead of propagating out of the check.
            return HealthCheckResult.Unhealthy(
                "The ZippiBill database readiness check failed.",
                ex);
        }
    }
}

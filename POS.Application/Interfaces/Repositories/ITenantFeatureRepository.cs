/*
 * Answers whether a named feature is switched on for a tenant, where the tenant id may be null.
 */
namespace POS.Application.Interfaces.Repositories;

/// <summary>Tenant-scoped feature checks.</summary>
public interface ITenantFeatureRepository
{
    Task<bool> IsEnabledAsync(int? tenantId, string featureCode, CancellationToken cancellationToken = default);
}

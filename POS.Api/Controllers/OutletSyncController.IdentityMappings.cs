/*
 * Builds, for each completed upload operation carrying identity references, mappings from each
 * sync id and local id to the canonical cloud id stored for the same tenant and outlet, then
 * rejects the whole set if the mappings contradict each other.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;
using POS.Shared.Services;

namespace POS.Api.Controllers;

public sealed partial class OutletSyncController : ControllerBase
{
    private static async Task<IReadOnlyList<OutletSyncIdentityMappingDto>> ResolveCompletedMappingsAsync(
        SqlConnection connection,
        IReadOnlyCollection<OutletSyncOperationDto> operations,
        IReadOnlySet<Guid> completedOperationIds,
        int clientTenantId,
        int outletId,
        CancellationToken cancellationToken)
    {
        var mappings = new List<OutletSyncIdentityMappingDto>();
        // Only operations in the completed set are mapped, in local sequence order, so mappings
        // follow the order the outlet produced them.
        foreach (var operation in operations
                     .Where(operation => completedOperationIds.Contains(operation.OperationId))
                     .OrderBy(operation => operation.LocalSequence))
        {
            OutletOfflineOperationEnvelopeDto? envelope = null;
            var references = OutletSyncIdentityManifest.Read(operation, ref envelope);
            if (references.Count == 0)
            {
                // Operations without references add no mappings and skip the scope check.
                continue;
            }

            // A missing envelope or one for another tenant or outlet fails the whole call.
            if (envelope is null || envelope.ClientTenantId != clientTenantId || envelope.OutletId != outletId)
            {
                throw new InvalidOperationException("A completed catalog upload has an invalid identity scope.");
            }

            foreach (var reference in references)
            {
                var cloudId = await ReadCanonicalCloudIdentityAsync(
                    connection,
                    reference.Kind,
                    reference.SyncId,
                    clientTenantId,
                    outletId,
                    cancellationToken);
                mappings.Add(new OutletSyncIdentityMappingDto
                {
                    OperationId = operation.OperationId,
                    Kind = reference.Kind,
                    SyncId = reference.SyncId,
                    LocalId = reference.LocalId,
                    CloudId = cloudId
                });
            }
        }

        // Each (Kind, SyncId) must resolve to one cloud id, and each (Kind, CloudId) to one sync
        // id; two mappings of one sync id to cloud ids 7 and 9 throw here.
        if (mappings
                .GroupBy(mapping => (mapping.Kind, mapping.SyncId))
                .Any(group => group.Select(mapping => mapping.CloudId).Distinct().Count() > 1)
            || mappings
                .GroupBy(mapping => (mapping.Kind, mapping.CloudId))
                .Any(group => group.Select(mapping => mapping.SyncId).Distinct().Count() > 1))
        {
            throw new InvalidOperationException("Cloud catalog identities are contradictory after upload replay.");
        }

        return mappings;
    }
}

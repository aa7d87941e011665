using System.Text.Json;
using POS.Shared.Dtos;

namespace POS.Shared.Services
{
    /// <summary>
    /// Reads the catalog identity manifest that a Hub operation carries: the sync ids of the
    /// local catalog rows (products, variants, categories, tables, menus) its payload refers to.
    /// </summary>
    public static class OutletSyncIdentityManifest
    {
        /// <summary>
        /// Parses the operation's envelope into <paramref name="envelope"/> and returns its catalog
        /// references. A payload without references, or of reference protocol 0, returns none.
        /// Throws when the payload is not an envelope or the manifest repeats or omits an identity.
        /// </summary>
        public static IReadOnlyList<OutletCatalogReference> Read(OutletSyncOperationDto operation, ref OutletOfflineOperationEnvelopeDto? envelope)
        {
            envelope = JsonSerializer.Deserialize<OutletOfflineOperationEnvelopeDto>(operation.PayloadJson ?? string.Empty)
                ?? throw new InvalidOperationException("The offline operation envelope is invalid.");
            if (envelope.CatalogReferenceVersion != 1 || envelope.CatalogReferences.Count == 0)
                return [];
            if (envelope.CatalogReferences.Any(reference => reference.SyncId == Guid.Empty || reference.LocalId <= 0)
                || envelope.CatalogReferences.GroupBy(reference => (reference.Kind, reference.LocalId)).Any(group => group.Count() > 1))
                throw new InvalidOperationException("Invalid catalog reference manifest.");
            return envelope.CatalogReferences;
        }
    }
}

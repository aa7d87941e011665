using POS.Shared.Dtos;

namespace POS.Infrastructure;

/// <summary>
/// The Cloud side of the Hub command outbox: an operation that Cloud accepted and claimed is handed
/// to the transaction importer together with its decoded envelope.
/// </summary>
public static class OutletCommandOutboxService
{
    /// <summary>
    /// A claimed operation and its envelope. The payload is replaced in place when catalog
    /// references are resolved before the snapshot is read.
    /// </summary>
    public sealed record AcceptedOperationEnvelope(OutletSyncOperationDto Operation, OutletOfflineOperationEnvelopeDto Envelope)
    {
        public int ClientTenantId => Envelope.ClientTenantId;
        public int OutletId => Envelope.OutletId;
        public int CatalogReferenceVersion => Envelope.CatalogReferenceVersion;
        public List<OutletCatalogReference> CatalogReferences => Envelope.CatalogReferences;
        public string PayloadJson
        {
            get => Envelope.PayloadJson;
            set => Envelope.PayloadJson = value;
        }
    }
}

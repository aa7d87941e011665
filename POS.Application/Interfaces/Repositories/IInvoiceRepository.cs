/*
 * Declares invoice data access: listings, returns linked to an original invoice, a per-outlet
 * period query, and lookups by id, source operation id or client command id. It also covers locks
 * on a client command or an invoice's collection, numbering, and an add with a synchronous update.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IInvoiceRepository
{
    Task<List<Invoice>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<List<Invoice>> GetReturnsForOriginalInvoiceAsync(int originalInvoiceId, CancellationToken cancellationToken = default);
    Task<List<Invoice>> GetByOutletPeriodAsync(int outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default);
    Task<Invoice?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Invoice?> GetBySourceOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same Guid command id as LockClientCommandAsync, and returns null-able Invoice when
    /// nothing matches.
    /// </summary>
    Task<Invoice?> GetByClientCommandIdAsync(Guid commandId, CancellationToken cancellationToken = default);
    Task LockClientCommandAsync(Guid commandId, CancellationToken cancellationToken = default);
    Task LockCollectionAsync(int invoiceId, CancellationToken cancellationToken = default);
    Task<decimal> GetAllocatedReceivableAsync(int invoiceId, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no outlet, unlike GetNextInvoiceNumberAsync, which is keyed by outlet and an optional
    /// client tenant and returns a string.
    /// </summary>
    Task<int> GetNextSequenceAsync(CancellationToken cancellationToken = default);
    Task<string> GetNextInvoiceNumberAsync(int outletId, int? clientTenantId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by the same outlet and optional client tenant as GetNextInvoiceNumberAsync, but takes
    /// a number already chosen instead of producing one.
    /// </summary>
    Task RegisterReplayedInvoiceNumberAsync(
        int outletId,
        int? clientTenantId,
        string invoiceNumber,
        CancellationToken cancellationToken = default);
    Task AddAsync(Invoice invoice, CancellationToken cancellationToken = default);
    void Update(Invoice invoice);
}

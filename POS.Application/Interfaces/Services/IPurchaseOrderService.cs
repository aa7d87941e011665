using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

/// <summary>
/// Manages purchase orders created from the low-stock reorder list.
/// </summary>
public interface IPurchaseOrderService
{
    /// <summary>Recent purchase orders.</summary>
    Task<List<PurchaseOrderDto>> GetRecentAsync(CancellationToken cancellationToken = default);

    /// <summary>One purchase order, or null if not found.</summary>
    Task<PurchaseOrderDto?> GetAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>Creates a PO from selected reorder lines.</summary>
    Task<PurchaseOrderDto> CreateFromReorderAsync(PurchaseOrderCreateFromReorderDto request, CancellationToken cancellationToken = default);

    /// <summary>Cancels a PO.</summary>
    Task CancelAsync(int id, CancellationToken cancellationToken = default);
}

/*
 * Declares retail stock movements: receiving stock into an outlet and allocating it to an invoice
 * item. Both take a tracking mode string, and serial numbers arrive as a read-only collection.
 */
namespace POS.Application.Interfaces.Repositories;
public interface IRetailInventoryRepository
{
    Task ReceiveAsync(int? tenantId, int outletId, int productId, int? variantId, string trackingMode, int quantity, string? batchNumber, DateTime? expiryDate, decimal unitCost, IReadOnlyCollection<string> serialNumbers, CancellationToken cancellationToken = default);
    Task AllocateAsync(int? tenantId, int outletId, int invoiceItemId, int? originalInvoiceId, int productId, int? variantId, string trackingMode, int quantity, bool isReturn, int warrantyMonths, IReadOnlyCollection<string> serialNumbers, CancellationToken cancellationToken = default);
}

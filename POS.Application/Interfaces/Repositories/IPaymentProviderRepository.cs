/*
 * Declares tenant-scoped persistence for payment provider connections, payment orders and webhook
 * events. An order is created against a connection id with a provider name and a UPI URI, read
 * back by its public Guid, and completed from a manual-confirmation request carrying a provider
 * transaction id.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Repositories;
public interface IPaymentProviderRepository
{
    Task<List<PaymentProviderConnectionSaveDto>> GetConnectionsAsync(int tenantId, CancellationToken token = default);
    Task SaveConnectionAsync(int tenantId, PaymentProviderConnectionSaveDto request, string user, CancellationToken token = default);
    Task<PaymentProviderConnectionSaveDto?> GetConnectionForOutletAsync(int tenantId, int outletId, CancellationToken token = default);
    Task<PaymentProviderConnectionSaveDto?> GetConnectionAsync(int connectionId, CancellationToken token = default);
    Task<PaymentOrderDto> CreateOrderAsync(int tenantId, PaymentOrderCreateDto request, int connectionId, string provider, string upiUri, CancellationToken token = default);
    Task<PaymentOrderPageDto> GetOrdersAsync(int tenantId, int? outletId, string status, int page, int pageSize, CancellationToken token = default);
    Task<PaymentOrderDto?> GetOrderAsync(Guid publicId, CancellationToken token = default);
    Task CompleteAsync(int tenantId, PaymentManualConfirmationDto request, string providerTransactionId, string user, CancellationToken token = default);
    /// <summary>
    /// Returns a bool, while UpdateWebhookAsync returns nothing. Both key the event by connection
    /// id and event id, so a caller records an event first and later updates that same pair.
    /// </summary>
    Task<bool> RecordWebhookAsync(int connectionId, string eventId, bool signatureValid, string payloadHash, string payload, string status, string? error, CancellationToken token = default);
    Task UpdateWebhookAsync(int connectionId, string eventId, string status, string? error, CancellationToken token = default);

    Task TouchWebhookAsync(int connectionId, CancellationToken token = default);
}

/*
 * Declares payment provider operations: per-tenant connections, order creation, paged order
 * listing, manual confirmation and inbound webhook processing.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IPaymentProviderService
{
    Task<List<PaymentProviderConnectionDto>> GetConnectionsAsync(int? clientTenantId, CancellationToken token = default);
    Task SaveConnectionAsync(PaymentProviderConnectionSaveDto request, CancellationToken token = default);
    Task<PaymentOrderDto> CreateOrderAsync(PaymentOrderCreateDto request, CancellationToken token = default);
    /// <summary>
    /// status is a required non-nullable string, while clientTenantId and outletId may be null.
    /// page and pageSize have no defaults.
    /// </summary>
    Task<PaymentOrderPageDto> GetOrdersAsync(
        int? clientTenantId,
        int? outletId,
        string status,
        int page,
        int pageSize,
        CancellationToken token = default);
    Task ConfirmManuallyAsync(PaymentManualConfirmationDto request, CancellationToken token = default);

    /// <summary>
    /// Processes an inbound provider webhook.
    /// </summary>
    Task ProcessWebhookAsync(
        string provider,
        int connectionId,
        string eventId,
        string signature,
        string payload,
        CancellationToken token = default);
}

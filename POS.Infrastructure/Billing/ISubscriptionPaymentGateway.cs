namespace POS.Infrastructure.Billing;

/// <summary>
/// The payment provider behind subscription checkout: creates provider orders and fetches
/// payments and orders for verification.
/// </summary>
public interface ISubscriptionPaymentGateway
{
    Task<RazorpaySubscriptionOrder> CreateAsync(Guid receipt, long amount, string currency, CancellationToken token);

    Task<RazorpaySubscriptionPayment> FetchAsync(string paymentId, CancellationToken token);

    Task<RazorpaySubscriptionOrder> FetchOrderAsync(string orderId, CancellationToken token);
}

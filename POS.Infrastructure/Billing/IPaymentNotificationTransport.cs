namespace POS.Infrastructure.Billing;

/// <summary>
/// Delivers payment-confirmation notices by e-mail or SMS and reports whether a channel is ready.
/// </summary>
public interface IPaymentNotificationTransport
{
    (bool Ready, string Detail) Ready(string channel, bool test, string recipient);

    Task<PaymentNoticeResult> SendAsync(PaymentNotice notice, CancellationToken ct);
}

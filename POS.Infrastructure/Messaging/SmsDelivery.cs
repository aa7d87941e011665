/*
 * Defines the SMS contract: an SmsDelivery describes one message, and an ISmsTransport sends it
 * and reports an SmsDeliveryResult. UnconfiguredSmsTransport is the transport that reports itself
 * unavailable and throws on every send.
 */
namespace POS.Infrastructure.Messaging;

public sealed record SmsDelivery(
    string IdempotencyKey,
    string EntityId,
    string Header,
    string TemplateId,
    string Recipient,
    string Message)
{
    public IReadOnlyDictionary<string, string> Variables { get; init; } =
        new Dictionary<string, string>();
}

public sealed record SmsDeliveryResult(
    bool Accepted,
    string ProviderReference,
    string ReasonCode = "")
{
    public bool Retryable { get; init; }

    public int RetryAfterSeconds { get; init; }
}

public interface ISmsTransport
{
    bool IsAvailable { get; }
    /// <summary>
    /// Implementations that do not override this report DLT as their provider code.
    /// </summary>
    string ProviderCode => "DLT";

    Task<SmsDeliveryResult> SendAsync(SmsDelivery delivery, CancellationToken cancellationToken);
}

public sealed class UnconfiguredSmsTransport : ISmsTransport
{
    /// <summary>
    /// Callers can check IsAvailable before SendAsync to avoid the exception.
    /// </summary>
    public bool IsAvailable => false;

    public Task<SmsDeliveryResult> SendAsync(
        SmsDelivery delivery,
        CancellationToken cancellationToken)
        => throw new InvalidOperationException(
            "An SMS provider has not been configured.");
}

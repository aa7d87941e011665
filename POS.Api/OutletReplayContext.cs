using POS.Application.Interfaces.Services;

namespace POS.Api;

/// <summary>
/// The offline operation that the current request replays, if any. Outlet sync sets it around the
/// replay of one Hub operation, so the shift and invoice services reuse the operation id, the
/// number the Hub reserved and the original time instead of allocating their own. Registered
/// scoped, and as the request's IOutletReplayContext.
/// </summary>
public sealed class OutletReplayContext : IOutletReplayContext
{
    public bool IsReplay => OperationId.HasValue;

    public Guid? OperationId { get; private set; }

    public string? ReservedDocumentNumber { get; private set; }

    public DateTime? OccurredAtUtc { get; private set; }

    /// <summary>
    /// Starts replaying one operation; disposing the result ends it. Replays do not nest.
    /// </summary>
    public IDisposable Begin(Guid operationId, string? reservedDocumentNumber, DateTime? occurredAtUtc)
    {
        if (IsReplay)
            throw new InvalidOperationException("Another offline operation is already being replayed in this request.");
        OperationId = operationId;
        ReservedDocumentNumber = reservedDocumentNumber;
        OccurredAtUtc = occurredAtUtc;
        return new Scope(this);
    }

    private sealed class Scope(OutletReplayContext context) : IDisposable
    {
        public void Dispose()
        {
            context.OperationId = null;
            context.ReservedDocumentNumber = null;
            context.OccurredAtUtc = null;
        }
    }
}

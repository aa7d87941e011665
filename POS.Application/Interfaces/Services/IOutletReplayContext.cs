/*
 * Exposes whether current work is a replay, with its operation id and reserved number.
 */
namespace POS.Application.Interfaces.Services;

public interface IOutletReplayContext
{
    bool IsReplay { get; }
    Guid? OperationId { get; }
    string? ReservedDocumentNumber { get; }
    /// <summary>
    /// Has a default body returning null, so implementers need not supply an occurrence time.
    /// </summary>
    DateTime? OccurredAtUtc => null;
}

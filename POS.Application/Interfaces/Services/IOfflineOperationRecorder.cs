using System.Text.Json;

namespace POS.Application.Interfaces.Services;

/// <summary>
/// Records selected cloud writes so they can be replayed.
/// </summary>
public interface IOfflineOperationRecorder
{
    /// <summary>
    /// A null result means the write was not recorded; entityKey with action identifies what is
    /// replayed.
    /// </summary>
    Task<Guid?> RecordAsync(
        string entityType,
        string action,
        string entityKey,
        object payload,
        CancellationToken cancellationToken = default);
}

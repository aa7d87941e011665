/*
 * Recorder that records nothing: every call finishes immediately with a null operation id and
 * ignores all its arguments.
 */
using POS.Application.Interfaces.Services;

namespace POS.Application.Services;

public sealed class NullOfflineOperationRecorder : IOfflineOperationRecorder
{
    public Task<Guid?> RecordAsync(string entityType, string action, string entityKey, object? payload, CancellationToken cancellationToken = default)
    {
        return Task.FromResult<Guid?>(null);
    }
}

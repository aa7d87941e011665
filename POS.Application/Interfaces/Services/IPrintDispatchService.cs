/*
 * Declares print job dispatch, claiming, listing, status updates and purging, along with
 * per-outlet retention settings and print bridge heartbeats and stop requests.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IPrintDispatchService
{
    Task<PrintJobResultDto> DispatchAsync(PrintJobRequestDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a job id plus a claim request and returns a nullable PrintJobDto, so a claim can yield
    /// no job.
    /// </summary>
    Task<PrintJobDto?> ClaimAsync(int id, PrintJobClaimRequestDto request, CancellationToken cancellationToken = default);
    Task<List<PrintJobDto>> GetPendingAsync(int? outletId = null, int take = 25, CancellationToken cancellationToken = default);
    Task<List<PrintJobDto>> GetRecentAsync(int? outletId = null, string status = "", int take = 100, CancellationToken cancellationToken = default);
    Task<PrintJobRetentionSettingsDto> GetRetentionSettingsAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<List<PrintBridgeStatusDto>> GetBridgeStatusesAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<PrintBridgeStatusDto?> SaveBridgeHeartbeatAsync(PrintBridgeHeartbeatDto request, CancellationToken cancellationToken = default);
    Task<PrintBridgeStatusDto?> StopBridgeAsync(string bridgeName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Retention defaults are 24 hours for printed jobs and 7 days for failed jobs, and maxRows
    /// defaults to 5000. The result is an int.
    /// </summary>
    Task<int> PurgeAsync(int? outletId = null, int printedRetentionHours = 24, int failedRetentionDays = 7, int maxRows = 5000, CancellationToken cancellationToken = default);
    Task<PrintJobRetentionSettingsDto> SaveRetentionSettingsAsync(PrintJobRetentionSettingsDto settings, CancellationToken cancellationToken = default);
    Task<PrintJobDto?> UpdateStatusAsync(int id, PrintJobStatusUpdateDto request, CancellationToken cancellationToken = default);
}

/*
 * Declares storage for print jobs, print-bridge status and job retention settings, all exchanged
 * as DTOs. A job is created, claimed by id with a claim request, then moved on through
 * UpdateStatusAsync. ClaimAsync and UpdateStatusAsync can return null.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Repositories;

public interface IPrintJobRepository
{
    Task<PrintJobDto> CreateAsync(PrintJobDto job, CancellationToken cancellationToken = default);
    Task<PrintJobDto?> ClaimAsync(int id, PrintJobClaimRequestDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The pending list defaults to 25 rows, against 100 for GetRecentAsync.
    /// </summary>
    Task<List<PrintJobDto>> GetPendingAsync(int? outletId = null, int take = 25, CancellationToken cancellationToken = default);
    Task<List<PrintJobDto>> GetRecentAsync(int? outletId = null, string status = "", int take = 100, CancellationToken cancellationToken = default);
    Task<PrintJobRetentionSettingsDto> GetRetentionSettingsAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<List<PrintBridgeStatusDto>> GetBridgeStatusesAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<PrintBridgeStatusDto?> SaveBridgeHeartbeatAsync(PrintBridgeHeartbeatDto request, CancellationToken cancellationToken = default);
    Task<PrintBridgeStatusDto?> StopBridgeAsync(string bridgeName, CancellationToken cancellationToken = default);
    /// <summary>
    /// The defaults are 24 hours for printed jobs, 7 days for failed jobs and at most 5000 rows per
    /// call. The result comes back as an int.
    /// </summary>
    Task<int> PurgeAsync(int? outletId = null, int printedRetentionHours = 24, int failedRetentionDays = 7, int maxRows = 5000, CancellationToken cancellationToken = default);
    Task<PrintJobRetentionSettingsDto> SaveRetentionSettingsAsync(PrintJobRetentionSettingsDto settings, CancellationToken cancellationToken = default);
    Task<PrintJobDto?> UpdateStatusAsync(int id, PrintJobStatusUpdateDto request, CancellationToken cancellationToken = default);
}

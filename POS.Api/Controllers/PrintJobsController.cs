/*
 * Exposes the print pipeline through IPrintDispatchService. It covers dispatching jobs, listing
 * pending and recent jobs, claiming a job and updating its status, tracking print bridges through
 * heartbeats and stop requests, and reading, saving and applying retention rules. Each action is a
 * single pass-through call whose result is returned as 200.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/print-jobs")]
public class PrintJobsController : ControllerBase
{
    private readonly IPrintDispatchService _service;

    public PrintJobsController(IPrintDispatchService service) => _service = service;

    [HttpPost("dispatch")]
    public async Task<IActionResult> Dispatch(
        PrintJobRequestDto request,
        CancellationToken cancellationToken)
        => Ok(await _service.DispatchAsync(request, cancellationToken));

    /// <summary>
    /// take defaults to 25 and is forwarded unchecked. A null outletId is passed as null, leaving
    /// its meaning to the service.
    /// </summary>
    [HttpGet("pending")]
    public async Task<IActionResult> GetPending(
        [FromQuery] int? outletId,
        [FromQuery] int take = 25,
        CancellationToken cancellationToken = default)
        => Ok(await _service.GetPendingAsync(outletId, take, cancellationToken));

    [HttpPost("{id:int}/claim")]
    public async Task<IActionResult> Claim(
        int id,
        PrintJobClaimRequestDto request,
        CancellationToken cancellationToken)
        => Ok(await _service.ClaimAsync(id, request, cancellationToken));

    /// <summary>
    /// A missing status is turned into an empty string here, so the service never receives null for
    /// it. take defaults to 100.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetRecent(
        [FromQuery] int? outletId,
        [FromQuery] string? status,
        [FromQuery] int take = 100,
        CancellationToken cancellationToken = default)
        => Ok(await _service.GetRecentAsync(outletId, status ?? string.Empty, take, cancellationToken));

    /// <summary>
    /// Shares its route with SaveRetentionSettings; the two are told apart only by GET versus POST.
    /// </summary>
    [HttpGet("retention-settings")]
    public async Task<IActionResult> GetRetentionSettings(
        [FromQuery] int? outletId,
        CancellationToken cancellationToken = default)
        => Ok(await _service.GetRetentionSettingsAsync(outletId, cancellationToken));

    [HttpGet("bridges")]
    public async Task<IActionResult> GetBridgeStatuses(
        [FromQuery] int? outletId,
        CancellationToken cancellationToken = default)
        => Ok(await _service.GetBridgeStatusesAsync(outletId, cancellationToken));

    [HttpPost("bridges/heartbeat")]
    public async Task<IActionResult> SaveBridgeHeartbeat(
        PrintBridgeHeartbeatDto request,
        CancellationToken cancellationToken = default)
        => Ok(await _service.SaveBridgeHeartbeatAsync(request, cancellationToken));

    /// <summary>
    /// The bridge is chosen by the name in the route segment, with no route constraint on its form.
    /// </summary>
    [HttpPost("bridges/{bridgeName}/stop")]
    public async Task<IActionResult> StopBridge(
        string bridgeName,
        CancellationToken cancellationToken = default)
        => Ok(await _service.StopBridgeAsync(bridgeName, cancellationToken));

    [HttpPost("retention-settings")]
    public async Task<IActionResult> SaveRetentionSettings(
        PrintJobRetentionSettingsDto request,
        CancellationToken cancellationToken = default)
        => Ok(await _service.SaveRetentionSettingsAsync(request, cancellationToken));

    /// <summary>
    /// Parameters come from the query string, not a body. With none supplied, the call uses
    /// printedRetentionHours 24, failedRetentionDays 7 and maxRows 5000. The service returns a
    /// plain count, which is wrapped in PrintJobPurgeResultDto as Deleted.
    /// </summary>
    [HttpPost("purge")]
    public async Task<IActionResult> Purge(
        [FromQuery] int? outletId,
        [FromQuery] int printedRetentionHours = 24,
        [FromQuery] int failedRetentionDays = 7,
        [FromQuery] int maxRows = 5000,
        CancellationToken cancellationToken = default)
        => Ok(new PrintJobPurgeResultDto
        {
            Deleted = await _service.PurgeAsync(outletId, printedRetentionHours, failedRetentionDays, maxRows, cancellationToken)
        });

    /// <summary>
    /// Uses POST on a status sub-route. The int route constraint makes a non-numeric id match no
    /// route.
    /// </summary>
    [HttpPost("{id:int}/status")]
    public async Task<IActionResult> UpdateStatus(
        int id,
        PrintJobStatusUpdateDto request,
        CancellationToken cancellationToken)
        => Ok(await _service.UpdateStatusAsync(id, request, cancellationToken));
}

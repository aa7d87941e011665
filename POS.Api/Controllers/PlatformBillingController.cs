/*
 * Gives super admins an overview and CSV export of platform payments, plus buyer notification
 * status and retries, by delegating to PlatformBillingService and PaymentNotificationService.
 * Every action runs through Run, so they all share one mapping from service exceptions to HTTP
 * status codes. Responses are marked not to be stored by any cache.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Infrastructure.Billing;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

/// <summary>Platform-owner billing and buyer notification management.</summary>
[ApiController]
[Authorize(Roles = "SuperAdmin")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
[Route("api/subscriptions/platform-billing")]
public sealed class PlatformBillingController : ControllerBase
{
    private readonly PlatformBillingService _billing;
    private readonly PaymentNotificationService _notices;

    /// <summary>Creates the platform billing controller.</summary>
    public PlatformBillingController(PlatformBillingService billing, PaymentNotificationService notices) { _billing = billing; _notices = notices; }

    /// <summary>Returns the platform billing overview.</summary>
    [HttpGet]
    public Task<IActionResult> Overview([FromQuery] PlatformBillingFilter filter, CancellationToken ct)
        => Run(async () => Ok(await _billing.OverviewAsync(filter, ct)));

    /// <summary>Exports platform payments.</summary>
    [HttpGet("export")]
    public Task<IActionResult> Export([FromQuery] PlatformBillingFilter filter, CancellationToken ct)
        => Run(async () => File(await _billing.ExportAsync(filter, ct), "text/csv; charset=utf-8", "GaldaNo-payments.csv"));

    /// <summary>Exposes notification readiness.</summary>
    [HttpGet("notification-readiness")]
    public Task<IActionResult> Readiness() => Run(() => Task.FromResult<IActionResult>(Ok(_notices.Readiness())));

    /// <summary>Returns one checkout's buyer notifications.</summary>
    [HttpGet("notifications/{checkout:guid}")]
    public Task<IActionResult> Notifications(Guid checkout, CancellationToken ct)
        => Run(async () => Ok(await _notices.ListAsync(checkout, ct)));

    /// <summary>Retries a buyer notification.</summary>
    [HttpPost("notifications/{id:guid}/retry")]
    public Task<IActionResult> Retry(Guid id, CancellationToken ct)
        => Run(async () => { await _notices.RetryAsync(id, ct); return Ok(new { success = true }); });

    /// <summary>
    /// Maps UnauthorizedAccessException to 403 via Forbid, ArgumentException and its subclasses
    /// such as ArgumentNullException to 400, and InvalidOperationException to 409, each with the
    /// exception message; any other exception propagates. Because action() is invoked inside the
    /// try, a synchronous throw is caught too, such as one from Readiness before Task.FromResult
    /// runs.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task<IActionResult>> action)
    {
        try { return await action(); }
        catch (UnauthorizedAccessException) { return Forbid(); }
        catch (ArgumentException ex) { return BadRequest(new { message = ex.Message }); }
        catch (InvalidOperationException ex) { return Conflict(new { message = ex.Message }); }
    }
}

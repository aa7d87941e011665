/*
 * Gives SuperAdmin users the endpoints under api/sms for configuring SMS service settings, access,
 * operations, plan limits and templates, all routed through one SmsSetupService. Every save action
 * returns 204 No Content once the service call completes. Test sends and message retries fall
 * under the "sms-auth" rate-limiting policy, while the reads and saves do not.
 */
using System.Collections.Generic;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[Authorize(Roles = "SuperAdmin")]
[ApiController]
[Route("api/sms")]
public sealed class SmsController : ControllerBase
{
    private readonly SmsSetupService _service;
    public SmsController(SmsSetupService service) => _service = service;

    /// <summary>
    /// clientTenantId is optional and passed on as null when absent. It sits after ct because a
    /// parameter with a default must follow the required ones.
    /// </summary>
    [HttpGet("setup")]
    public async Task<IActionResult> Get(CancellationToken ct, [FromQuery] int? clientTenantId = null)
        => Ok(await _service.GetAsync(ct, clientTenantId));

    [HttpPut("service")]
    public async Task<IActionResult> SaveService(SmsServiceSettingsDto settings, CancellationToken ct)
    {
        await _service.SaveServiceAsync(settings, ct);
        return NoContent();
    }

    [HttpPut("access")]
    public async Task<IActionResult> SaveAccess(SmsAccessSaveDto settings, CancellationToken ct)
    {
        await _service.SaveAccessAsync(settings, ct);
        return NoContent();
    }

    [HttpPut("operations")]
    public async Task<IActionResult> SaveOperations(SmsOperationsSaveDto settings, CancellationToken ct)
    {
        await _service.SaveOperationsAsync(settings, ct);
        return NoContent();
    }

    [HttpPut("plan-limits")]
    public async Task<IActionResult> SavePlan(SmsPlanLimitDto settings, CancellationToken ct)
    {
        await _service.SavePlanLimitsAsync(settings, ct);
        return NoContent();
    }

    /// <summary>
    /// Unlike the PUT actions, this route and Retry below count against the "sms-auth" limiter.
    /// </summary>
    [HttpPost("test"), EnableRateLimiting("sms-auth")]
    public async Task<IActionResult> Test(SmsTestRequestDto request, CancellationToken ct)
    {
        await _service.TestAsync(request, ct);
        return NoContent();
    }

    /// <summary>
    /// Message ids use a long route constraint, not the int used for ids elsewhere in these
    /// controllers.
    /// </summary>
    [HttpPost("messages/{id:long}/retry"), EnableRateLimiting("sms-auth")]
    public async Task<IActionResult> Retry(long id, CancellationToken ct)
    {
        await _service.RetryAsync(id, ct);
        return NoContent();
    }

    /// <summary>
    /// The full template list is sent in one call, and an empty list is forwarded as is.
    /// </summary>
    [HttpPut("templates")]
    public async Task<IActionResult> Save(List<SmsTemplateSettingDto> settings, CancellationToken ct)
    {
        await _service.SaveAsync(settings, ct);
        return NoContent();
    }
}

/*
 * Gives users in the OWNER role their SMS usage figures, plus read and write access to the
 * reminder policy, all through SmsSetupService. The reads return 200 with the service result, and
 * saving the policy returns 204.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[Authorize(Roles = "OWNER")]
[ApiController]
[Route("api/sms/owner-usage")]
public sealed class SmsOwnerUsageController : ControllerBase
{
    private readonly SmsSetupService _service;
    public SmsOwnerUsageController(SmsSetupService service) => _service = service;

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
        => Ok(await _service.GetOwnerUsageAsync(ct));

    [HttpGet("reminders")]
    public async Task<IActionResult> GetReminders(CancellationToken ct)
        => Ok(await _service.GetReminderPolicyAsync(ct));

    [HttpPut("reminders")]
    public async Task<IActionResult> SaveReminders(SmsReminderPolicyDto request, CancellationToken ct)
    {
        await _service.SaveReminderPolicyAsync(request, ct);
        return NoContent();
    }
}

/*
 * Lets any authenticated user ask for an invoice reminder SMS, either by numeric invoice id or by
 * a GUID token. Both actions share the "sms-auth" rate limit and return the same fixed message
 * once the service call completes. That message says the reminder is queued and that delivery
 * still depends on an enabled provider and an approved template.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using POS.Infrastructure.Messaging;

namespace POS.Api.Controllers;

[Authorize]
[ApiController]
[Route("api/sms/invoice")]
public sealed class SmsInvoiceReminderController : ControllerBase
{
    private readonly SmsSetupService _service;
    public SmsInvoiceReminderController(SmsSetupService service) => _service = service;

    /// <summary>
    /// The guid constraint keeps token paths apart from the int-id route below.
    /// </summary>
    [HttpPost("by-token/{token:guid}/reminder"), EnableRateLimiting("sms-auth")]
    public async Task<IActionResult> RemindByToken(Guid token, CancellationToken ct)
    {
        await _service.RemindInvoiceByTokenAsync(token, ct);
        return Ok(new { message = "Reminder queued. Delivery requires an enabled SMS provider and approved template." });
    }

    [HttpPost("{id:int}/reminder"), EnableRateLimiting("sms-auth")]
    public async Task<IActionResult> Remind(int id, CancellationToken ct)
    {
        await _service.RemindInvoiceAsync(id, ct);
        return Ok(new { message = "Reminder queued. Delivery requires an enabled SMS provider and approved template." });
    }
}

/*
 * Fronts IPaymentProviderService for provider connections, payment orders, manual confirmation and
 * inbound provider webhooks. Most actions hand their bound input straight to the service. The
 * webhook action alone reads the raw request body and headers itself and passes them on as plain
 * strings.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

/// <summary>
/// ApiController makes a failed model validation return 400 automatically and binds the complex DTO
/// parameters from the request body.
/// </summary>
[ApiController]
[Route("api/payment-providers")]
public sealed class PaymentProvidersController : ControllerBase
{
    private readonly IPaymentProviderService _service;
    public PaymentProvidersController(IPaymentProviderService service) => _service = service;

    [HttpGet("connections")]
    public async Task<IActionResult> Connections([FromQuery] int? clientTenantId, CancellationToken token)
        => Ok(await _service.GetConnectionsAsync(clientTenantId, token));

    [HttpPost("connections")]
    public async Task<IActionResult> SaveConnection(PaymentProviderConnectionSaveDto request, CancellationToken token)
    {
        await _service.SaveConnectionAsync(request, token);
        return NoContent();
    }

    [HttpPost("orders")]
    public async Task<IActionResult> CreateOrder(PaymentOrderCreateDto request, CancellationToken token)
        => Ok(await _service.CreateOrderAsync(request, token));

    /// <summary>
    /// Paging values default to page 1 and 20 rows and are forwarded without clamping, so any range
    /// checks happen in the service, if anywhere.
    /// </summary>
    [HttpGet("orders")]
    public async Task<IActionResult> Orders([FromQuery] int? clientTenantId, [FromQuery] int? outletId, [FromQuery] string? status, [FromQuery] int page = 1, [FromQuery] int pageSize = 20, CancellationToken token = default)
        => Ok(await _service.GetOrdersAsync(clientTenantId, outletId, status, page, pageSize, token));

    [HttpPost("orders/confirm")]
    public async Task<IActionResult> Confirm(PaymentManualConfirmationDto request, CancellationToken token)
    {
        await _service.ConfirmManuallyAsync(request, token);
        return NoContent();
    }

    /// <summary>
    /// Reachable without authentication. The body is capped at 1,000,000 bytes and read as UTF-8
    /// text instead of being model-bound, so the service receives the payload text as it arrived.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("webhooks/{provider}/{connectionId:int}")]
    [RequestSizeLimit(1_000_000)]
    public async Task<IActionResult> Webhook(string provider, int connectionId, CancellationToken token)
    {
        using var reader = new StreamReader(Request.Body, System.Text.Encoding.UTF8);
        var payload = await reader.ReadToEndAsync(token);
        // Tries each header name in the given order and keeps the first non-blank first value. If
        // none are present, the result is an empty string, never null. For example, when only
        // X-Request-Id is sent, eventId takes its value.
        string Header(params string[] names) => names.Select(n => Request.Headers[n].FirstOrDefault()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        var eventId = Header("X-GaldaNo-Event-Id", "X-Razorpay-Event-Id", "X-Webhook-Id", "X-Request-Id");
        var signature = Header("X-Webhook-Signature", "X-Razorpay-Signature", "X-Verify", "X-Paytm-Checksum", "X-Cashfree-Signature");
        await _service.ProcessWebhookAsync(provider, connectionId, eventId, signature, payload, token);
        return Ok(new { success = true });
    }
}

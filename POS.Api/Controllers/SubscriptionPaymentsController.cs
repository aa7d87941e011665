/*
 * Exposes subscription payment operations over HTTP, passing each action's inputs to
 * SubscriptionBillingService and turning its result or exception into a response. Most actions go
 * through Run, which returns 200 with the result and maps known exception types to 403, 400, 409
 * or 503 with an error body. Receipt and InvoicePdf return HTML and a PDF instead of JSON, so they
 * do their own narrower mapping. The portal link and the webhook need no sign-in; every other
 * action needs a signed-in caller in the OWNER or SuperAdmin role.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using POS.Infrastructure.Billing;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

/// <summary>
/// Every response from this controller carries no-store caching headers, so browsers and proxies do
/// not keep billing status, checkout details, receipts or invoices.
/// </summary>
[ApiController]
[Route("api/subscriptions/payments")]
[Authorize]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class SubscriptionPaymentsController : ControllerBase
{
    private readonly SubscriptionBillingService _billing;

    public SubscriptionPaymentsController(SubscriptionBillingService billing)
    {
        _billing = billing;
    }

    /// <summary>
    /// AllowAnonymous overrides the class-level Authorize, so the portal URL can be fetched before
    /// sign-in.
    /// </summary>
    [HttpGet("portal")]
    [AllowAnonymous]
    public IActionResult Portal()
    {
        return Ok(new SubscriptionPortalDto { Url = _billing.PublicPortalUrl });
    }

    [HttpGet]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> Status([FromQuery] int? clientTenantId, CancellationToken token)
    {
        return Run(async () => await _billing.StatusAsync(clientTenantId, token));
    }

    [HttpGet("locations/countries")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> Countries([FromQuery] int? clientTenantId, CancellationToken token)
    {
        return Run(async () => await _billing.CountriesAsync(clientTenantId, token));
    }

    [HttpGet("locations/states")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> States([FromQuery] string countryCode, [FromQuery] int? clientTenantId, CancellationToken token)
    {
        return Run(async () => await _billing.StatesAsync(countryCode, clientTenantId, token));
    }

    [HttpGet("locations/cities")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> Cities([FromQuery] string countryCode, [FromQuery] string stateCode, [FromQuery] int? clientTenantId, CancellationToken token)
    {
        return Run(async () => await _billing.CitiesAsync(countryCode, stateCode, clientTenantId, token));
    }

    [HttpGet("{id:guid}")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> GetCheckout(Guid id, [FromQuery] int? clientTenantId, CancellationToken token)
    {
        return Run(async () => await _billing.CheckoutAsync(id, clientTenantId, token));
    }

    [HttpPost("checkout")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> Checkout(SubscriptionCheckoutRequest request, CancellationToken token)
    {
        return Run(async () => await _billing.CreateAsync(request, token));
    }

    [HttpPost("confirm")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> Confirm(SubscriptionPaymentConfirmation request, CancellationToken token)
    {
        return Run(async () => await _billing.ConfirmAsync(request, token));
    }

    [HttpPost("reconcile")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> Reconcile(SubscriptionPaymentConfirmation request, CancellationToken token)
    {
        return Run(async () => await _billing.ReconcileAsync(request, token));
    }

    /// <summary>
    /// Only SuperAdmin may recover an order. Unlike the other actions, clientTenantId is a required
    /// int here, and orderId is bound from the request body as a JSON string.
    /// </summary>
    [HttpPost("{id:guid}/recover-order")]
    [Authorize(Roles = "SuperAdmin")]
    public Task<IActionResult> Recover(
        Guid id,
        [FromQuery] int clientTenantId,
        [FromBody] string orderId,
        CancellationToken token)
    {
        return Run(async () => await _billing.RecoverOrderAsync(id, clientTenantId, orderId, token));
    }

    [HttpPost("{id:guid}/cancel")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public Task<IActionResult> Cancel(Guid id, [FromQuery] int? clientTenantId, CancellationToken token)
    {
        // CancelAsync yields no value, so the lambda returns a small object with an ok flag to fit
        // Run's Func<Task<object?>>.
        return Run(async () =>
        {
            await _billing.CancelAsync(id, clientTenantId, token);
            return new
            {
                ok = true
            };
        });
    }

    [HttpPut("billing-profile")]
    [Authorize(Roles = "SuperAdmin")]
    public Task<IActionResult> SaveProfile(SubscriptionBillingProfile request, CancellationToken token)
    {
        return Run(async () => await _billing.SaveProfileAsync(request, token));
    }

    [HttpGet("{id:guid}/receipt")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public async Task<IActionResult> Receipt(Guid id, [FromQuery] int? clientTenantId, CancellationToken token)
    {
        // Handled inline instead of through Run because success returns HTML content, not an
        // object to serialize. Forbid here goes through the authentication scheme and sends no
        // error body. SQL and HTTP failures are not caught, so they propagate.
        try
        {
            var html = await _billing.ReceiptAsync(id, clientTenantId, token);
            return Content(html, "text/html", System.Text.Encoding.UTF8);
        }
        catch (UnauthorizedAccessException)
        {
            return Forbid();
        }
        catch (ArgumentException x)
        {
            return BadRequest(new
            {
                error = x.Message
            });
        }
        catch (InvalidOperationException x)
        {
            return Conflict(new
            {
                error = x.Message
            });
        }
    }

    [HttpGet("{id:guid}/invoice.pdf")]
    [Authorize(Roles = "OWNER,SuperAdmin")]
    public async Task<IActionResult> InvoicePdf(Guid id, [FromQuery] int? clientTenantId, CancellationToken token)
    {
        // Uses the same exception mapping as Receipt. The download name uses the id in N format:
        // 32 hex digits with no hyphens.
        try
        {
            var pdf = await _billing.ReceiptPdfAsync(id, clientTenantId, token);
            return File(pdf, "application/pdf", $"GaldaNo-invoice-{id:N}.pdf");
        }
        catch (UnauthorizedAccessException)
        {
            return Forbid();
        }
        catch (ArgumentException x)
        {
            return BadRequest(new
            {
                error = x.Message
            });
        }
        catch (InvalidOperationException x)
        {
            return Conflict(new
            {
                error = x.Message
            });
        }
    }

    /// <summary>
    /// Anonymous so it can be posted to without a user token. The body is capped at 256000 bytes
    /// and read as raw text. That exact text and the X-Razorpay-Signature header go to
    /// WebhookAsync, so the signature can be checked against the unaltered payload.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("razorpay/webhook")]
    [RequestSizeLimit(256000)]
    public Task<IActionResult> Webhook(CancellationToken token)
    {
        return Run(async () =>
        {
            using var reader = new StreamReader(Request.Body, System.Text.Encoding.UTF8);
            var body = await reader.ReadToEndAsync(token);
            await _billing.WebhookAsync(body, Request.Headers["X-Razorpay-Signature"].ToString(), token);
            return new { ok = true };
        });
    }
    /// <summary>
    /// Awaits the service call and returns its value as a 200 body. Exceptions are matched in
    /// order, so ArgumentException subclasses such as ArgumentNullException give 400 and
    /// InvalidOperationException subclasses give 409. Any exception type not listed is not caught
    /// here.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task<object?>> action)
    {
        try
        {
            return Ok(await action());
        }
        catch (UnauthorizedAccessException)
        {
            // Sends a fixed message instead of the exception's text, so the reason access was
            // refused is not returned.
            return StatusCode(StatusCodes.Status403Forbidden, new
            {
                error = "You cannot perform this subscription payment action."
            });
        }
        catch (ArgumentException x)
        {
            return BadRequest(new
            {
                error = x.Message
            });
        }
        catch (InvalidOperationException x)
        {
            return Conflict(new
            {
                error = x.Message
            });
        }
        catch (SqlException x) when (x.Number == 51441)
        {
            return Conflict(new
            {
                error = x.Message
            });
        }
        catch (HttpRequestException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new
            {
                error = "Razorpay verification is temporarily unavailable. Payment evidence is retained; check Payments before trying again."
            });
        }
    }
}

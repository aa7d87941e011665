/*
 * Runs customer link flows for repair estimates and custom orders. Staff publish, view and review
 * estimates and revoke or renew links. Anonymous customers open a link by code, request and verify
 * an SMS code, and then view details or accept or decline through calls that carry an access value
 * in the X-Customer-Access header. The service checks that value, and any rejection becomes a 401.
 * The OTP request and verify calls use the "sms-auth" rate limit, while the other public calls use
 * "public-document".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;
namespace POS.Api.Controllers;
[ApiController, Route("api/customer-links")]
public sealed class CustomerLinksController(CustomerLinkService service) : ControllerBase
{
    /// <summary>
    /// Sets no-store, no-referrer and noindex headers. Publish, Revoke and Renew do not call it
    /// because they return no body.
    /// </summary>
    void Protect()
    {
        Response.Headers.CacheControl="no-store";
        Response.Headers["Referrer-Policy"]="no-referrer";
        Response.Headers["X-Robots-Tag"]="noindex, nofollow, noarchive";
    }

    [Authorize, HttpGet("response-review/{token:guid}")]
    public async Task<IActionResult> Review(Guid token, CancellationToken ct)
    {
        Protect();
        return Ok(await service.ReviewEstimateResponsesAsync(token, ct));
    }

    [Authorize, HttpGet("estimate/{id:int}")]
    public async Task<IActionResult> Estimate(int id, CancellationToken ct)
    {
        Protect();
        return Ok(await service.StaffEstimateAsync(id, ct));
    }

    [Authorize, HttpPut("estimate/{id:int}")]
    public async Task<IActionResult> Publish(int id, CustomerRepairEstimateDto value, CancellationToken ct)
    {
        await service.PublishEstimateAsync(id, value, ct);
        return NoContent();
    }

    [AllowAnonymous, HttpPost("public/{code}/estimate-decision"), EnableRateLimiting("public-document")]
    public async Task<IActionResult> Decide(
        string code,
        CustomerEstimateDecisionDto request,
        CancellationToken ct)
    {
        Protect();
        // A missing access header reaches the service as an empty string, not null.
        var accepted = await service.DecideEstimateAsync(
            code,
            Request.Headers["X-Customer-Access"].ToString(),
            request,
            ct);
        // The service reports only accepted or not, and every refusal maps to 401.
        return accepted ? NoContent() : Unauthorized();
    }

    [AllowAnonymous, HttpGet("public/{code}"), EnableRateLimiting("public-document")]
    public async Task<IActionResult> Landing(string code, CancellationToken ct)
    { Protect(); var value = await service.LandingAsync(code, ct); return value is null ? NotFound() : Ok(value); }

    [AllowAnonymous, HttpPost("public/{code}/order-decision"), EnableRateLimiting("public-document")]
    public async Task<IActionResult> DecideOrder(string code, CustomOrderCustomerAction request, CancellationToken ct)
    {
        Protect();
        var accepted = await service.DecideOrderAsync(code, Request.Headers["X-Customer-Access"].ToString(), request, ct);
        return accepted ? NoContent() : Unauthorized();
    }

    [AllowAnonymous, HttpPost("public/{code}/otp"), EnableRateLimiting("sms-auth")]
    public async Task<IActionResult> RequestOtp(string code, CustomerLinkOtpRequestDto request, CancellationToken ct)
    { Protect(); return Ok(await service.RequestAsync(code, request, ct)); }

    [AllowAnonymous, HttpPost("public/{code}/verify"), EnableRateLimiting("sms-auth")]
    public async Task<IActionResult> Verify(string code, CustomerLinkVerifyDto request, CancellationToken ct)
    { Protect(); var grant = await service.VerifyAsync(code, request, ct); return grant is null ? Unauthorized() : Ok(grant); }

    [AllowAnonymous, HttpGet("public/{code}/details"), EnableRateLimiting("public-document")]
    public async Task<IActionResult> Details(string code, CancellationToken ct)
    { Protect(); var value = await service.DetailsAsync(code, Request.Headers["X-Customer-Access"].ToString(), ct); return value is null ? Unauthorized() : Ok(value); }

    [Authorize, HttpGet("manage/{tenant:int}")]
    public async Task<IActionResult> Managed(int tenant, CancellationToken ct)
    { Protect(); return Ok(await service.ManagedAsync(tenant, ct)); }

    [Authorize, HttpPost("manage/{code}/revoke")]
    public async Task<IActionResult> Revoke(string code, CancellationToken ct)
    { await service.ChangeAsync(code, true, ct); return NoContent(); }

    [Authorize, HttpPost("manage/{code}/renew")]
    public async Task<IActionResult> Renew(string code, CancellationToken ct)
    { await service.ChangeAsync(code, false, ct); return NoContent(); }
}

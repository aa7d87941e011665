/*
 * Serves subscription plans, the current subscription, its events and alerts, and plan or
 * subscription changes, each through a single call to IOwnerAdminService. Read endpoints need the
 * subscription.view permission policy. The catalog, plan save and subscription change endpoints
 * carry two Authorize attributes, and a caller must pass both: the SuperAdmin role and the
 * subscription.manage policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/subscriptions")]
public class SubscriptionsController : ControllerBase
{
    private readonly IOwnerAdminService _service;
    public SubscriptionsController(IOwnerAdminService service) { _service = service; }

    [Authorize(Policy = "permission:subscription.view")]
    [HttpGet("plans")]
    public async Task<IActionResult> GetPlans(CancellationToken cancellationToken)
    {
        var plans = await _service.GetSubscriptionPlansAsync(cancellationToken);
        return Ok(plans);
    }

    [Authorize(Roles = "SuperAdmin")]
    [Authorize(Policy = "permission:subscription.manage")]
    [HttpGet("plans/catalog")]
    public async Task<IActionResult> GetPlanCatalog(CancellationToken cancellationToken)
    {
        var catalog = await _service.GetSubscriptionPlanCatalogAsync(cancellationToken);
        return Ok(catalog);
    }

    [Authorize(Roles = "SuperAdmin")]
    [Authorize(Policy = "permission:subscription.manage")]
    [HttpPut("plans/{code}")]
    public async Task<IActionResult> SavePlan(string code, [FromBody] SubscriptionPlanDto request, CancellationToken cancellationToken)
    {
        // Codes are compared after trimming and ignoring case, so route "gold " with body "GOLD"
        // passes. A body with no code against a non-empty route code fails with 400 before
        // anything is saved.
        if (!string.Equals(code?.Trim(), request.Code?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest("The route plan code must match the plan being saved.");
        }

        var plan = await _service.SaveSubscriptionPlanAsync(request, cancellationToken);
        return Ok(plan);
    }

    [Authorize(Policy = "permission:subscription.view")]
    [HttpGet("current")]
    public async Task<IActionResult> GetCurrent([FromQuery] int? clientTenantId, CancellationToken cancellationToken)
    {
        var subscription = await _service.GetSubscriptionAsync(clientTenantId, cancellationToken);
        return Ok(subscription);
    }

    /// <summary>
    /// Needs only a signed-in user, not the view permission. It always passes a null tenant id, so
    /// callers cannot choose a tenant through this endpoint.
    /// </summary>
    [HttpGet("notice")]
    public async Task<IActionResult> GetNotice(CancellationToken cancellationToken)
    {
        var subscription = await _service.GetSubscriptionAsync(null, cancellationToken);
        return Ok(subscription);
    }

    [Authorize(Policy = "permission:subscription.view")]
    [HttpGet("events")]
    public async Task<IActionResult> GetEvents([FromQuery] int? clientTenantId, CancellationToken cancellationToken)
    {
        var events = await _service.GetSubscriptionEventsAsync(clientTenantId, cancellationToken);
        return Ok(events);
    }

    [Authorize(Policy = "permission:subscription.view")]
    [HttpGet("alerts")]
    public async Task<IActionResult> GetAlerts([FromQuery] int? clientTenantId, CancellationToken cancellationToken)
    {
        var alerts = await _service.GetSubscriptionAlertsAsync(clientTenantId, cancellationToken);
        return Ok(alerts);
    }

    [Authorize(Policy = "permission:subscription.view")]
    [HttpPost("alerts/{alertId:long}/read")]
    public async Task<IActionResult> MarkAlertRead(long alertId, CancellationToken cancellationToken)
    {
        // Returns 204 with no body once the service has marked the alert. The long constraint
        // means non-numeric alert ids do not match this route.
        await _service.MarkSubscriptionAlertReadAsync(alertId, cancellationToken);
        return NoContent();
    }

    [Authorize(Roles = "SuperAdmin")]
    [Authorize(Policy = "permission:subscription.manage")]
    [HttpPost("change")]
    public async Task<IActionResult> Change([FromBody] SubscriptionChangeDto request, CancellationToken cancellationToken)
    {
        var subscription = await _service.ChangeSubscriptionAsync(request, cancellationToken);
        return Ok(subscription);
    }
}

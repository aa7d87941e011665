/*
 * Lets users in the SuperAdmin role read and save customer portal settings for a single tenant and
 * outlet pair, both taken from the route. Save returns 204 with no body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;
namespace POS.Api.Controllers;
[ApiController, Route("api/sms/portal/{tenant:int}/{outlet:int}"), Authorize(Roles = "SuperAdmin")]
public sealed class CustomerPortalSettingsController(CustomerPortalSettingsService service) : ControllerBase
{
    [HttpGet] public async Task<IActionResult> Get(int tenant, int outlet, CancellationToken ct) => Ok(await service.GetAsync(tenant, outlet, ct));
    [HttpPut] public async Task<IActionResult> Save(int tenant, int outlet, CustomerPortalSettingsDto value, CancellationToken ct) { await service.SaveAsync(tenant, outlet, value, ct); return NoContent(); }
}

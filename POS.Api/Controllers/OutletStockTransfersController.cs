/*
 * Exposes HTTP endpoints for moving stock between outlets, all requiring an authenticated user and
 * never cached. Only the outlet list is read straight from the database; every other action passes
 * its outlet id or request body to the transfer service and returns the service's result as is.
 * Dispatch and receive send back no body when they succeed.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/outlet-stock-transfers")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class OutletStockTransfersController(OutletStockTransferService service, PosDbContext db, ICurrentUserContext user) : ControllerBase
{
    [HttpGet("configuration/outlets")]
    public async Task<IActionResult> Outlets(CancellationToken ct)
    {
        // A super admin sees every outlet. Anyone else sees only outlets of their own tenant, and
        // within that only their assigned outlets, unless their assigned list is empty, in which
        // case every outlet of the tenant is returned.
        var rows = await db.Outlets
            .Where(x => (user.IsSuperAdmin || x.ClientTenantId == user.ClientTenantId) && (user.IsSuperAdmin || user.OutletIds.Count == 0 || user.OutletIds.Contains(x.Id)))
            .OrderBy(x => x.Name)
            .Select(x => new OutletStockOutletDto(x.Id, x.Name))
            .ToListAsync(ct);
        return Ok(rows);
    }

    [HttpGet("configuration/items")]
    public async Task<IActionResult> Items([FromQuery] int outletId, CancellationToken ct)
    {
        // If the query omits outletId, the integer binds as 0 and that value is passed on.
        var rows = await service.ChoicesAsync(outletId, ct);
        return Ok(rows);
    }

    [HttpPost("configuration/routes")]
    public async Task<IActionResult> CreateRoute(OutletStockRouteDto request, CancellationToken ct)
    {
        var route = await service.CreateRouteAsync(request, ct);
        return Ok(route);
    }

    [HttpGet("routes")]
    public async Task<IActionResult> Routes([FromQuery] int outletId, CancellationToken ct)
    {
        var routes = await service.RoutesAsync(outletId, ct);
        return Ok(routes);
    }

    [HttpGet]
    public async Task<IActionResult> Transfers([FromQuery] int outletId, CancellationToken ct, [FromQuery] int page = 1)
    {
        // When page is omitted, the first page is requested.
        var rows = await service.TransfersAsync(outletId, ct, page);
        return Ok(rows);
    }

    [HttpPost("dispatch")]
    public async Task<IActionResult> Dispatch(OutletStockDispatchRequest request, CancellationToken ct)
    {
        await service.DispatchAsync(request, ct);
        return NoContent();
    }

    [HttpPost("receive")]
    public async Task<IActionResult> Receive(OutletStockReceiptRequest request, CancellationToken ct)
    {
        await service.ReceiveAsync(request, ct);
        return NoContent();
    }
}

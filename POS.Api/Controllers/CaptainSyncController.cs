/*
 * Lets an unauthenticated waiter device turn an outlet sync code into the outlet and tenant
 * identifiers it needs to connect. The code is trimmed, checked for length and then matched
 * against active outlets only, ignoring case. The reply also echoes a server hint so the device
 * knows which host to use.
 */
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace POS.Api.Controllers;

/// <summary>
/// Resolves an outlet sync code to connection details for a waiter device.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/captain-sync")]
public sealed class CaptainSyncController : ControllerBase
{
    private readonly PosDbContext _dbContext;

    public CaptainSyncController(PosDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    [HttpPost]
    public async Task<IActionResult> Validate(CaptainSyncRequestDto request, CancellationToken cancellationToken)
    {
        var code = request.SyncCode.Trim();
        // The length check counts characters after trimming, so " ab1 " becomes "ab1" with three
        // characters and gets a 400 without touching the database.
        if (code.Length < 4)
        {
            return BadRequest(new { title = "Invalid sync code", detail = "Enter the outlet sync code shown in owner admin or POS outlet setup." });
        }

        var normalized = code.ToUpperInvariant();
        // Both sides are upper-cased, so "ab12" matches a stored "AB12". If several active outlets
        // share a code, the first row returned is used.
        var outlet = await _dbContext.Outlets.AsNoTracking()
            .Where(outlet => outlet.IsActive)
            .FirstOrDefaultAsync(outlet => outlet.CaptainSyncCode.ToUpper() == normalized, cancellationToken);

        if (outlet is null)
        {
            return NotFound(new { title = "Outlet not found", detail = "No active outlet was found for this sync code." });
        }

        return Ok(new CaptainSyncResultDto
        {
            OutletId = outlet.Id,
            ClientTenantId = outlet.ClientTenantId,
            OutletCode = outlet.Code,
            SyncCode = outlet.CaptainSyncCode,
            OutletName = outlet.Name,
            ServerHint = string.IsNullOrWhiteSpace(request.ServerHint) ? HttpContext.Request.Host.Host : request.ServerHint
        });
    }
}

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

/// <summary>
/// Serves the platform-wide maintenance status:
/// the status endpoint is readable by any signed-in (or anonymous) caller,
/// but only a super admin may publish or retract a window.
/// </summary>
[ApiController]
[Route("api/platform/maintenance")]
public sealed class PlatformMaintenanceController : ControllerBase
{
    /// <summary>
    /// Only the status read and save pass through this class; publishing rules live in the service.
    /// </summary>
    private readonly PlatformMaintenanceService _service;

    public PlatformMaintenanceController(PlatformMaintenanceService service)
    {
        _service = service;
    }

    /// <summary>
    /// Anonymous so the maintenance banner can be fetched before sign-in; only the save action
    /// below needs the SuperAdmin role.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("status")]
    public async Task<ActionResult<PlatformMaintenanceStatusDto>> GetStatus(CancellationToken cancellationToken)
    {
        var status = await _service.GetStatusAsync(cancellationToken);
        return Ok(status);
    }

    [Authorize(Roles = "SuperAdmin")]
    [HttpPut]
    public async Task<ActionResult<PlatformMaintenanceStatusDto>> Save(
        PlatformMaintenanceUpdateDto request, CancellationToken cancellationToken)
    {
        // Returns the status as it stands after the save, so the caller can refresh its banner
        // without a second request.
        var status = await _service.SaveAsync(request, cancellationToken);
        return Ok(status);
    }
}

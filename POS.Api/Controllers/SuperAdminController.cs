/*
 * Super-admin-only endpoints, gated by the class-level SuperAdmin role. They list client tenants,
 * read the platform fleet dashboard, and create or update a client through IOwnerAdminService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Api.Controllers;

[ApiController]
[Authorize(Roles = "SuperAdmin")]
[Route("api/super-admin")]
public class SuperAdminController : ControllerBase
{
    private readonly IOwnerAdminService _service;
    public SuperAdminController(IOwnerAdminService service) { _service = service; }

    [HttpGet("clients")]
    public async Task<IActionResult> GetClients(CancellationToken cancellationToken)
    {
        var clients = await _service.GetClientsAsync(cancellationToken);
        return Ok(clients);
    }

    [HttpGet("fleet")]
    public async Task<IActionResult> GetFleet(CancellationToken cancellationToken)
    {
        var dashboard = await _service.GetPlatformFleetAsync(cancellationToken);
        return Ok(dashboard);
    }

    [HttpPost("clients")]
    public async Task<IActionResult> SaveClient([FromBody] ClientTenantUpsertDto request, CancellationToken cancellationToken)
    {
        // Only BusinessRuleException becomes a 400 ProblemDetails carrying the rule's message; any
        // other failure from SaveClientAsync is not caught here.
        try
        {
            var client = await _service.SaveClientAsync(request, cancellationToken);
            return Ok(client);
        }
        catch (BusinessRuleException ex)
        {
            return BadRequest(new ProblemDetails
            {
                Title = "Client validation failed",
                Detail = ex.Message,
                Status = StatusCodes.Status400BadRequest
            });
        }
    }
}

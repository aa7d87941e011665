/*
 * Returns the dashboard summary from the injected service on a single GET that is marked not to be
 * cached. The controller adds no authorization attribute or outlet scoping of its own and passes
 * only the cancellation token through.
 */
using POS.Application.Interfaces.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/dashboard")]
public class DashboardController : ControllerBase
{
    private readonly IDashboardService _service;

    public DashboardController(IDashboardService service)
    {
        _service = service;
    }

    [HttpGet]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        var response = await _service.GetSummaryAsync(cancellationToken);
        return Ok(response);
    }
}

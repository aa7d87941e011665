using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Infrastructure.Data;

namespace POS.Api.Health;

/// <summary>
/// Tells a Hub that is about to enroll whether this API runs on the Production or the Test
/// database, so that the two are never mixed.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("health/version")]
public sealed class HealthVersionController(IPosDatabaseEnvironment databaseEnvironment) : ControllerBase
{
    [HttpGet]
    public IActionResult Get() => Ok(new
    {
        Environment = databaseEnvironment.Name,
        Version = typeof(HealthVersionController).Assembly.GetName().Version?.ToString() ?? string.Empty
    });
}

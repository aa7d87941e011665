/*
 * Exposes shift operations over HTTP under api/shifts by passing each request to one of two
 * injected services. IShiftService handles opening, closing and reading shifts per outlet, and
 * IShiftRosterService handles weekly roster templates, assignments, publishing and enforcement
 * settings. The actions keep no state of their own. Each forwards its bound query, route or body
 * values with the request's cancellation token, then wraps the result in 200 OK, or returns 204 No
 * Content where the service call gives nothing back. Only GetById maps a service result to another
 * status.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/shifts")]
public class ShiftsController : ControllerBase
{
    private readonly IShiftService _service;
    private readonly IShiftRosterService _rosterService;
    /// <summary>
    /// Both services come from dependency injection and are set only here, so every action works on
    /// the same pair for the life of the controller.
    /// </summary>
    public ShiftsController(IShiftService service, IShiftRosterService rosterService)
    {
        _service = service;
        _rosterService = rosterService;
    }
    [HttpGet("current")]
    public async Task<IActionResult> GetCurrent([FromQuery] int outletId, CancellationToken cancellationToken)
        => Ok(await _service.GetCurrentAsync(outletId, cancellationToken));

    /// <summary>
    /// When the query omits take, it defaults to 50. The value is forwarded unchanged, so any upper
    /// or lower bound on it is left to the service.
    /// </summary>
    [HttpGet("history")]
    public async Task<IActionResult> GetHistory([FromQuery] int outletId, [FromQuery] int take = 50, CancellationToken cancellationToken = default)
        => Ok(await _service.GetHistoryAsync(outletId, take, cancellationToken));

    /// <summary>
    /// The int constraint means a non-numeric id never reaches this action. A numeric id whose
    /// shift the service returns as null gets 404 instead of an empty 200.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id, CancellationToken cancellationToken)
    {
        var shift = await _service.GetByIdAsync(id, cancellationToken);
        return shift is null ? NotFound() : Ok(shift);
    }

    [HttpPost("open")]
    public async Task<IActionResult> Open([FromBody] OpenShiftDto request, CancellationToken cancellationToken)
        => Ok(await _service.OpenAsync(request, cancellationToken));

    [HttpPost("close")]
    public async Task<IActionResult> Close([FromBody] CloseShiftDto request, CancellationToken cancellationToken)
        => Ok(await _service.CloseAsync(request, cancellationToken));

    /// <summary>
    /// weekStart is bound from the query string as given and is not shifted to any week boundary
    /// here.
    /// </summary>
    [HttpGet("roster")]
    public async Task<IActionResult> GetRoster([FromQuery] int outletId, [FromQuery] DateTime weekStart, CancellationToken cancellationToken)
        => Ok(await _rosterService.GetWeekAsync(outletId, weekStart, cancellationToken));

    [HttpPost("roster/templates")]
    public async Task<IActionResult> SaveTemplate([FromBody] ShiftTemplateDto request, CancellationToken cancellationToken)
        => Ok(await _rosterService.SaveTemplateAsync(request, cancellationToken));

    [HttpDelete("roster/templates/{id:int}")]
    public async Task<IActionResult> DeleteTemplate(int id, CancellationToken cancellationToken)
    {
        await _rosterService.DeleteTemplateAsync(id, cancellationToken);
        return NoContent();
    }

    [HttpPost("roster/assignments")]
    public async Task<IActionResult> SaveAssignment([FromBody] ShiftAssignmentUpsertDto request, CancellationToken cancellationToken)
        => Ok(await _rosterService.SaveAssignmentAsync(request, cancellationToken));

    /// <summary>
    /// The whole batch goes to the service in one call, whereas the single-assignment route above
    /// sends one item per request.
    /// </summary>
    [HttpPost("roster/assignments/bulk")]
    public async Task<IActionResult> SaveAssignments([FromBody] ShiftAssignmentBulkUpsertDto request, CancellationToken cancellationToken)
        => Ok(await _rosterService.SaveAssignmentsAsync(request, cancellationToken));

    [HttpPost("roster/publish")]
    public async Task<IActionResult> PublishRoster([FromBody] ShiftRosterPublishDto request, CancellationToken cancellationToken)
    {
        await _rosterService.PublishWeekAsync(request, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Although the verb is DELETE, this calls a cancel operation. The reason is optional and
    /// arrives as an empty string when the query leaves it out.
    /// </summary>
    [HttpDelete("roster/assignments/{id:int}")]
    public async Task<IActionResult> CancelAssignment(int id, [FromQuery] string reason = "", CancellationToken cancellationToken = default)
    {
        await _rosterService.CancelAssignmentAsync(id, reason, cancellationToken);
        return NoContent();
    }

    [HttpPost("roster/enforcement")]
    public async Task<IActionResult> SaveEnforcement([FromBody] ShiftRosterEnforcementDto request, CancellationToken cancellationToken)
    {
        await _rosterService.SaveEnforcementAsync(request, cancellationToken);
        return NoContent();
    }
}

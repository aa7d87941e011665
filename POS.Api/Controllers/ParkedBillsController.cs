/*
 * Exposes parked bills over HTTP as a thin pass-through to IParkedBillService. It can list by
 * outlet, create, update, recall and delete. Each action makes one service call and returns the
 * result as 200, except delete, which returns 204.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/parked-bills")]
public class ParkedBillsController : ControllerBase
{
    private readonly IParkedBillService _service;

    public ParkedBillsController(IParkedBillService service) => _service = service;

    /// <summary>
    /// A missing outletId query value binds to 0, and the 0 is passed to the service unchanged.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] int outletId, CancellationToken cancellationToken)
        => Ok(await _service.GetAllAsync(outletId, cancellationToken));

    [HttpPost]
    public async Task<IActionResult> Create(UpsertParkedBillDto request, CancellationToken cancellationToken)
        => Ok(await _service.CreateAsync(request, cancellationToken));

    /// <summary>
    /// The guid route constraint means a non-guid id matches no route, so the request gets 404 and
    /// never reaches the service; Recall and Delete behave the same way.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, UpsertParkedBillDto request, CancellationToken cancellationToken)
        => Ok(await _service.UpdateAsync(id, request, cancellationToken));

    [HttpPost("{id:guid}/recall")]
    public async Task<IActionResult> Recall(Guid id, CancellationToken cancellationToken)
        => Ok(await _service.RecallAsync(id, cancellationToken));

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        await _service.DeleteAsync(id, cancellationToken);
        return NoContent();
    }
}

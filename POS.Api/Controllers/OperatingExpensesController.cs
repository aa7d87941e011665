/*
 * Exposes listing, lookup, save and delete of operating expenses under api/operating-expenses.
 * Every action delegates to IOperatingExpenseService and maps its result to 200, 204 or 404.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/operating-expenses")]
public class OperatingExpensesController(IOperatingExpenseService service) : Microsoft.AspNetCore.Mvc.ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] int? outletId, [FromQuery] string category = "",
        [FromQuery] string search = "", [FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null,
        [FromQuery] int take = 250, [FromQuery] int pageNumber = 1, [FromQuery] int pageSize = 10, CancellationToken cancellationToken = default)
    {
        // The query values are packed into one OperatingExpenseFilterDto. Defaults are an empty
        // category and search, no date bounds, Take 250, and page 1 with 10 rows. Nothing is
        // checked here before the DTO goes to the service.
        var result = await service.GetAsync(new OperatingExpenseFilterDto { OutletId = outletId, Category = category, Search = search, FromDate = fromDate, ToDate = toDate, Take = take, PageNumber = pageNumber, PageSize = pageSize }, cancellationToken);
        return Ok(result);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id, CancellationToken cancellationToken)
        => await service.GetByIdAsync(id, cancellationToken) is { } expense ? Ok(expense) : NotFound();

    [HttpPost]
    public async Task<IActionResult> Save(OperatingExpenseUpsertDto request, CancellationToken cancellationToken)
    {
        var result = await service.SaveAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        // Answers 204 with no body once deletion completes. Errors from the service propagate
        // unchanged.
        await service.DeleteAsync(id, cancellationToken);
        return NoContent();
    }
}

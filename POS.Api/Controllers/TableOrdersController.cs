/*
 * Drives table and external orders through ITableOrderService. A table order is opened, saved and
 * closed by table code with an optional outlet id, while external orders are listed, accepted,
 * rejected or marked food-ready. Accept and reject each exist twice, once addressed by table code
 * and once by numeric order id, and the two call different service overloads.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/table-orders")]
public class TableOrdersController : ControllerBase
{
    private readonly ITableOrderService _service;
    public TableOrdersController(ITableOrderService service) { _service = service; }

    [HttpGet]
    public async Task<IActionResult> GetTables(CancellationToken cancellationToken)
    {
        var tables = await _service.GetTablesAsync(cancellationToken);
        return Ok(tables);
    }

    [HttpGet("external")]
    public async Task<IActionResult> GetExternal([FromQuery] string status, [FromQuery] int take = 200, CancellationToken cancellationToken = default)
    {
        var orders = await _service.GetExternalOrdersAsync(status ?? string.Empty, take, cancellationToken);
        return Ok(orders);
    }

    /// <summary>
    /// The service's token is returned wrapped in SeriesTokenDto. The outletId must be an integer
    /// or the route does not match.
    /// </summary>
    [HttpPost("kot-token/{outletId:int}")]
    public async Task<IActionResult> GetNextKotToken(int outletId, CancellationToken cancellationToken)
    {
        var token = await _service.GetNextKotTokenAsync(outletId, cancellationToken);
        return Ok(new SeriesTokenDto { Token = token });
    }

    [HttpPost("{tableCode}/open")]
    public async Task<IActionResult> Open(string tableCode, [FromQuery] int? outletId, CancellationToken cancellationToken)
    {
        var order = await _service.OpenAsync(tableCode, outletId, cancellationToken);
        return Ok(order);
    }

    /// <summary>
    /// The table code comes from the route and the order contents from the body; the order the
    /// service returns is sent back to the caller.
    /// </summary>
    [HttpPut("{tableCode}")]
    public async Task<IActionResult> Save(string tableCode, [FromQuery] int? outletId, [FromBody] UpsertTableOrderDto request, CancellationToken cancellationToken)
    {
        var order = await _service.SaveAsync(tableCode, request, outletId, cancellationToken);
        return Ok(order);
    }

    [HttpPost("{tableCode}/accept-external")]
    public async Task<IActionResult> AcceptExternal(string tableCode, CancellationToken cancellationToken)
    {
        var order = await _service.AcceptExternalAsync(tableCode, cancellationToken);
        return Ok(order);
    }

    /// <summary>
    /// The int constraint keeps these order-id routes apart from table codes, so a non-numeric id
    /// matches no route instead of reaching the service.
    /// </summary>
    [HttpPost("external/{orderId:int}/accept")]
    public async Task<IActionResult> AcceptExternalById(int orderId, CancellationToken cancellationToken)
    {
        var order = await _service.AcceptExternalAsync(orderId, cancellationToken);
        return Ok(order);
    }

    [HttpPost("{tableCode}/reject-external")]
    public async Task<IActionResult> RejectExternal(string tableCode, CancellationToken cancellationToken)
    {
        var order = await _service.RejectExternalAsync(tableCode, cancellationToken);
        return Ok(order);
    }

    [HttpPost("external/{orderId:int}/reject")]
    public async Task<IActionResult> RejectExternalById(int orderId, CancellationToken cancellationToken)
    {
        var order = await _service.RejectExternalAsync(orderId, cancellationToken);
        return Ok(order);
    }

    [HttpPost("external/{orderId:int}/food-ready")]
    public async Task<IActionResult> MarkExternalFoodReady(int orderId, CancellationToken cancellationToken)
    {
        var order = await _service.MarkExternalFoodReadyAsync(orderId, cancellationToken);
        return Ok(order);
    }

    /// <summary>
    /// Returns 204 with no body once the service has closed the table.
    /// </summary>
    [HttpPost("{tableCode}/close")]
    public async Task<IActionResult> Close(string tableCode, [FromQuery] int? outletId, CancellationToken cancellationToken)
    {
        await _service.CloseAsync(tableCode, outletId, cancellationToken);
        return NoContent();
    }
}

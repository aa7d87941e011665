/*
 * Serves stock reads and stock changes under api/inventory, passing each request straight to
 * IInventoryService with the request's cancellation token. The reads (overview, valuation, ageing,
 * reorder suggestions, ledger, item search and audit) return 200 with the service's data. The
 * adjust, transfer, tax-map and availability posts return 204 with no body once the service call
 * finishes. Neither the class nor any action carries an Authorize attribute.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/inventory")]
public class InventoryController : ControllerBase
{
    private readonly IInventoryService _service;

    public InventoryController(IInventoryService service) => _service = service;

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        var overview = await _service.GetOverviewAsync(cancellationToken);
        return Ok(overview);
    }

    [HttpGet("valuation")]
    public async Task<IActionResult> GetValuation(CancellationToken cancellationToken)
    {
        var valuation = await _service.GetValuationAsync(cancellationToken);
        return Ok(valuation);
    }

    [HttpGet("ageing")]
    public async Task<IActionResult> GetAgeing(CancellationToken cancellationToken)
    {
        var ageing = await _service.GetAgeingAsync(cancellationToken);
        return Ok(ageing);
    }

    [HttpGet("reorder")]
    public async Task<IActionResult> GetReorderSuggestions(CancellationToken cancellationToken)
    {
        var reorder = await _service.GetReorderSuggestionsAsync(cancellationToken);
        return Ok(reorder);
    }

    [HttpGet("ledger")]
    public async Task<IActionResult> GetLedger(
        [FromQuery] int productId,
        [FromQuery] int? productVariantId,
        [FromQuery] int? outletId,
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate,
        [FromQuery] int take = 200,
        CancellationToken cancellationToken = default)
    {
        // Ledger filters pass through as bound. productId is a non-nullable int, so an absent
        // query value reaches the service as 0, while variant, outlet and dates stay null when
        // left out, and take defaults to 200.
        var lines = await _service.GetLedgerAsync(new StockLedgerFilterDto
        {
            ProductId = productId,
            ProductVariantId = productVariantId,
            OutletId = outletId,
            FromDate = fromDate,
            ToDate = toDate,
            Take = take
        }, cancellationToken);

        return Ok(lines);
    }

    [HttpGet("items/search")]
    public async Task<IActionResult> SearchItems(
        [FromQuery] int outletId,
        [FromQuery] string search = "",
        CancellationToken cancellationToken = default)
    {
        // outletId is likewise a plain int, so omitting it searches with outlet 0; search defaults
        // to an empty string, whose handling is up to the service.
        var items = await _service.SearchItemsAsync(outletId, search, cancellationToken);
        return Ok(items);
    }

    [HttpGet("audit")]
    public async Task<IActionResult> GetAudit([FromQuery] int take = 100, CancellationToken cancellationToken = default)
    {
        // take defaults to 100 and is forwarded without bounds checking.
        var audit = await _service.GetAuditAsync(take, cancellationToken);
        return Ok(audit);
    }

    [HttpPost("adjust")]
    public async Task<IActionResult> Adjust([FromBody] InventoryAdjustmentDto request, CancellationToken cancellationToken)
    {
        // Returns 204 because the service call yields no value; exceptions it throws are not
        // caught here.
        await _service.AdjustStockAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("transfer")]
    public async Task<IActionResult> Transfer([FromBody] InventoryTransferDto request, CancellationToken cancellationToken)
    {
        await _service.TransferStockAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("tax-map")]
    public async Task<IActionResult> MapTax([FromBody] InventoryTaxMappingDto request, CancellationToken cancellationToken)
    {
        await _service.MapTaxAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("availability")]
    public async Task<IActionResult> SetAvailability([FromBody] InventoryAvailabilityDto request, CancellationToken cancellationToken)
    {
        await _service.SetAvailabilityAsync(request, cancellationToken);
        return NoContent();
    }
}

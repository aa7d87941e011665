/*
 * Exposes purchase orders under api/purchase-orders as thin pass-throughs to
 * IPurchaseOrderService. The actions list recent orders, read one order, create an order from a
 * reorder request, and cancel an order. A single-order read returns 404 when the service returns
 * null, and cancel returns 204 with no body.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/purchase-orders")]
public class PurchaseOrdersController(IPurchaseOrderService service) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetRecent(CancellationToken cancellationToken)
        => Ok(await service.GetRecentAsync(cancellationToken));

    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken cancellationToken)
    {
        var item = await service.GetAsync(id, cancellationToken);
        return item is null ? NotFound() : Ok(item);
    }

    /// <summary>
    /// The reorder request body is forwarded untouched, and the service's result is returned with
    /// 200.
    /// </summary>
    [HttpPost("from-reorder")]
    public async Task<IActionResult> CreateFromReorder(PurchaseOrderCreateFromReorderDto request, CancellationToken cancellationToken)
        => Ok(await service.CreateFromReorderAsync(request, cancellationToken));

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id, CancellationToken cancellationToken)
    {
        await service.CancelAsync(id, cancellationToken);
        return NoContent();
    }
}

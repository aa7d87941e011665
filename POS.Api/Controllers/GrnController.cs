/*
 * Serves supplier maintenance, goods-received notes and purchase returns under api/grn. Each
 * action binds its route, query or body input, awaits one IGrnService call with the request's
 * cancellation token, and wraps the result. A GRN moves through separate endpoints: save as draft,
 * submit for approval, approve by id, and complete. The draft, submit and complete steps all take
 * the same GrnUpsertDto. Lookups that come back null become 404, supplier deletion answers 204,
 * and other successful calls return 200 with the service's result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/grn")]
public class GrnController : ControllerBase
{
    /// <summary>
    /// Injected service that holds the GRN, supplier and return logic; the controller keeps no
    /// state of its own.
    /// </summary>
    private readonly IGrnService _service;

    public GrnController(IGrnService service) => _service = service;

    [HttpGet("suppliers")]
    public async Task<IActionResult> GetSuppliers([FromQuery] int? outletId, CancellationToken cancellationToken)
    {
        // A missing outletId arrives as null and is forwarded unchanged; the controller applies no
        // default outlet.
        var suppliers = await _service.GetSuppliersAsync(outletId, cancellationToken);
        return Ok(suppliers);
    }

    /// <summary>
    /// Saving and deleting suppliers share one permission policy, so a caller allowed to save can
    /// also delete.
    /// </summary>
    [HttpPost("suppliers")]
    [Authorize(Policy = "permission:masters.suppliers.manage")]
    public async Task<IActionResult> SaveSupplier([FromBody] SupplierUpsertDto request, CancellationToken cancellationToken)
    {
        var supplier = await _service.SaveSupplierAsync(request, cancellationToken);
        return Ok(supplier);
    }

    /// <summary>
    /// The int constraint keeps this route from matching non-numeric ids, so such requests never
    /// reach the action.
    /// </summary>
    [HttpDelete("suppliers/{id:int}")]
    [Authorize(Policy = "permission:masters.suppliers.manage")]
    public async Task<IActionResult> DeleteSupplier(int id, CancellationToken cancellationToken)
    {
        await _service.DeleteSupplierAsync(id, cancellationToken);
        return NoContent();
    }

    [HttpGet]
    public async Task<IActionResult> GetGrns(
        [FromQuery] int? outletId,
        [FromQuery] string status = "",
        [FromQuery] string search = "",
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] int take = 100,
        CancellationToken cancellationToken = default)
    {
        // Query values go into the filter as bound: status and search default to empty strings and
        // take to 100, with no clamping here, so any limit on take is left to the service.
        var grns = await _service.GetGrnsAsync(new GrnFilterDto
        {
            OutletId = outletId,
            Status = status,
            Search = search,
            FromDate = fromDate,
            ToDate = toDate,
            Take = take
        }, cancellationToken);

        return Ok(grns);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetGrn(int id, CancellationToken cancellationToken)
    {
        var grn = await _service.GetGrnAsync(id, cancellationToken);
        // A null result becomes 404 rather than an empty 200 body.
        return grn is null ? NotFound() : Ok(grn);
    }

    [HttpGet("purchase-returns")]
    public async Task<IActionResult> GetPurchaseReturns(
        [FromQuery] int? outletId,
        [FromQuery] int? supplierId,
        [FromQuery] string search = "",
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] int take = 100,
        CancellationToken cancellationToken = default)
    {
        var returns = await _service.GetPurchaseReturnsAsync(new PurchaseReturnFilterDto
        {
            OutletId = outletId,
            SupplierId = supplierId,
            Search = search,
            FromDate = fromDate,
            ToDate = toDate,
            Take = take
        }, cancellationToken);

        return Ok(returns);
    }

    [HttpGet("purchase-returns/{id:int}")]
    public async Task<IActionResult> GetPurchaseReturn(int id, CancellationToken cancellationToken)
    {
        var purchaseReturn = await _service.GetPurchaseReturnAsync(id, cancellationToken);
        return purchaseReturn is null ? NotFound() : Ok(purchaseReturn);
    }

    [HttpPost("draft")]
    [Authorize(Policy = "permission:grn.receive")]
    public async Task<IActionResult> SaveDraft([FromBody] GrnUpsertDto request, CancellationToken cancellationToken)
    {
        var grn = await _service.SaveDraftAsync(request, cancellationToken);
        return Ok(grn);
    }

    /// <summary>
    /// Submit takes the same upsert body as draft and complete and needs the same receive
    /// permission.
    /// </summary>
    [HttpPost("submit")]
    [Authorize(Policy = "permission:grn.receive")]
    public async Task<IActionResult> Submit([FromBody] GrnUpsertDto request, CancellationToken cancellationToken)
    {
        var grn = await _service.SubmitForApprovalAsync(request, cancellationToken);
        return Ok(grn);
    }

    /// <summary>
    /// Carries a bare Authorize, so no named permission policy applies at this action.
    /// </summary>
    [HttpPost("{id:int}/approve")]
    [Authorize]
    public async Task<IActionResult> Approve(
        int id,
        CancellationToken cancellationToken,
        [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] GrnApprovalRequestDto? request = null)
    {
        // EmptyBodyBehavior.Allow lets the body be empty, in which case request is null and a null
        // ExpectedUpdatedAt is passed on; the token sits before the optional parameter because
        // optional parameters must come last.
        var grn = await _service.ApproveAsync(id, cancellationToken, request?.ExpectedUpdatedAt);
        return Ok(grn);
    }

    [HttpPost("complete")]
    [Authorize(Policy = "permission:grn.receive")]
    public async Task<IActionResult> Complete([FromBody] GrnUpsertDto request, CancellationToken cancellationToken)
    {
        var grn = await _service.CompleteAsync(request, cancellationToken);
        return Ok(grn);
    }

    [HttpPost("purchase-return")]
    [Authorize(Policy = "permission:grn.return")]
    public async Task<IActionResult> CreatePurchaseReturn([FromBody] PurchaseReturnCreateDto request, CancellationToken cancellationToken)
    {
        var purchaseReturn = await _service.CreatePurchaseReturnAsync(request, cancellationToken);
        return Ok(purchaseReturn);
    }
}

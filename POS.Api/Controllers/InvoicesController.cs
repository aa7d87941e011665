/*
 * Handles invoice creation, lookup, reporting and payment collection under api/invoices, each
 * action forwarding its input to IInvoiceService and returning the result. A counter checkout can
 * be priced through the quote endpoint and billed through the create endpoint, both under the
 * bill-create permission. Payments are collected separately against an invoice id. A lookup by id
 * returns 404 when the service finds nothing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/invoices")]
public class InvoicesController : ControllerBase
{
    private readonly IInvoiceService _service;

    public InvoicesController(IInvoiceService service) => _service = service;

    [HttpPost("counter-checkout-quote")]
    [Authorize(Policy = "permission:pos.bill.create")]
    public async Task<IActionResult> CounterCheckoutQuote([FromBody] CounterCheckoutQuoteRequest request, CancellationToken cancellationToken)
    {
        // Quoting sits behind the same permission as creating a bill, so any caller who can bill
        // can also request a quote.
        var quote = await _service.QuoteCounterCheckoutAsync(request, cancellationToken);
        return Ok(quote);
    }

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken cancellationToken)
    {
        var invoices = await _service.GetAllAsync(cancellationToken);
        return Ok(invoices);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id, CancellationToken cancellationToken)
    {
        var invoice = await _service.GetByIdAsync(id, cancellationToken);
        return invoice is null ? NotFound() : Ok(invoice);
    }

    [HttpGet("shift/{shiftId:int}")]
    public async Task<IActionResult> GetByShift(int shiftId, CancellationToken cancellationToken)
    {
        var invoices = await _service.GetByShiftAsync(shiftId, cancellationToken);
        return Ok(invoices);
    }

    [HttpGet("reports/sales")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    [Authorize(Policy = "permission:reports.sales.view")]
    public async Task<IActionResult> GetSalesReport([FromQuery] SalesReportRequestDto request, CancellationToken cancellationToken)
    {
        // ResponseCache with NoStore and location None marks the report response so browsers and
        // proxies keep no copy, and each request reaches the service.
        var report = await _service.GetSalesReportAsync(request, cancellationToken);
        return Ok(report);
    }

    [HttpGet("reports/profit-loss")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    [Authorize(Policy = "permission:reports.sales.view")]
    public async Task<IActionResult> GetProfitLossReport([FromQuery] SalesReportRequestDto request, CancellationToken cancellationToken)
    {
        // Profit and loss reuses the sales report request type, permission and caching rule.
        var report = await _service.GetProfitLossReportAsync(request, cancellationToken);
        return Ok(report);
    }

    [HttpPost]
    [Authorize(Policy = "permission:pos.bill.create")]
    public async Task<IActionResult> Create([FromBody] CreateInvoiceDto request, CancellationToken cancellationToken)
    {
        var invoice = await _service.CreateAsync(request, cancellationToken);
        return Ok(invoice);
    }

    [HttpGet("accounting-readiness")]
    [Authorize(Policy = "permission:pos.bill.create")]
    public async Task<IActionResult> AccountingReadiness(
        [FromQuery] int outletId,
        [FromQuery] DateTime invoiceDate,
        [FromQuery] string paymentMethods,
        CancellationToken cancellationToken)
    {
        // paymentMethods arrives as one raw query string and is handed over as is; the controller
        // does not split it into separate methods.
        var readiness = await _service.GetAccountingReadinessAsync(outletId, invoiceDate, paymentMethods, cancellationToken);
        return Ok(readiness);
    }

    [HttpPost("{id:int}/payments")]
    [Authorize(Policy = "permission:pos.payment.collect")]
    public async Task<IActionResult> CollectPayment(int id, [FromBody] CollectInvoicePaymentDto request, CancellationToken cancellationToken)
    {
        // The invoice id comes from the route and the payment details from the body, and the
        // invoice the service returns is sent back with 200.
        var invoice = await _service.CollectPaymentAsync(id, request, cancellationToken);
        return Ok(invoice);
    }
}

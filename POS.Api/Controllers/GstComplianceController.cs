/*
 * Exposes GST compliance operations under api/gst-compliance: listing periods, transitioning a
 * period, saving document compliance details and importing GSTR-2B data, each a single
 * IGstComplianceService call whose result returns with 200. Reading periods needs the reports view
 * permission, transition and document save need config manage, and the import needs reconcile.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/gst-compliance")]
public sealed class GstComplianceController : ControllerBase
{
    private readonly IGstComplianceService _service;

    public GstComplianceController(IGstComplianceService service) => _service = service;

    [HttpGet("periods")]
    [Authorize(Policy = "permission:gst.reports.view")]
    public async Task<IActionResult> Periods(CancellationToken token)
    {
        var periods = await _service.GetPeriodsAsync(token);
        return Ok(periods);
    }

    [HttpPost("periods/transition")]
    [Authorize(Policy = "permission:gst.config.manage")]
    public async Task<IActionResult> Transition([FromBody] GstPeriodTransitionDto request, CancellationToken token)
    {
        // The outcome of the transition is decided by the service; the controller returns whatever
        // period it gives back.
        var period = await _service.TransitionPeriodAsync(request, token);
        return Ok(period);
    }

    [HttpPut("documents")]
    [Authorize(Policy = "permission:gst.config.manage")]
    public async Task<IActionResult> SaveDocument([FromBody] GstDocumentComplianceDto request, CancellationToken token)
    {
        var invoice = await _service.SaveDocumentComplianceAsync(request, token);
        return Ok(invoice);
    }

    [HttpPost("gstr2b/import")]
    [Authorize(Policy = "permission:gst.reconcile")]
    public async Task<IActionResult> ImportGstr2b([FromBody] Gstr2bImportDto request, CancellationToken token)
    {
        var result = await _service.ImportGstr2bAsync(request, token);
        return Ok(result);
    }
}

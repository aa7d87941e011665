/*
 * Exposes jobsheet operations under api/jobsheets. Each action forwards its route, query and body
 * values to the injected IJobsheetService and turns the result into a 200, 204 or 404 response.
 * Many actions also give the service a base URL from the BaseUrl property, which prefers the
 * configured SMS public base URL and otherwise falls back to the origin of the current request.
 * Every response is marked so that no cache stores it, and the public status lookup by GUID is the
 * one action opened to anonymous callers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/jobsheets")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class JobsheetsController(IJobsheetService service, Microsoft.Extensions.Options.IOptions<SmsOptions> smsOptions, Microsoft.Extensions.Hosting.IHostEnvironment environment) : Microsoft.AspNetCore.Mvc.ControllerBase
{
    /// <summary>
    /// Evaluated again on each access, so it reads the current options and request. When
    /// PublicBaseUrl is set, the value comes from SmsShortLinks.PublicUrl with the hosting
    /// environment, and any trailing slash is trimmed. Otherwise it is the request scheme, "://",
    /// host and path base joined together.
    /// </summary>
    private string BaseUrl => !string.IsNullOrWhiteSpace(smsOptions.Value.PublicBaseUrl)
        ? SmsShortLinks.PublicUrl(smsOptions.Value.PublicBaseUrl, string.Empty, environment).TrimEnd('/')
        : $"{Request.Scheme}://{Request.Host}{Request.PathBase}";

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] string search="", [FromQuery] int? outletId=null, CancellationToken token=default)
        => Ok(await service.GetAsync(search,outletId,BaseUrl,token));

    [HttpGet("page")]
    public async Task<IActionResult> Page([FromQuery] string search="", [FromQuery] int? outletId=null,
        [FromQuery] string paymentStatus="All", [FromQuery] string jobsheetStatus="All", [FromQuery] int pageNumber=1, [FromQuery] int pageSize=4, CancellationToken token=default)
        => Ok(await service.GetPageAsync(search,outletId,paymentStatus,jobsheetStatus,pageNumber,pageSize,BaseUrl,token));

    /// <summary>
    /// The int route constraint stops a non-numeric id from matching this action. A null result
    /// from the service becomes 404.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken token)
        => await service.GetAsync(id,BaseUrl,token) is { } s ? Ok(s) : NotFound();

    [HttpPost]
    public async Task<IActionResult> Save(JobsheetUpsertDto request, CancellationToken token)
        => Ok(await service.SaveAsync(request,BaseUrl,token));

    /// <summary>
    /// Unlike Save, a null result from ConfirmSaveAsync is answered with 404 instead of being
    /// returned as a 200 body.
    /// </summary>
    [HttpPost("confirm-save")]
    public async Task<IActionResult> ConfirmSave(JobsheetUpsertDto request, CancellationToken token)
        => await service.ConfirmSaveAsync(request,BaseUrl,token) is {} s ? Ok(s) : NotFound();

    [HttpPut("{id:int}/sticker-unlock")]
    public async Task<IActionResult> SaveStickerUnlock(int id, JobsheetStickerUnlockDto request, CancellationToken token)
        => Ok(await service.SaveStickerUnlockAsync(id,request,BaseUrl,token));

    /// <summary>
    /// Answers 204 with no body once the service call finishes. An exception from the service
    /// propagates unchanged.
    /// </summary>
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken token)
    {
        await service.DeleteAsync(id,token);
        return NoContent();
    }

    /// <summary>
    /// Reachable without authentication. The guid constraint keeps a malformed token from matching
    /// the route. The Guid parameter is named token, and the cancellation token is ct. No base URL
    /// is passed here.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("public/{token:guid}")]
    public async Task<IActionResult> Public(Guid token, CancellationToken ct)
        => await service.GetPublicStatusAsync(token,ct) is { } s ? Ok(s) : NotFound();

    [HttpGet("series")]
    public async Task<IActionResult> Series([FromQuery] int? clientTenantId, CancellationToken token)
        => Ok(await service.GetSeriesAsync(clientTenantId, token));

    [HttpPost("series")]
    public async Task<IActionResult> SaveSeries(JobsheetSeriesSettingsDto request, CancellationToken token)
        => Ok(await service.SaveSeriesAsync(request,token));

    [HttpGet("template")]
    public async Task<IActionResult> Template([FromQuery] int? outletId, [FromQuery] int? clientTenantId, CancellationToken token)
        => Ok(await service.GetTemplateAsync(outletId,clientTenantId,token));

    [HttpPost("template")]
    public async Task<IActionResult> SaveTemplate(JobsheetTemplateSettingsDto request, CancellationToken token)
        => Ok(await service.SaveTemplateAsync(request,token));

    [HttpGet("{id:int}/workflow")]
    public async Task<IActionResult> Workflow(int id, CancellationToken token)
        => await service.GetWorkflowAsync(id,BaseUrl,token) is { } s ? Ok(s) : NotFound();

    /// <summary>
    /// outletId has no default and is not nullable, so when it is omitted, model binding leaves it
    /// at 0.
    /// </summary>
    [HttpGet("repair-products")]
    public async Task<IActionResult> RepairProducts([FromQuery] int outletId, [FromQuery] string search="", CancellationToken token = default)
        => Ok(await service.SearchRepairProductsAsync(outletId,search,token));

    [HttpPost("status")]
    public async Task<IActionResult> UpdateStatus(JobsheetStatusUpdateDto request, CancellationToken token)
        => Ok(await service.UpdateStatusAsync(request,BaseUrl,token));

    [HttpPost("repair-items")]
    public async Task<IActionResult> AddRepairItem(JobsheetRepairItemAddDto request, CancellationToken token)
        => Ok(await service.AddRepairItemAsync(request,BaseUrl,token));

    [HttpPost("finalize-repair")]
    public async Task<IActionResult> FinalizeRepair(JobsheetRepairFinalizeDto request, CancellationToken token)
        => Ok(await service.FinalizeRepairAsync(request,BaseUrl,token));

    [HttpPost("deliver")]
    public async Task<IActionResult> Deliver(JobsheetDeliveryRequestDto request, CancellationToken token)
        => Ok(await service.DeliverAsync(request,BaseUrl,token));

    /// <summary>
    /// Answers 204 and, unlike the neighbouring workflow posts, passes no base URL.
    /// </summary>
    [HttpPost("collect-outstanding")]
    public async Task<IActionResult> CollectOutstanding(JobsheetReceivablePaymentDto request, CancellationToken token)
    {
        await service.CollectReceivableAsync(request,token);
        return NoContent();
    }

    [HttpGet("fault-definitions")]
    public async Task<IActionResult> FaultDefinitions(CancellationToken token)
        => Ok(await service.GetFaultDefinitionsAsync(token));

    [HttpPost("fault-definitions")]
    public async Task<IActionResult> AddFaultDefinition(RepairFaultDefinitionCreateDto request, CancellationToken token)
        => Ok(await service.AddFaultDefinitionAsync(request,token));
}

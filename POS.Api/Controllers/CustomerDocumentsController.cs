/*
 * Serves invoice and repair documents to anonymous customers by GUID token. These public reads are
 * rate-limited under the "public-document" policy and sent with headers that stop caching,
 * referrer sharing and search indexing. Signed-in staff endpoints build share links from record
 * ids or tokens, and look up the token for a record of a given kind.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using POS.Application.Interfaces.Services;
namespace POS.Api.Controllers;
[ApiController, Route("api/customer-documents")]
public sealed class CustomerDocumentsController(ICustomerDocumentService service) : ControllerBase
{
    [AllowAnonymous, HttpGet("invoice/{token:guid}"), EnableRateLimiting("public-document")]
    public async Task<IActionResult> Invoice(Guid token, CancellationToken ct) { ProtectResponse(); var doc = await service.GetInvoiceAsync(token, ct); return doc is null ? NotFound() : Ok(doc); }
    [AllowAnonymous, HttpGet("repair/{token:guid}"), EnableRateLimiting("public-document")]
    public async Task<IActionResult> Repair(Guid token, CancellationToken ct){ ProtectResponse(); var doc = await service.GetRepairAsync(token, ct); return doc is null ? NotFound() : Ok(doc); }
    [Authorize, HttpGet("invoice-link/{id:int}")]
    public async Task<IActionResult> InvoiceLink(int id, CancellationToken ct) => Ok(new { absoluteUrl = await service.GetInvoiceLinkAsync(id, ct) });
    [Authorize, HttpGet("repair-link/{id:int}")]
    public async Task<IActionResult> RepairLink(int id, CancellationToken ct) => Ok(new { absoluteUrl = await service.GetRepairLinkAsync(id, ct) });
    /// <summary>
    /// The kind segment is passed on as given, so the service alone decides which kinds are
    /// accepted.
    /// </summary>
    [Authorize, HttpGet("identity/{kind}/{id:int}")]
    public async Task<IActionResult> Identity(string kind, int id, CancellationToken ct) => Ok(new { token = await service.ResolveTokenAsync(kind, id, ct) });
    [Authorize, HttpGet("share/{kind}/{token:guid}")]
    public async Task<IActionResult> Share(string kind, Guid token, CancellationToken ct) => Ok(new { absoluteUrl = await service.GetLinkByTokenAsync(kind, token, ct) });
    private void ProtectResponse(){Response.Headers.CacheControl="no-store";Response.Headers["Referrer-Policy"]="no-referrer";Response.Headers["X-Robots-Tag"]="noindex, nofollow, noarchive";}
}

/*
 * Anonymous endpoint that lets a caller prove a print lease is valid without revealing its key.
 * The token is checked through ReadAsync. The response is a proof computed from the lease's proof
 * key and the caller's nonce.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Services;

namespace POS.OutletHub;

[ApiController]
[AllowAnonymous]
[Route("api/outlet-hub/print-proof")]
public sealed class OutletPrintDiscoveryController : ControllerBase
{
    private readonly OutletPrintAuthenticationService authentication;
    public OutletPrintDiscoveryController(
        OutletPrintAuthenticationService authentication)
    {
        this.authentication = authentication;
    }

    /// <summary>
    /// Request bodies larger than 8192 bytes are refused.
    /// </summary>
    [HttpPost, RequestSizeLimit(8192)]
    public async Task<IActionResult> Proof(
        OutletPrintProofRequest request, CancellationToken ct)
    {
        // The nonce must be exactly 64 hex digits in either case. Anything else gets a 400 before
        // any database work.
        if (string.IsNullOrEmpty(request.Nonce) || request.Nonce.Length != 64 ||
            request.Nonce.Any(c => !Uri.IsHexDigit(c)))
            return BadRequest();
        var identity = await authentication.ReadAsync(request.Token, ct);
        if (identity is null) return Unauthorized();
        // The response is marked no-store so that caches never keep the nonce-specific proof.
        Response.Headers.CacheControl = "no-store";
        return Ok(new OutletPrintProofResponse(
            OutletPrintLease.Proof(identity.ProofKey, request.Nonce)));
    }
}

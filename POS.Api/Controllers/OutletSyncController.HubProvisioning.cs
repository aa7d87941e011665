/*
 * Handles SmartPOS hub enrollment, hub lookup by outlet folder, reads of a peer outlet's
 * e-commerce catalog mapping, and manual provision-status updates. Access is gated by service-key
 * mode (IsSmartPosHubServiceAccessEnabled), by a SaaS portal operator id, or by either, depending
 * on the action. Enrollment and lookup delegate to SmartPosHubEnrollService, whose result carries
 * IsError, StatusCode, ErrorMessage and TenantResource. An error result becomes a Problem
 * response; otherwise the resource is returned. The peer mapping read confirms the caller outlet
 * is a hub, finds the peer by folder, and queries the peer tenant's own database.
 */
#pragma warning disable
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces;
using POS.Shared.Dtos;

namespace POS.Api.Controllers
{
    public sealed partial class OutletSyncController : ControllerBase
    {
        [HttpPost("hub/enroll")]
        public async Task<ActionResult<OutletHubEnrollResultDto>> EnrollSmartPosHubAsync([FromBody] OutletHubEnrollRequestDto? body, CancellationToken cancellationToken)
        {
            // This validation runs only in service-key mode. Operator mode ignores the file name
            // and checks its action further down.
            if (OutletSyncHttpAccess.IsSmartPosHubServiceAccessEnabled(HttpContext))
            {
                var fileName = body?.HubFileName?.Trim();
                // A null body, a null name or a blank name all give fileName as null or empty, so
                // each one is rejected here with 400.
                if (string.IsNullOrWhiteSpace(fileName))
                    return BadRequest(new ApiResponse<object> { Success = false, Message = "hubFileName is required.", Data = null });

                // The body cannot be null at this point, because a non-blank fileName came from
                // it. The action is trimmed and upper-cased invariantly, so " set_hub " becomes
                // "SET_HUB" and counts as a promote.
                var upper = body!.Action?.Trim().ToUpperInvariant();
                var isPromote = upper is "PROMOTE" or "SET_HUB" or "SETHUB";
                var isDemote = upper is "DEMOTE" or "SET_CLIENT" or "SETCLIENT";
                if (!isPromote && !isDemote)
                    return BadRequest(new ApiResponse<object> { Success = false, Message = "action must be PROMOTE or DEMOTE (SmartPOS hub enroll; same allow rules as status sync).", Data = null });
            }

            IResult r;
            // The same mode check is made again. In this mode the first block has already ensured
            // that body, Action and HubFileName are non-null and that the action is one of the six
            // aliases.
            if (OutletSyncHttpAccess.IsSmartPosHubServiceAccessEnabled(HttpContext))
            {
                var upper = body!.Action!.Trim().ToUpperInvariant();
                var isPromote = upper is "PROMOTE" or "SET_HUB" or "SETHUB";
                // Any alias that is not a promote alias was shown above to be a demote alias, so
                // the else arm needs no further check.
                r = isPromote
                    ? await SmartPosHubEnrollService.PromoteFileNameAsync(body.HubFileName!.Trim(), cancellationToken).ConfigureAwait(false)
                    : await SmartPosHubEnrollService.DemoteFileNameAsync(body.HubFileName!.Trim(), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Operator mode needs a positive operator id. Without one the request gets 403,
                // even if the body is otherwise valid.
                if (!HttpContext.TryGetSaasPortalOperatorId(out var uid) || uid <= 0)
                {
                    return StatusCode(403, new ApiResponse<object> { Success = false, Message = "SaaS QA operator required (or service-key mode like outlet sync status).", Data = null });
                }

                // In this mode body may be null. A null body or null Action becomes "", matches no
                // alias, and falls through to 400.
                var action = body?.Action?.Trim() ?? "";
                if (string.Equals(action, "PROMOTE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "SET_HUB", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "SETHUB", StringComparison.OrdinalIgnoreCase))
                {
                    // Operator-mode promote and demote act through the operator id. Any
                    // HubFileName in the body is not used.
                    r = await SmartPosHubEnrollService.PromoteAsync(cancellationToken, uid).ConfigureAwait(false);
                }
                else if (string.Equals(action, "DEMOTE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "SET_CLIENT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "SETCLIENT", StringComparison.OrdinalIgnoreCase))
                {
                    r = await SmartPosHubEnrollService.DemoteAsync(cancellationToken, uid).ConfigureAwait(false);
                }
                else
                {
                    return BadRequest(new ApiResponse<OutletHubEnrollResultDto>
                    {
                        Success = false,
                        Message = "action must be PROMOTE or DEMOTE (operator mode).",
                        Data = null
                    });
                }
            }
            // A failed result is mapped to ProblemDetails, using the service's status code and
            // taking its error message as the title.
            if (r.IsError)
                return Problem(statusCode: r.StatusCode, title: r.ErrorMessage);
            return Ok(new ApiResponse<OutletHubEnrollResultDto>
            {
                Success = true,
                Message = "OK.",
                Data = r.TenantResource
            });
        }

        [HttpGet("hub/find-by-outlet-folder/{folderName}")]
        public async Task<ActionResult<ApiResponse<SmartPosHubLocateResponseDto?>>> FindHubByOutletFolderAsync(string folderName, CancellationToken cancellationToken)
        {
            // This lookup accepts service-key mode only. There is no operator fallback, and a
            // failed check gives 401.
            if (OutletSyncHttpAccess.IsSmartPosHubServiceAccessEnabled(HttpContext) == false)
            {
                return Unauthorized(new ApiResponse<object>
                {
                    Success = false,
                    Message = "POS_OUTLET_SYNC_KEY must be set and pass, same as other outlet-sync calls.",
                    Data = null
                });
            }

            // folderName is passed to the service untrimmed, exactly as it came from the route.
            var r = await SmartPosHubEnrollService.FindHubDetailsByOutletFolderAsync(folderName, cancellationToken)
                .ConfigureAwait(false);
            if (r.IsError)
                return Problem(statusCode: r.StatusCode, title: r.ErrorMessage);

            // The service's TenantResource is returned directly as the body, without an
            // ApiResponse wrapper.
            return Ok(r.TenantResource);
        }

        [HttpGet("hub/peer/ecommerce-mapping")]
        public async Task<ActionResult<OutletHubPeerEcomCatalogMapRowDto>> GetPeerEcommerceMappingAsync(
            [FromQuery] string? outletFolder,
            [FromQuery] long productId,
            [FromQuery] long? parentSaleProductId,
            CancellationToken cancellationToken)
        {
            // The checks run in a fixed order: key, folder, productId, hub link permission, then
            // tenant. The first one that fails decides the status code.
            if (OutletSyncHttpAccess.IsSmartPosHubServiceAccessEnabled(HttpContext) == false)
                return Unauthorized(new ApiResponse<object> { Success = false, Message = "POS_OUTLET_SYNC_KEY required.", Data = null });
            if (string.IsNullOrWhiteSpace(outletFolder))
                return BadRequest(new ApiResponse<object> { Success = false, Message = "outletFolder query is required.", Data = null });
            if (productId <= 0)
                return BadRequest(new ApiResponse<object> { Success = false, Message = "productId required.", Data = null });
            if (!OutletNetworkRequestContext.TryGetHubInventoryLinkAllowed(HttpContext))
                return StatusCode(403, new ApiResponse<object> { Success = false, Message = "Hub–client queue link disabled.", Data = null });
            // The caller's tenant id is used further down as the Id of its row in the Outlets
            // catalog.
            if (!OutletSyncService.TryGetTenantId(HttpContext, out var callerTenant) || callerTenant <= 0)
                return Unauthorized(new ApiResponse<object> { Success = false, Message = "Tenant context missing.", Data = null });
            var hubOps = await OutletSyncService.CreateHubInventoryReadAsync(HttpContext, cancellationToken)
                .ConfigureAwait(false);
            // A null hub read context means the request cannot read hub inventory, so it gets 403.
            if (hubOps == null)
                return StatusCode(403, new ApiResponse<object> { Success = false, Message = "Hub inventory read unavailable for this request.", Data = null });
            var caller = await hubOps.DbContext.Outlets.AsNoTracking().SingleOrDefaultAsync(
                    x => x.IsDeleted == false && x.Id == callerTenant,
                    cancellationToken)
                .ConfigureAwait(false);
            // The test `!= true` covers both a missing caller row and a caller that is not a hub.
            if (caller?.IsHub != true)
                return StatusCode(403, new ApiResponse<object> { Success = false, Message = "Caller outlet is not alone a hub (not supported for this API).", Data = null });
            var folder = outletFolder.Trim();
            // Only non-hub, non-deleted outlets whose JalvedexCompanyCode equals the trimmed
            // folder are eligible. Two matches make SingleOrDefaultAsync throw.
            var peer = await hubOps.DbContext.Outlets.AsNoTracking().SingleOrDefaultAsync(
                    x => x.IsDeleted == false && !x.IsHub && x.JalvedexCompanyCode != null && x.JalvedexCompanyCode == folder,
                    cancellationToken)
                .ConfigureAwait(false);
            // No matching peer gives a bare 404 with no ApiResponse body.
            if (peer is null)
                return NotFound();
            // The peer is queried in its own tenant database, using a connection string built from
            // the hub config and the peer's outlet Id.
            var connectionString = GetTenantConnectionString(hubOps.Config, peer.Id);
            // parentSaleProductId is optional and is passed through unchanged to narrow the
            // mapping lookup.
            var row = await LoadCatalogMapRowAsync(connectionString, productId, parentSaleProductId, cancellationToken)
                .ConfigureAwait(false);
            if (row is null)
                return NotFound();
            return Ok(row);
        }
        [HttpPut("provision-status")]
        /// <summary>
        /// From SaaS portal: when tenant DB restore happens outside Outlet.MarkActive (e.g. manual test),
        /// update the catalog row so dashboard counts and HR exit policy match activation.
        /// Batasi: <c>POS_OUTLET_SYNC_KEY</c> atau operator hub Jalvedex.
        /// </summary>
        public async Task<IActionResult> SetProvisionStatus([FromBody] OutletProvisionStatusSetRequestDto? body, CancellationToken cancellationToken)
        {
            // The request is allowed if either service-key mode is on or any operator id is
            // present. Unlike enrollment, the id's value is not checked here.
            if (!OutletSyncHttpAccess.IsSmartPosHubServiceAccessEnabled(HttpContext)
            && (!HttpContext.TryGetSaasPortalOperatorId(out _)))
            {
                return StatusCode(403, new ApiResponse<object> { Success = false, Message = "CSP outlet: SaaS operator or service key required.", Data = null });
            }

            if (body is null || body.OutletId <= 0)
                return BadRequest(new ApiResponse<object> { Success = false, Message = "outletId required.", Data = null });
            // The status is trimmed and upper-cased, so " live " becomes "LIVE". A null status
            // becomes "", which matches none of the accepted values.
            var s = body.ProvisionStatus?.Trim()?.ToUpperInvariant() ?? "";
            // Only the four provisioning status constants are accepted, and they are compared
            // after normalization.
            if (s != StatusPendingProvisioning
                && s != StatusProvisioning
                && s != StatusLive
                && s != StatusFailed)
            {
                return BadRequest(new ApiResponse<object> { Success = false, Message = "Invalid provisionStatus.", Data = null });
            }

            // The outlet is looked up first, so an unknown id gets 404 before any update is
            // attempted.
            var row = await _outlets.GetOutletById(body.OutletId, cancellationToken).ConfigureAwait(false);
            if (row is null)
                return NotFound(new ApiResponse<object> { Success = false, Message = "Outlet not found.", Data = null });
            await _outlets.SetProvisionStatusAsync(body.OutletId, s, cancellationToken).ConfigureAwait(false);
            // The response echoes the normalized status that was stored, not the raw input.
            return Ok(new ApiResponse<object> { Success = true, Message = "OK.", Data = new { provisionStatus = s } });
        }
    }
}

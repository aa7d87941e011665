using Microsoft.AspNetCore.Mvc;
using POS.Infrastructure;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

public sealed partial class OutletSyncController : ControllerBase
{
    /// <summary>
    /// Receives one outlet-schema journal transaction from a Primary, applies it to Cloud's outlet
    /// tables and answers the outlet_sync.Receipts row; a batch already received answers its stored
    /// receipt. A batch whose shape or content hash is wrong is refused before anything is read.
    /// </summary>
    [HttpPost("journal")][RequestSizeLimit(64*1024*1024)]
    public async Task<ActionResult<OutletJournalReceiptDto>> ReceiveJournalBatch(OutletJournalBatchDto batch, CancellationToken cancellationToken)
    {
        if (OutletSchemaReplication.CheckJournalBatch(batch) is { } problem)
            return BadRequest(new { error = "Invalid outlet journal batch", detail = problem });
        var registration = await AuthenticateHubAsync(cancellationToken);
        if (registration is null || !registration.Value.Enabled || !string.Equals(registration.Value.HubId, batch.HubId, StringComparison.Ordinal))
            return Unauthorized(new { error = "Hub authentication failed", detail = "This Hub is not authorized to upload outlet changes." });
        if (!registration.Value.Primary)
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "Read Replica upload blocked", detail = "Only the outlet's Primary Hub uploads outlet changes." });
        try
        {
            return Ok(await new OutletSchemaReplication(_connectionString).ApplyJournalBatchAsync(
                registration.Value.HubId, registration.Value.ClientTenantId, registration.Value.OutletId, batch, cancellationToken));
        }
        catch (InvalidOperationException exception)
        {
            return Conflict(new { error = exception.Message });
        }
    }
}

/*
 * Serves the outlet Hub's synchronization API. Each action first authenticates the calling Hub,
 * and tenant and outlet always come from that registration, never from the request. The
 * pending-work endpoints (GST product remaps, shared expense corrections, stock transfer
 * documents) return keyset pages of at most 100 rows ordered by id; the Hub advances a page by
 * passing the last id it received. The attention endpoints store an error text against a pending
 * command. The v3 feed endpoints check that the request's Hub, tenant and outlet equal the
 * authenticated ones, then hand the work to OutletCloudChangeFeed. Each direct SQL connection runs
 * a tenant-context step with the authenticated tenant before its first query.
 */
using System.Data;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

// Every request is authenticated and scoped by the registered Hub.
[ApiController]
[Route("api/outlet-sync")]
[AllowAnonymous]
public sealed partial class OutletSyncController(
    IPosDatabaseEnvironment databaseEnvironment,
    IInvoiceService invoiceService,
    IShiftService shiftService,
    OutletReplayContext replayContext,
    ITableOrderRepository tableOrders,
    OutletTransactionImporter transactionImporter,
    CustomOrderService customOrders,
    IConfiguration configuration,
    ILogger<OutletSyncController> logger) : ControllerBase
{
    /// <summary>
    /// Read once per controller instance, so every connection opened by these actions uses the same
    /// database environment.
    /// </summary>
    private readonly string _connectionString = databaseEnvironment.ConnectionString;
    /// <summary>
    /// Writes the tenant id and a zero IsSuperAdmin flag into SQL Server session context. Values
    /// set this way stay on the session for later batches on the same connection.
    /// </summary>
    internal const string TenantSecurityContextSql = """
        EXEC sys.sp_set_session_context @key=N'ClientTenantId', @value=@ClientTenantId;
        EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=0;
        """;

    [HttpGet("gst-product-remaps")]
    [ResponseCache(NoStore=true,Location=ResponseCacheLocation.None)]
    public async Task<IActionResult> GstProductRemaps([FromQuery] Guid? after,CancellationToken cancellationToken)
    {
        var hub=await AuthenticateHubAsync(cancellationToken);
        // The remap endpoints accept only a Hub whose registration status is "Primary". A failed
        // authentication or any other status gets 401 with no body.
        if(hub is not {AuthenticationSucceeded:true,Status:"Primary"}) return Unauthorized();
        // Only the tenant and outlet positions of the registration tuple are needed here.
        var(_,_,tenant,outlet,_,_,_)=hub.Value;
        await using var connection=new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Runs before the SELECT, so the query executes under the authenticated tenant's session
        // context.
        await SetTenantSecurityContextAsync(connection,tenant,cancellationToken);
        // Keyset paging. With after null the first 100 pending commands are returned. The next
        // call passes the last CommandId and gets rows with a larger id. Both the comparison and
        // the ORDER BY run in SQL Server, so uniqueidentifier ordering is consistent between
        // pages. Commands this outlet has already applied are excluded by the NOT EXISTS.
        await using var command=new SqlCommand("""
SELECT TOP(100) c.CommandId,c.PayloadJson,c.PayloadHash
FROM dbo.GstProductRemapCommands c
WHERE c.ClientTenantId=@Tenant AND c.OutletId=@Outlet AND c.Status=N'Pending'
  AND (@After IS NULL OR c.CommandId>@After)
  AND NOT EXISTS
  (
      SELECT 1 FROM dbo.GstProductRemapApplications a
      WHERE a.ClientTenantId=@Tenant AND a.OutletId=@Outlet
        AND a.CommandId=c.CommandId
  )
ORDER BY c.CommandId;
""",connection);
        command.Parameters.AddWithValue("@Tenant",tenant);
        command.Parameters.AddWithValue("@Outlet",outlet);
        // The type is set explicitly because a bare DBNull would carry no SQL type for the IS NULL
        // test.
        command.Parameters.Add("@After",SqlDbType.UniqueIdentifier).Value=after is null?DBNull.Value:after.Value;
        var result=new List<GstProductRemapCommandDto>();
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken))
        {
            var id=reader.GetGuid(0);
            // A payload that deserializes to null throws and fails the whole request rather than
            // skipping the row.
            var facts=JsonSerializer.Deserialize<GstProductRemapCommandFactsDto>(reader.GetString(1))??throw new InvalidOperationException("A retained GST product-remap command has invalid facts.");
            var storedHash=reader.GetString(2);
            // The stored payload must agree with its row id and with the authenticated tenant and
            // outlet. Its recomputed hash must also equal the stored hash, compared ordinally. One
            // bad row aborts the page, so the Hub never receives a partly checked list.
            if(facts.CommandId!=id||facts.ClientTenantId!=tenant||facts.OutletId!=outlet||
                !string.Equals(GstProductRemapCoordinator.CommandHash(facts),storedHash,StringComparison.Ordinal))
                throw new InvalidOperationException("A retained GST product-remap command failed its immutable scope or hash validation.");
            // The stored hash is returned alongside the facts so the Hub can carry it with the
            // command.
            result.Add(new GstProductRemapCommandDto{Command=facts,PayloadHash=storedHash});
        }
        return Ok(result);
    }

    /// <summary>
    /// The body is capped at 8192 bytes before model binding reads it.
    /// </summary>
    [HttpPost("gst-product-remaps/{commandId:guid}/attention")]
    [RequestSizeLimit(8192)]
    public async Task<IActionResult> GstProductRemapAttention(Guid commandId,[FromBody] string error,CancellationToken cancellationToken)
    {
        var hub=await AuthenticateHubAsync(cancellationToken);
        if(hub is not {AuthenticationSucceeded:true,Status:"Primary"}) return Unauthorized();
        var(_,_,tenant,outlet,_,_,_)=hub.Value;
        await using var connection=new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await SetTenantSecurityContextAsync(connection,tenant,cancellationToken);
        // The WHERE clause limits the update to a still-pending command of this tenant and outlet.
        // An unknown, foreign or finished command updates zero rows and still returns 204.
        await using var command=new SqlCommand("""
UPDATE dbo.GstProductRemapCommands
SET LastError=@Error
WHERE CommandId=@CommandId AND ClientTenantId=@Tenant AND OutletId=@Outlet AND Status=N'Pending';
""",connection);
        // The outlet id is prefixed so the stored message shows which outlet reported it.
        var sanitized=$"Outlet {outlet}: {error}";
        // The prefix is added first and the text is then cut to 1000 characters. For example, a
        // 1200-character error with the prefix "Outlet 7: " keeps only its first 990 characters.
        command.Parameters.AddWithValue("@Error",sanitized[..Math.Min(sanitized.Length,1000)]);
        command.Parameters.AddWithValue("@CommandId",commandId);
        command.Parameters.AddWithValue("@Tenant",tenant);
        command.Parameters.AddWithValue("@Outlet",outlet);
        await command.ExecuteNonQueryAsync(cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Unlike the remap feed, a correction row is tenant-wide. It is listed for this outlet only
    /// when one element of its Parts array names the outlet and this outlet has no application
    /// recorded for it.
    /// </summary>
    [HttpGet("shared-expense-corrections")]
    [ResponseCache(NoStore=true,Location=ResponseCacheLocation.None)]
    public async Task<IActionResult> SharedExpenseCorrections([FromQuery] Guid? after,CancellationToken ct)
    {
        var hub=await AuthenticateHubAsync(ct);
        if(hub is not {AuthenticationSucceeded:true,Status:"Primary"}) return Unauthorized();
        var (_,_,tenant,outlet,_,_,_)=hub.Value;
        await using var c=new SqlConnection(_connectionString);await c.OpenAsync(ct);await SetTenantSecurityContextAsync(c,tenant,ct);
        await using var cmd=new SqlCommand("""
SELECT TOP(100) s.PayloadJson FROM dbo.SharedExpenseCorrections s
WHERE s.ClientTenantId=@tenant AND s.Status=N'Pending' AND (@after IS NULL OR s.OperationId>@after)
AND EXISTS(SELECT 1 FROM OPENJSON(s.PayloadJson,'$.Parts') WITH(OutletId int '$.OutletId') p WHERE p.OutletId=@outlet)
AND NOT EXISTS(SELECT 1 FROM dbo.SharedExpenseApplications a WHERE a.ClientTenantId=@tenant AND a.OutletId=@outlet AND a.OperationId=s.OperationId)
ORDER BY s.OperationId;
""",c){Parameters={new SqlParameter("@tenant",tenant),new SqlParameter("@outlet",outlet),new SqlParameter("@after",SqlDbType.UniqueIdentifier){Value=after is null?DBNull.Value:after.Value}}};
        var result=new List<SharedExpenseApplication>();await using var reader=await cmd.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))result.Add(new SharedExpenseApplication(JsonSerializer.Deserialize<SharedExpenseCorrection>(reader.GetString(0))!,outlet));
        return Ok(result);
    }

    [HttpPost("shared-expense-corrections/{operation:guid}/attention")]
    public async Task<IActionResult> SharedExpenseAttention(Guid operation,[FromBody] string error,CancellationToken ct)
    {
        var hub=await AuthenticateHubAsync(ct);
        if(hub is not {AuthenticationSucceeded:true,Status:"Primary"}) return Unauthorized();
        var (_,_,tenant,outlet,_,_,_)=hub.Value;
        await using var c=new SqlConnection(_connectionString);await c.OpenAsync(ct);await SetTenantSecurityContextAsync(c,tenant,ct);
        // The error is prefixed and cut to 1000 characters the same way as for GST remaps.
        var s=$"Outlet {outlet}: {error}";
        // The same OPENJSON Parts test as the listing limits the update to corrections that
        // include this outlet.
        await using var cmd=new SqlCommand("""
UPDATE dbo.SharedExpenseCorrections SET LastError=@error WHERE OperationId=@operation AND ClientTenantId=@tenant AND Status=N'Pending'
AND EXISTS(SELECT 1 FROM OPENJSON(PayloadJson,'$.Parts') WITH(OutletId int '$.OutletId') p WHERE p.OutletId=@outlet);
""",c){Parameters={new SqlParameter("@error",s[..Math.Min(s.Length,1000)]),new SqlParameter("@operation",operation),new SqlParameter("@tenant",tenant),new SqlParameter("@outlet",outlet)}};
        await cmd.ExecuteNonQueryAsync(ct);return NoContent();
    }

    [HttpGet("stock-transfer-documents")]
    [ResponseCache(NoStore=true,Location=ResponseCacheLocation.None)]
    public async Task<IActionResult> StockTransferDocuments([FromQuery] Guid? afterDispatch,[FromQuery] Guid? afterReceipt,CancellationToken ct)
    {
        var hub=await AuthenticateHubAsync(ct);
        if(hub is not {AuthenticationSucceeded:true,Status:"Primary"}) return Unauthorized();
        var (_,_,tenant,outlet,_,_,_)=hub.Value;
        // Pooling is disabled, so the physical connection closes on dispose. The session context
        // set below therefore ends with this request.
        await using var connection=new SqlConnection(new SqlConnectionStringBuilder(_connectionString){Pooling=false}.ConnectionString);
        await connection.OpenAsync(ct);
        // Two independent cursors fill this result: afterDispatch pages dispatches, afterReceipt
        // pages receipts, each capped at 100.
        var result=new OutletStockTransferDelivery();
        // The session context is set in the same batch as the first query. Later commands on this
        // connection inherit it.
        await using(var command=new SqlCommand("""
EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;
SELECT TOP(100) d.PayloadJson FROM dbo.OutletStockDispatches d
WHERE d.ClientTenantId=@tenant AND d.DestinationOutletId=@outlet AND (@after IS NULL OR d.Id>@after)
 AND NOT EXISTS(SELECT 1 FROM dbo.OutletStockReceipts r WHERE r.Id=d.Id AND r.ClientTenantId=d.ClientTenantId)
ORDER BY d.Id;
""",connection))
        {
            command.Parameters.AddWithValue("@tenant",tenant);command.Parameters.AddWithValue("@outlet",outlet);command.Parameters.Add("@after",SqlDbType.UniqueIdentifier).Value=afterDispatch is null?DBNull.Value:afterDispatch.Value;
            // The reader is disposed when this block ends. That must happen before the second
            // command runs, because one connection can have only one open reader unless multiple
            // active result sets are enabled.
            await using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))result.Dispatches.Add(JsonSerializer.Deserialize<OutletStockDispatchDto>(reader.GetString(0))!);
        }
        // The Hub receives receipts for dispatches it sent. The join keeps only receipts whose
        // dispatch exists with the same Id, tenant and source outlet.
        await using(var command=new SqlCommand("""
SELECT TOP(100) r.PayloadJson FROM dbo.OutletStockReceipts r
JOIN dbo.OutletStockDispatches d ON d.Id=r.Id AND d.ClientTenantId=r.ClientTenantId AND d.SourceOutletId=r.SourceOutletId
WHERE r.ClientTenantId=@tenant AND r.SourceOutletId=@outlet AND (@after IS NULL OR r.Id>@after) ORDER BY r.Id;
""",connection))
        {
            command.Parameters.AddWithValue("@tenant",tenant);command.Parameters.AddWithValue("@outlet",outlet);command.Parameters.Add("@after",SqlDbType.UniqueIdentifier).Value=afterReceipt is null?DBNull.Value:afterReceipt.Value;
            await using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))result.Receipts.Add(JsonSerializer.Deserialize<OutletStockReceiptDto>(reader.GetString(0))!);
        }
        return Ok(result);
    }

    [HttpPost("v3/feed/pull")]
    public async Task<ActionResult<OutletCloudFeedPullResponseDto>> PullCloudFeed(
        OutletCloudFeedPullRequestDto request,CancellationToken cancellationToken)
    {
        var registration=await AuthenticateHubAsync(cancellationToken);
        // Feed endpoints require only successful authentication, not the "Primary" status demanded
        // by the command endpoints.
        if(registration is not {AuthenticationSucceeded:true})
        {
            return Unauthorized(new{error="Hub authentication failed",
                detail="This Hub is not authorized to download outlet updates."});
        }
        // The request carries its own Hub, tenant and outlet. A mismatch with the registration
        // returns 403 rather than being silently replaced.
        if(!MatchesAuthenticatedScope(registration.Value.HubId,registration.Value.TenantId,registration.Value.OutletId,
            request.HubId,request.ClientTenantId,request.OutletId))
        {
            return StatusCode(StatusCodes.Status403Forbidden,new{
                error="Outlet synchronization scope rejected",
                detail="The requested Hub, tenant, or outlet does not match the authenticated Hub registration."});
        }
        // Validation runs only after the scope check, so a foreign scope is rejected before its
        // body is inspected.
        OutletCloudFeedValidator.ValidatePullRequest(request);
        var authenticatedHubId=registration.Value.HubId;
        var feed=new OutletCloudChangeFeed(_connectionString);
        // The authenticated identifiers, not the request copies, are passed on. After the scope
        // check they are equal, but this keeps registration data as the source.
        var response=await feed.PullAsync(authenticatedHubId,
            registration.Value.TenantId,registration.Value.OutletId,request,cancellationToken);
        return Ok(response);
    }

    [HttpPost("v3/feed/ack")]
    public async Task<ActionResult<OutletCloudFeedAckResponseDto>> AcknowledgeCloudFeed(
        OutletCloudFeedAckRequestDto request,CancellationToken cancellationToken)
    {
        var registration=await AuthenticateHubAsync(cancellationToken);
        if(registration is not {AuthenticationSucceeded:true})
        {
            return Unauthorized(new{error="Hub authentication failed",
                detail="This Hub is not authorized to acknowledge outlet updates."});
        }
        if(!MatchesAuthenticatedScope(registration.Value.HubId,registration.Value.TenantId,registration.Value.OutletId,
            request.HubId,request.ClientTenantId,request.OutletId))
        {
            return StatusCode(StatusCodes.Status403Forbidden,new{
                error="Outlet synchronization scope rejected",
                detail="The acknowledged Hub, tenant, or outlet does not match the authenticated Hub registration."});
        }
        var feed=new OutletCloudChangeFeed(_connectionString);
        var authenticatedHubId=registration.Value.HubId;
        // The acknowledgement is recorded under the authenticated Hub, tenant and outlet.
        var acknowledgement=await feed.AcknowledgeAsync(authenticatedHubId,
            registration.Value.TenantId,registration.Value.OutletId,request,cancellationToken);
        return Ok(acknowledgement);
    }


    [HttpPost("v3/feed/baseline/ack")]
    public async Task<ActionResult<OutletCloudFeedBaselineAckResponseDto>> AcknowledgeCloudFeedBaseline(
        OutletCloudFeedBaselineAckRequestDto request,CancellationToken cancellationToken)
    {
        var registration=await AuthenticateHubAsync(cancellationToken);
        if(registration is not {AuthenticationSucceeded:true})
            return Unauthorized(new{error="Hub authentication failed",
                detail="This Hub is not authorized to acknowledge an outlet recovery baseline."});
        if(!MatchesAuthenticatedScope(registration.Value.HubId,registration.Value.TenantId,registration.Value.OutletId,
            request.HubId,request.ClientTenantId,request.OutletId))
            return StatusCode(StatusCodes.Status403Forbidden,new{
                error="Outlet synchronization scope rejected",
                detail="The acknowledged Hub, tenant, or outlet does not match the authenticated Hub registration."});
        var feed=new OutletCloudChangeFeed(_connectionString);
        var acknowledgement=await feed.AcknowledgeBaselineAsync(registration.Value.HubId,
            registration.Value.TenantId,registration.Value.OutletId,request,cancellationToken);
        // Hub recovery is completed only for an accepted acknowledgement. A rejected one is
        // returned to the Hub without that step.
        if(acknowledgement.Accepted)
        {
            await CompleteHubRecoveryAfterBaselineAsync(registration.Value.HubId,registration.Value.TenantId,
                    registration.Value.OutletId,request,acknowledgement,cancellationToken);
        }
        return Ok(acknowledgement);
    }

    [HttpGet("v3/feed/baseline")]
    public async Task<ActionResult<OutletCloudFeedBaselineResponseDto>> GetCloudFeedBaseline(CancellationToken cancellationToken)
    {
        var registration=await AuthenticateHubAsync(cancellationToken);
        if(registration is not {AuthenticationSucceeded:true})
        {
            return Unauthorized(new{error="Hub authentication failed",
                detail="This Hub is not authorized to download an outlet recovery baseline."});
        }
        // Cache-Control is set by hand here, whereas the command endpoints use the ResponseCache
        // attribute.
        Response.Headers.CacheControl="no-store";
        var feed=new OutletCloudChangeFeed(_connectionString);
        // Runs on its own before the baseline transaction is opened.
        await feed.DispatchCommittedAsync(cancellationToken);
        await using var connection=new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await SetTenantSecurityContextAsync(connection,registration.Value.TenantId,cancellationToken);
        // Serializable isolation together with the feed lock taken next makes the state, epoch,
        // checkpoint and snapshot reads below a single consistent view, while other feed writers
        // wait.
        await using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,cancellationToken);
        // The lock is taken before any read. Taking it later could let the sequence move between
        // reading the feed state and building the snapshot.
        await OutletCloudChangeFeed.AcquireFeedLockAsync(connection,transaction,cancellationToken);
        var feedState=await ReadFeedBaselineStateAsync(connection,transaction,cancellationToken);
        var authorityEpoch=await ReadAuthorityEpochAsync(connection,transaction,
            registration.Value.TenantId,registration.Value.OutletId,cancellationToken);
        // The Hub's current checkpoint goes into the baseline id and into the issue record, tying
        // the baseline to where this Hub stood.
        var previousSequence=await ReadRegisteredFeedCheckpointAsync(connection,transaction,
            registration.Value.HubId,registration.Value.TenantId,registration.Value.OutletId,cancellationToken);
        // The snapshot is read inside the same transaction and leaves out transfer documents.
        var snapshot=await BuildSnapshotAsync(connection,registration.Value.TenantId,
            registration.Value.OutletId,cancellationToken,transaction:transaction,
            omitTransferDocuments:true);
        var throughSequence=feedState.ThroughSequence;
        var retentionFloor=feedState.RetentionFloorSequence;
        var contractHash=feedState.ContractHash;
        var captured=DateTime.UtcNow;
        // The id is computed from the scope, the previous checkpoint, the sequence bounds, the
        // content and contract hashes, and the authority epoch, so any change in these inputs
        // yields a new id.
        var baselineId=CreateDeterministicBaselineId(registration.Value.HubId,registration.Value.TenantId,
            registration.Value.OutletId,previousSequence,throughSequence,retentionFloor,
            snapshot.ContentHash,contractHash,authorityEpoch);
        var response=new OutletCloudFeedBaselineResponseDto
        {
            ProtocolVersion=OutletCloudFeedValidator.ProtocolVersion,
            BaselineId=baselineId,
            ClientTenantId=registration.Value.TenantId,
            OutletId=registration.Value.OutletId,
            HubId=registration.Value.HubId,
            FeedSchemaVersion=OutletCloudFeedValidator.FeedSchemaVersion,
            ContractHash=contractHash,
            ContentHash=snapshot.ContentHash,
            ServerTimeUtc=captured,
            Snapshot=snapshot,
            Watermark=new OutletCloudFeedWatermarkDto
            {
                BaselineId=baselineId,
                ClientTenantId=registration.Value.TenantId,
                OutletId=registration.Value.OutletId,
                HubId=registration.Value.HubId,
                ThroughSequence=throughSequence,
                HighWatermark=throughSequence,
                RetentionFloorSequence=retentionFloor,
                FeedSchemaVersion=OutletCloudFeedValidator.FeedSchemaVersion,
                ContractHash=contractHash,
                CapturedAtUtc=captured
            }
        };
        // If validation throws, the transaction is disposed uncommitted and rolled back, so no
        // issue record is written for an invalid baseline.
        OutletCloudFeedValidator.ValidateBaseline(response);
        // The issued baseline is recorded inside the locked transaction before commit. The stored
        // record and the returned response therefore describe the same state.
        await RecordBaselineIssueAsync(connection,transaction,response,previousSequence,cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return Ok(response);
    }

}

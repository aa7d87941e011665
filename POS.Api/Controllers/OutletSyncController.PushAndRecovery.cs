/*
 * Replays ordered offline operations from an outlet's Primary Hub into the cloud database. It also
 * serves the endpoints a Primary Hub uses for reconciliation, record recovery, checkpoints,
 * feature snapshots, period-close acknowledgement and pending estimate decisions. Push holds a
 * per-registration SQL Server application lock on one connection for the whole batch. For each
 * operation it checks scope and payload hash, then runs a transaction that records or checks the
 * operation against the registration's upload checkpoint, claims it and applies it as the employee
 * named in its envelope. Each rejection or deferral ends the batch, so a later sequence cannot be
 * applied past an earlier one. The other endpoints reject callers that are not enabled Primary
 * Hubs and delegate to infrastructure services.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared.Dtos;
using System.Data;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace POS.Api.Controllers;

public sealed partial class OutletSyncController:ControllerBase
{
 /// <summary>
 /// Request bodies up to 64 MiB are accepted, since one batch can carry up to 250 full operation
 /// payloads.
 /// </summary>
 [HttpPost("push")][RequestSizeLimit(64*1024*1024)]
 public async Task<ActionResult<OutletSyncPushResultDto?>> Push(OutletSyncPushRequestDto request,CancellationToken cancellationToken)
 {
  // Only protocols 2 and 3 are served; protocol 3 also receives identity mappings after the loop.
  if(request.ProtocolVersion is not 2 and not 3) return BadRequest(new{ error="Unsupported upload synchronization protocol",
   detail="Use upload protocol 2 for ZippiBill 1.0.56 or protocol 3 for the ZippiBill 1.0.68 operation-sync release and later."});
  var registration=await AuthenticateHubAsync(cancellationToken);
  // The authenticated registration must be enabled and its Hub id must equal the request's Hub id
  // exactly (ordinal, case-sensitive).
  if(registration is null||!registration.Value.Enabled||!string.Equals(registration.Value.HubId,request.HubId,StringComparison.Ordinal))
   return Unauthorized(new{error="Hub authentication failed",
    detail="This Hub is not authorized to upload outlet operations."});
  // The caller is authenticated here, so a Read Replica gets 403 rather than the 401 returned for
  // a failed authentication.
  if(registration.Value.HubRole=="ReadReplica")return StatusCode(StatusCodes.Status403Forbidden,new
  {
   error="Read Replica upload blocked",
   detail="Read Replica Hubs download cloud data but can never upload local operations. Use the outlet's Primary Hub."
  });
  // The result is filled in as operations are handled and is returned with 200 even when it holds
  // rejections.
  var result=new OutletSyncPushResultDto{ProtocolVersion=request.ProtocolVersion,ServerTimeUtc=DateTime.UtcNow};
  await using var connection=new SqlConnection(_connectionString);
  await connection.OpenAsync(cancellationToken);
  // The lock is owned by the session, not a transaction, so it spans every per-operation
  // transaction below on this same connection. It waits up to 10000 ms.
  await using var replayLock=new SqlCommand(@"DECLARE @Result int;
EXEC @Result=sys.sp_getapplock @Resource=@Resource, @LockMode=N'Exclusive',
    @LockOwner=N'Session', @LockTimeout=10000;
SELECT @Result;",connection);
  // The lock name includes the registration id, so different Hubs upload in parallel while one
  // Hub's requests run one after another.
  replayLock.Parameters.AddWithValue("@Resource",$"ZippiBill.Replay:{registration.Value.Id}");
  var lockResult=await replayLock.ExecuteScalarAsync(cancellationToken);
  // sp_getapplock returns 0 or 1 when the lock is granted and a negative code otherwise. A
  // negative code returns 503 and the Hub retries with the same operation ids.
  if(Convert.ToInt32(lockResult)<0)
   return StatusCode(StatusCodes.Status503ServiceUnavailable,new{
    error="Hub synchronization is busy",detail="Retry the same operation IDs."});
  try
  {
  // Operations are processed in LocalSequence order and at most 250 per request. With 300
  // submitted, the 250 lowest sequences are handled, and the other 50 appear in no result list and
  // must be sent again.
  foreach(var operation in request.Operations.OrderBy(item=>item.LocalSequence).Take(250))
  {
   // Each rejection adds one entry and breaks, so nothing after the first problem in the batch is
   // processed.
   if(operation.ClientTenantId!=registration.Value.ClientTenantId||operation.OutletId!=registration.Value.OutletId)
   {
    result.RejectedOperations.Add(new(){OperationId=operation.OperationId,Reason="Tenant or outlet boundary mismatch."});break;
   }
   if(operation.OperationId==Guid.Empty||operation.LocalSequence<=0||string.IsNullOrWhiteSpace(operation.PayloadHash))
   {
    result.RejectedOperations.Add(new(){OperationId=operation.OperationId,Reason="Operation identity or payload hash is missing."});break;
   }
   // The hash is SHA-256 over the UTF-8 bytes of PayloadJson, with null treated as empty.
   // Convert.ToHexString yields uppercase hex, so the case-insensitive compare also accepts
   // lowercase digests from the Hub.
   var calculatedHash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(operation.PayloadJson??string.Empty)));
   if(!string.Equals(calculatedHash,operation.PayloadHash,StringComparison.OrdinalIgnoreCase))
   {
    result.RejectedOperations.Add(new(){OperationId=operation.OperationId,Reason="Payload integrity check failed."});break;
   }
   // The registration row is locked and its checkpoint read. A null checkpoint means the
   // registration is no longer an enabled Primary for this scope. A known operation id must match
   // its stored identity byte for byte: DATALENGTH catches trailing spaces that equality ignores,
   // and BIN2 collation catches case differences. A new id is inserted as Received only at
   // checkpoint+1. With checkpoint 41, a new sequence 42 is inserted, 43 is a SequenceGap, and 41
   // is a SequenceConflict.
   await using var command=new SqlCommand(@"SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @Checkpoint bigint,@ExistingStatus nvarchar(24),@Result nvarchar(40);
SELECT @Checkpoint=UploadAcknowledgedSequence
FROM dbo.OutletHubRegistrations WITH(UPDLOCK,HOLDLOCK)
WHERE Id=@RegistrationId
  AND DATALENGTH(HubId)=DATALENGTH(@HubId)
  AND HubId COLLATE Latin1_General_100_BIN2=@HubId COLLATE Latin1_General_100_BIN2
  AND ClientTenantId=@ClientTenantId
  AND OutletId=@OutletId AND IsEnabled=1 AND HubRole=N'Primary';

IF @Checkpoint IS NULL
    SET @Result=N'RegistrationMismatch';
ELSE
BEGIN
    SELECT @ExistingStatus=ProcessingStatus
    FROM dbo.OutletCloudSyncOperations WITH(UPDLOCK,HOLDLOCK)
    WHERE OperationId=@OperationId;

    IF @ExistingStatus IS NOT NULL
    BEGIN
        IF EXISTS (SELECT 1 FROM dbo.OutletCloudSyncOperations WHERE OperationId=@OperationId
            AND (ClientTenantId<>@ClientTenantId OR OutletId<>@OutletId
                 OR DATALENGTH(HubId)<>DATALENGTH(@HubId)
                 OR HubId COLLATE Latin1_General_100_BIN2<>@HubId COLLATE Latin1_General_100_BIN2
                 OR DATALENGTH(PayloadHash)<>DATALENGTH(@PayloadHash)
                 OR PayloadHash COLLATE Latin1_General_100_BIN2<>@PayloadHash COLLATE Latin1_General_100_BIN2
                 OR LocalSequence<>@LocalSequence
                 OR DATALENGTH(DeviceId)<>DATALENGTH(@DeviceId)
                 OR DeviceId COLLATE Latin1_General_100_BIN2<>@DeviceId COLLATE Latin1_General_100_BIN2
                 OR OccurredAtUtc<>@OccurredAtUtc
                 OR DATALENGTH(EntityType)<>DATALENGTH(@EntityType)
                 OR EntityType COLLATE Latin1_General_100_BIN2<>@EntityType COLLATE Latin1_General_100_BIN2
                 OR DATALENGTH(Action)<>DATALENGTH(@Action)
                 OR Action COLLATE Latin1_General_100_BIN2<>@Action COLLATE Latin1_General_100_BIN2
                 OR DATALENGTH(EntityKey)<>DATALENGTH(@EntityKey)
                 OR EntityKey COLLATE Latin1_General_100_BIN2<>@EntityKey COLLATE Latin1_General_100_BIN2))
            SET @Result=N'IdentityMismatch';
        ELSE IF @ExistingStatus=N'Applied'
        BEGIN
            -- The business importer commits its durable Applied receipt in the
            -- same transaction as the business rows. A process/connection loss can
            -- therefore occur before the separate registration checkpoint update.
            -- Close that crash window from the retained identity proof instead of
            -- replaying the business operation or leaving the Hub blocked forever.
            IF @LocalSequence=@Checkpoint+1
            BEGIN
                UPDATE dbo.OutletHubRegistrations
                SET UploadAcknowledgedSequence=@LocalSequence,UpdatedAtUtc=SYSUTCDATETIME()
                WHERE Id=@RegistrationId AND ClientTenantId=@ClientTenantId AND OutletId=@OutletId
                  AND DATALENGTH(HubId)=DATALENGTH(@HubId)
                  AND HubId COLLATE Latin1_General_100_BIN2=@HubId COLLATE Latin1_General_100_BIN2
                  AND IsEnabled=1 AND HubRole=N'Primary'
                  AND UploadAcknowledgedSequence=@Checkpoint;
                IF @@ROWCOUNT<>1
                    THROW 51227,'The Hub upload checkpoint changed while recovering an applied operation.',1;
                SET @Checkpoint=@LocalSequence;
                SET @Result=N'Applied';
            END
            ELSE IF @LocalSequence<=@Checkpoint
                SET @Result=N'Applied';
            ELSE
                SET @Result=N'CheckpointMismatch';
        END
        ELSE IF @LocalSequence<>@Checkpoint+1
            SET @Result=N'CheckpointMismatch';
        ELSE
            SET @Result=@ExistingStatus;
    END
    ELSE IF EXISTS
    (
        SELECT 1
        FROM dbo.OutletCloudSyncOperations WITH(UPDLOCK,HOLDLOCK,INDEX(UX_OutletCloudSyncOperations_Hub_LocalSequence))
        WHERE HubId=@HubId AND LocalSequence=@LocalSequence
    )
        SET @Result=N'SequenceConflict';
    ELSE IF @LocalSequence<=@Checkpoint
        SET @Result=N'SequenceConflict';
    ELSE IF @LocalSequence<>@Checkpoint+1
        SET @Result=N'SequenceGap';
    ELSE
    BEGIN
        INSERT INTO dbo.OutletCloudSyncOperations
            (OperationId, ClientTenantId, OutletId, HubId, DeviceId, LocalSequence, EntityType, Action, EntityKey, PayloadJson, PayloadHash, OccurredAtUtc)
        VALUES
            (@OperationId, @ClientTenantId, @OutletId, @HubId, @DeviceId, @LocalSequence, @EntityType, @Action, @EntityKey, @PayloadJson, @PayloadHash, @OccurredAtUtc);
        SET @Result=N'Received';
    END;
END;
-- The per-Hub session applock above proves no earlier replay request is still
-- running. Processing here therefore means the previous request was interrupted;
-- reclaim it immediately instead of freezing the ordered queue for five minutes.
UPDATE dbo.OutletCloudSyncOperations
SET ProcessingStatus=N'Failed', LastError=N'Previous replay attempt was interrupted and is being recovered.'
WHERE OperationId=@OperationId AND @Result=N'Processing' AND ProcessingStatus=N'Processing';
IF @Result=N'Processing' SET @Result=N'Failed';
COMMIT TRANSACTION;
SELECT @Result;",connection);
   // Scope values come from the registration, not the request. The Hub id matches the request's
   // Hub id because of the earlier check.
   command.Parameters.AddWithValue("@RegistrationId",registration.Value.Id);
   command.Parameters.AddWithValue("@OperationId",operation.OperationId);
   command.Parameters.AddWithValue("@ClientTenantId",registration.Value.ClientTenantId);
   command.Parameters.AddWithValue("@OutletId",registration.Value.OutletId);
   command.Parameters.AddWithValue("@HubId",registration.Value.HubId);
   // Null strings are bound as empty strings both for insertion and for the identity comparison,
   // so a resend with a null field matches a stored empty string.
   command.Parameters.AddWithValue("@DeviceId",operation.DeviceId??string.Empty);
   command.Parameters.AddWithValue("@LocalSequence",operation.LocalSequence);
   command.Parameters.AddWithValue("@EntityType",operation.EntityType??string.Empty);
   command.Parameters.AddWithValue("@Action",operation.Action??string.Empty);
   command.Parameters.AddWithValue("@EntityKey",operation.EntityKey??string.Empty);
   command.Parameters.AddWithValue("@PayloadJson",operation.PayloadJson??string.Empty);
   command.Parameters.AddWithValue("@PayloadHash",operation.PayloadHash);
   // AddOperationTimestamp supplies @OccurredAtUtc, which the script uses both for insertion and
   // for the identity comparison.
   AddOperationTimestamp(command,operation.OccurredAtUtc);
   // A null scalar becomes an empty status, which matches none of the checks below and goes on to
   // the claim step.
   var status=Convert.ToString(await command.ExecuteScalarAsync(cancellationToken))??string.Empty;
   if(string.Equals(status,"IdentityMismatch",StringComparison.Ordinal))
   {
    result.RejectedOperations.Add(new(){OperationId=operation.OperationId,Reason="This operation ID was already submitted with different content or scope."});break;
   }
   if(string.Equals(status,"SequenceConflict",StringComparison.Ordinal))
   {
    result.RejectedOperations.Add(new(){OperationId=operation.OperationId,
     Reason="This local sequence is already bound to another retained operation. Preserve the Hub queue and reconcile it; no Cloud checkpoint was changed. If the local database or operation generation was lost, restore the matching database or complete explicit Primary replacement/handover with a new Hub identity."});break;
   }
   if(string.Equals(status,"SequenceGap",StringComparison.Ordinal))
   {
    result.RejectedOperations.Add(new(){OperationId=operation.OperationId,
     Reason="The upload is not the exact next committed Hub sequence. Send the retained predecessor first; do not replace operation IDs, clear the queue, or reset the Cloud checkpoint. If the local database or operation generation was lost, restore the matching database or complete explicit Primary replacement/handover with a new Hub identity."});break;
   }
   // RegistrationMismatch shares the checkpoint message because both mean the Hub's history no
   // longer lines up with its durable cloud registration.
   if(string.Equals(status,"CheckpointMismatch",StringComparison.Ordinal)||string.Equals(status,"RegistrationMismatch",StringComparison.Ordinal))
   {
    result.RejectedOperations.Add(new(){OperationId=operation.OperationId,
     Reason="The retained operation does not match this Hub's durable Cloud upload checkpoint. Preserve both histories; do not reset the checkpoint. Restore the matching local database or complete explicit Primary replacement/handover with a new Hub identity before retrying."});break;
   }
   // Already-applied operations are reported as duplicates and the loop continues, so a Hub
   // resending acknowledged work does not stall its queue. The comparison ignores case.
   if(string.Equals(status,"Applied",StringComparison.OrdinalIgnoreCase)) {result.DuplicateOperationIds.Add(operation.OperationId);continue;}
   if(string.Equals(status,"Processing",StringComparison.OrdinalIgnoreCase))
   {
    result.DeferredOperationIds.Add(operation.OperationId);break;
   }
   // Received or Failed operations are claimed before applying. If the claim is not won, the
   // operation is deferred and the batch stops.
   if(!await TryClaimOperationAsync(connection,operation.OperationId,cancellationToken))
   {
    result.DeferredOperationIds.Add(operation.OperationId);break;
   }
   try
   {
    // A payload that deserializes to null throws here. The catch below records the operation as
    // Failed and rejects it.
    var envelope=JsonSerializer.Deserialize<OutletOfflineOperationEnvelopeDto>(operation.PayloadJson??string.Empty)??throw new InvalidOperationException("The offline operation envelope is invalid.");
    // Never trust Hub-supplied actor/outlet identity without enforcing the
    // already-paired Hub registration.
    if(envelope.ClientTenantId!=registration.Value.ClientTenantId||envelope.OutletId!=registration.Value.OutletId)
     throw new InvalidOperationException("The operation actor is outside the paired tenant or outlet.");
    // A null identity means the employee can no longer act for this outlet. The exception lands in
    // the catch below like any apply failure.
    var replayUser=await ActualizeReplayIdentityAsync(connection,envelope,registration.Value.OutletId,cancellationToken)
     ?? throw new UnauthorizedAccessException("The employee who created this offline operation is no longer active or no longer has access to this outlet.");
    // Downstream apply code reads HttpContext.User, so it is swapped to the replay employee and
    // restored in finally even if applying throws.
    var originalUser=HttpContext.User;HttpContext.User=replayUser;
    try
    {
    // The optional order id from applying is stored with the Applied completion record.
    int? orderId=await ApplyOperationAsync(connection,operation,envelope,registration.Value.OutletId,cancellationToken);
    await CompleteOperationAsync(connection,registration.Value.Id,registration.Value.HubId,registration.Value.ClientTenantId,registration.Value.OutletId,
     operation.OperationId,operation.LocalSequence,"Applied",orderId,string.Empty,cancellationToken);
    }
    finally{HttpContext.User=originalUser;}
    // The id is acknowledged only after the Applied completion has been written.
    result.AcceptedOperationIds.Add(operation.OperationId);
   }
   catch(Exception exception)
   {
    // Failure reasons are cut to 950 characters; a 1200-character message keeps its first 950.
    var reason=exception.Message.Length<=950?exception.Message:exception.Message[..950];
    // If recording the failure itself throws, the exception leaves Push. The outer finally still
    // releases the lock.
    await CompleteOperationAsync(connection,registration.Value.Id,registration.Value.HubId,registration.Value.ClientTenantId,registration.Value.OutletId,
     operation.OperationId,operation.LocalSequence,"Failed",null,reason,cancellationToken);
    result.RejectedOperations.Add(new(){OperationId=operation.OperationId,Reason=reason});
    break;
   }
  }
  if (request.ProtocolVersion == 3)
  {
      // Mappings are resolved only for operations acknowledged in this response, whether newly
      // applied or duplicates.
      var acknowledgedOperationIds = new HashSet<Guid>(result.AcceptedOperationIds.Concat(result.DuplicateOperationIds));
      result.IdentityMappings.AddRange(await ResolveCompletedMappingsAsync(connection, request.Operations, acknowledgedOperationIds,
          registration.Value.ClientTenantId, registration.Value.OutletId, cancellationToken));
  }
  }
  finally
  {
   // The release must run on the same connection because the lock is session-owned.
   // CancellationToken.None lets a cancelled request still release it.
   await using var unlockCommand=new SqlCommand(@"EXEC sys.sp_releaseapplock @Resource=@Resource, @LockOwner=N'Session';",connection);
   unlockCommand.Parameters.AddWithValue("@Resource",$"ZippiBill.Replay:{registration.Value.Id}");
   await unlockCommand.ExecuteNonQueryAsync(CancellationToken.None);
  }
  return Ok(result);
 }

/// <summary>
/// One route constant is shared by the GET capture and POST apply endpoints so the two cannot drift
/// apart.
/// </summary>
private const string RecordRecoveryPath = "record-recovery";
[HttpGet("reconciliation")]
public async Task<IActionResult> Reconciliation([FromServices] OutletReconciliationService service,CancellationToken cancellationToken)
{
 // This endpoint and those below return 401 for any non-Primary Hub, Read Replicas included,
 // unlike Push's 403.
 var hub=await AuthenticateHubAsync(cancellationToken);if(hub is null||!hub.Value.Enabled||hub.Value.HubRole!="Primary")return Unauthorized();
 var snapshot=await service.CaptureAsync(hub.Value.HubId,hub.Value.ClientTenantId,hub.Value.OutletId,cancellationToken:cancellationToken);return Ok(snapshot);
}

/// <summary>
/// Reports the record-recovery protocol number. NoStore keeps a cached answer from reaching the
/// Hub.
/// </summary>
[HttpGet("record-recovery/protocol")]
[ResponseCache(NoStore=true,Location=ResponseCacheLocation.None)]
public async Task<IActionResult> RecordRecoveryProtocol(CancellationToken ct)
{
 var hub=await AuthenticateHubAsync(ct);if(hub is null||!hub.Value.Enabled||hub.Value.HubRole!="Primary")return Unauthorized();
 return Ok(new{protocolVersion=1});
}

[HttpGet(RecordRecoveryPath)]
[ResponseCache(NoStore=true,Location=ResponseCacheLocation.None)]
public async Task<IActionResult> CaptureRecordRecovery([FromServices]OutletRecordRecoveryService service,CancellationToken ct)
{
 var hub=await AuthenticateHubAsync(ct);if(hub is null||!hub.Value.Enabled||hub.Value.HubRole!="Primary")return Unauthorized();
 // The package is scoped to the authenticated Hub, tenant and outlet, never to values from the
 // query.
 var package=await service.CaptureAsync(hub.Value.HubId,hub.Value.ClientTenantId,hub.Value.OutletId,cancellationToken:ct);
 return Ok(package);
}

[HttpPost(RecordRecoveryPath)]
[RequestSizeLimit(64*1024*1024)]
public async Task<IActionResult> ApplyRecordRecovery(OutletRecordRecoveryPackage package,[FromServices]OutletRecordRecoveryService service,CancellationToken ct)
{
 var hub=await AuthenticateHubAsync(ct);if(hub is null||!hub.Value.Enabled||hub.Value.HubRole!="Primary")return Unauthorized();
 try
 {
  // The service applies the package within the authenticated Hub's tenant and outlet.
  var result=await service.ApplyAsync(package,hub.Value.HubId,hub.Value.ClientTenantId,hub.Value.OutletId,cancellationToken:ct);
  return Ok(result);
 }
 catch(InvalidOperationException exception)
 {
  // InvalidOperationException from applying is returned as 409 with its message. Other exceptions
  // propagate.
  return Conflict(new{error=exception.Message});
 }
}

[HttpGet("recovery-checkpoint")]
public async Task<IActionResult> RecoveryCheckpoint([FromServices]POS.Infrastructure.OutletRecoveryService recovery,CancellationToken cancellationToken)
{
 var hub=await AuthenticateHubAsync(cancellationToken);if(hub is null||!hub.Value.Enabled||hub.Value.HubRole!="Primary")return Unauthorized();
 // Reads the cloud-side recovery checkpoint for this Hub's registration scope.
 var checkpoint=await recovery.ReadCloudCheckpointAsync(hub.Value.HubId,hub.Value.ClientTenantId,hub.Value.OutletId,cancellationToken);
 return Ok(checkpoint);
}

/// <summary>
/// The outlet-schema rows that a first-time Primary applies before it starts capturing its own
/// changes.
/// </summary>
[HttpGet("feature-snapshot")]
public async Task<ActionResult<POS.Infrastructure.OutletFeatureSnapshot>> FeatureSnapshot(CancellationToken cancellationToken)
{
 var hub=await AuthenticateHubAsync(cancellationToken);if(hub is null||!hub.Value.Enabled||hub.Value.HubRole!="Primary")return Unauthorized();
 // A replication helper is created per request from the controller's connection string.
 return Ok(await new POS.Infrastructure.OutletSchemaReplication(_connectionString).CaptureFeatureSnapshotAsync(hub.Value.HubId,hub.Value.ClientTenantId,hub.Value.OutletId,cancellationToken));
}

[HttpPost("period-close/acknowledge")]
public async Task<IActionResult> AcknowledgePeriodClose(OutletPeriodCloseFenceDto fence,CancellationToken cancellationToken)
{
 var hub=await AuthenticateHubAsync(cancellationToken);if(hub is null||!hub.Value.Enabled||hub.Value.HubRole!="Primary")return Unauthorized();
 // The returned value is echoed back so the Hub knows whether its fence acknowledgement was
 // recorded.
 var acknowledged=await POS.Infrastructure.OutletPeriodClosing.AcknowledgeAsync(
     _connectionString,hub.Value.HubId,hub.Value.ClientTenantId,hub.Value.OutletId,fence,cancellationToken);
 return Ok(new { acknowledged });
}

[HttpGet("estimate-decisions")]
[ResponseCache(NoStore=true,Location=ResponseCacheLocation.None)]
public async Task<IActionResult> EstimateDecisions(CancellationToken ct,[FromQuery]Guid? afterId=null)
{
 var hub=await AuthenticateHubAsync(ct);if(hub is null||!hub.Value.Enabled||hub.Value.HubRole!="Primary")return Unauthorized();
 // Pooling is off, so the session context set below belongs to this one connection and ends with
 // it.
 var builder=new SqlConnectionStringBuilder(_connectionString){Pooling=false};
 await using var connection=new SqlConnection(builder.ConnectionString);await connection.OpenAsync(ct);
 // The session context keys are set on the same batch's session before the query runs. The query
 // pages with a keyset: at most 100 Pending rows ordered by Id, starting after afterId, or from
 // the first row when afterId is null.
 await using var command=new SqlCommand(@"EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0; SELECT TOP(100) PayloadJson FROM dbo.OutletEstimateDecisions WHERE ClientTenantId=@tenant AND OutletId=@outlet AND ProcessingStatus=N'Pending' AND (@after IS NULL OR Id>@after) ORDER BY Id",connection);
 command.Parameters.AddWithValue("@tenant",hub.Value.ClientTenantId);command.Parameters.AddWithValue("@outlet",hub.Value.OutletId);
 // The type is declared explicitly because a DBNull value alone gives AddWithValue no SQL type to
 // infer.
 command.Parameters.Add("@after",SqlDbType.UniqueIdentifier).Value=afterId is null?DBNull.Value:afterId.Value;
 // Each PayloadJson is deserialized as it is read. A payload that deserializes to null becomes a
 // null entry in the list.
 var rows=new List<OutletEstimateDecisionDto?>();await using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))rows.Add(JsonSerializer.Deserialize<OutletEstimateDecisionDto>(reader.GetString(0)));return Ok(rows);
}
}

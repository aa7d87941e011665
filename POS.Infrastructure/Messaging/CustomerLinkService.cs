/*
 * Gives customers SMS-verified access to orders, repairs and invoices through short link codes,
 * and gives staff the tools to manage those links and repair estimates. A code resolves to a live
 * link row (LinkAsync), then to the shop name, status and phone of its document (TargetAsync).
 * RequestAsync queues a six-digit code to that phone, and VerifyAsync exchanges a correct code for
 * a short-lived protected access token. DetailsAsync and the two Decide methods re-check that
 * token against the link and the phone hash on each call before they read or change anything.
 * Staff methods instead check the current user's tenant, role and outlets, and estimate publishing
 * runs in one serializable transaction with an idempotent save command and an optional offline
 * snapshot.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Messaging;

/// <summary>
/// The recorder and operationalGuard default to null; when they are absent, PublishEstimateAsync
/// skips snapshot recording and the cloud-write check.
/// </summary>
public sealed class CustomerLinkService(PosDbContext db,ICurrentUserContext user,ICustomerDocumentService documents,
    IDataProtectionProvider protection,ISmsTransport transport,IOptions<SmsOptions> options,IOfflineOperationRecorder? recorder=null,IOutletOperationalModeGuard? operationalGuard=null)
{
    /// <summary>
    /// Returns null for a code that fails the format check, is revoked, or has passed its expiry by
    /// the database clock. For order links the expiry is lowered to the order deadline, so a link
    /// stored with 60 days left but a deadline of yesterday returns null.
    /// </summary>
    async Task<ShortLinkRow?> LinkAsync(string code,CancellationToken ct){if(!SmsShortLinks.ValidCode(code))return null;
        // An interpolated SqlQuery sends code as a SQL parameter, not as SQL text.
        var link=(await db.Database.SqlQuery<ShortLinkRow>($"SELECT Id,Code,ClientTenantId,OutletId,DocumentType,DocumentToken,ExpiresAt,RevokedAt FROM dbo.CustomerShortLinks WHERE Code={code} AND RevokedAt IS NULL AND ExpiresAt>SYSUTCDATETIME()").ToListAsync(ct)).SingleOrDefault();
        if(link?.DocumentType=="Order"){var deadline=await SmsShortLinks.OrderDeadlineAsync(db,link.ClientTenantId,link.OutletId,link.DocumentToken,ct);if(deadline<link.ExpiresAt)link.ExpiresAt=deadline;if(link.ExpiresAt<=DateTime.UtcNow)return null;}
        return link;}
    /// <summary>
    /// Chooses the query by DocumentType: "Order" reads outlet.CustomOrders by CustomerToken,
    /// "Repair" reads dbo.Jobsheets by PublicToken, and any other value is read as an invoice. Each
    /// query also matches the link's tenant and outlet and requires a non-deleted outlet and an
    /// active tenant. Invoices report the fixed status "Available", and an invoice with no customer
    /// gets an empty phone.
    /// </summary>
    async Task<LinkTarget?> TargetAsync(ShortLinkRow link,CancellationToken ct)=>link.DocumentType=="Order"?(await db.Database.SqlQuery<LinkTarget>(
        $"SELECT o.Name ShopName,j.Status,j.Mobile Phone FROM outlet.CustomOrders j JOIN dbo.Outlets o ON o.Id=j.OutletId AND o.ClientTenantId=j.ClientTenantId JOIN dbo.ClientTenants t ON t.Id=j.ClientTenantId WHERE j.CustomerToken={link.DocumentToken} AND j.ClientTenantId={link.ClientTenantId} AND j.OutletId={link.OutletId} AND o.IsDeleted=0 AND t.IsActive=1").ToListAsync(ct)).SingleOrDefault()
        :link.DocumentType=="Repair"?(await db.Database.SqlQuery<LinkTarget>(
        $"SELECT o.Name ShopName,j.Status,j.Mobile Phone FROM dbo.Jobsheets j JOIN dbo.Outlets o ON o.Id=j.OutletId AND o.ClientTenantId=j.ClientTenantId JOIN dbo.ClientTenants t ON t.Id=j.ClientTenantId WHERE j.PublicToken={link.DocumentToken} AND j.ClientTenantId={link.ClientTenantId} AND j.OutletId={link.OutletId} AND o.IsDeleted=0 AND t.IsActive=1").ToListAsync(ct)).SingleOrDefault()
        :(await db.Database.SqlQuery<LinkTarget>(
        $"SELECT o.Name ShopName,'Available' Status,COALESCE(c.PhoneNumber,'') Phone FROM dbo.Invoices i JOIN dbo.Outlets o ON o.Id=i.OutletId AND o.ClientTenantId=i.ClientTenantId JOIN dbo.ClientTenants t ON t.Id=i.ClientTenantId LEFT JOIN dbo.Customers c ON c.Id=i.CustomerId AND c.ClientTenantId=i.ClientTenantId WHERE i.PublicToken={link.DocumentToken} AND i.ClientTenantId={link.ClientTenantId} AND i.OutletId={link.OutletId} AND o.IsDeleted=0 AND t.IsActive=1").ToListAsync(ct)).SingleOrDefault();
    /// <summary>
    /// The checks run in order and stop at the first false. The transport must be available, a
    /// "DLT" provider needs a non-blank EntityId, and the tenant/outlet must be allowed the
    /// document-access template with routing ready. When the transport is down, the database checks
    /// never run.
    /// </summary>
    async Task<bool> AvailableAsync(ShortLinkRow link,CancellationToken ct)=>transport.IsAvailable&&(transport.ProviderCode!="DLT"||!string.IsNullOrWhiteSpace(options.Value.EntityId))&&await SmsAccess.MessageAllowedAsync(db,link.ClientTenantId,link.OutletId,"ZB_DOCUMENT_ACCESS_OTP",ct)&&await SmsRouting.ReadyAsync(db,transport,"ZB_DOCUMENT_ACCESS_OTP",ct);
    /// <summary>
    /// Returns null both for unknown or expired codes and for documents that no longer resolve.
    /// VerificationAvailable also needs the document's phone to normalize to a non-empty value,
    /// because the code can only be sent there.
    /// </summary>
    public async Task<CustomerLinkLandingDto?> LandingAsync(string code,CancellationToken ct){var link=await LinkAsync(code,ct);if(link==null)return null;var target=await TargetAsync(link,ct);if(target==null)return null;
        // The title falls back to the invoice wording for any type other than Order or Repair,
        // matching TargetAsync. LocalTesting is true only when the injected transport is a
        // LocalSmsTransport.
        return new(){Portal=await CustomerPortalSettingsService.PublicAsync(db,link.ClientTenantId,link.OutletId,ct),
            ShopName=target.ShopName,Title=link.DocumentType switch{"Order"=>"Your custom order","Repair"=>"Your repair update",_=>"Your invoice"},
            Status=target.Status,VerificationAvailable=SmsValues.Phone(target.Phone).Length>0&&await AvailableAsync(link,ct),LocalTesting=transport is LocalSmsTransport};}
    public async Task<SmsOtpChallengeDto?> RequestAsync(string code,CustomerLinkOtpRequestDto request,CancellationToken ct)
    {
        // Every path returns this same response with a fresh ChallengeId, so the caller cannot
        // tell whether the code existed, the mobile matched or an SMS was queued.
        var response=new SmsOtpChallengeDto{ChallengeId=Guid.NewGuid(),Message="If the mobile matches this document and SMS is available, a verification code will arrive shortly."};
        // The submitted mobile and the document phone are both passed through SmsValues.Phone
        // before comparing. A mismatch returns the neutral response without creating a challenge.
        var link=await LinkAsync(code,ct);if(link==null)return response;var target=await TargetAsync(link,ct);var phone=SmsValues.Phone(request.Mobile);
        if(target==null||phone.Length==0||phone!=SmsValues.Phone(target.Phone)||!await AvailableAsync(link,ct))return response;
        // Serializable isolation together with UPDLOCK,HOLDLOCK on the count stops two
        // simultaneous requests from both seeing zero and both sending a code.
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // Throttle: one challenge per link per five minutes and one per recipient per minute. For
        // example, a second request for the same link three minutes later counts 1 and returns.
        // The commit still runs so the range locks are released.
        if(await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.CustomerLinkChallenges WITH(UPDLOCK,HOLDLOCK) WHERE (LinkId={link.Id} AND CreatedAt>DATEADD(minute,-5,SYSUTCDATETIME())) OR (Recipient={phone} AND CreatedAt>DATEADD(minute,-1,SYSUTCDATETIME()))").SingleAsync(ct)>0){await tx.CommitAsync(ct);return response;}
        // The upper bound of GetInt32 is exclusive, so the code is always 100000 to 999999:
        // exactly six digits, which VerifyAsync requires.
        var otp=RandomNumberGenerator.GetInt32(100000,1_000_000).ToString();
        // The database keeps only a hash keyed by the challenge id. The plaintext code travels in
        // the outbox payload, protected under a purpose string the reader must use as well.
        var hash=SmsPasswordService.HashCode(response.ChallengeId,otp);
        var payload=protection.CreateProtector("Galdano.SmsPayload.v1").Protect(JsonSerializer.Serialize(new[]{otp}));
        // One statement writes the challenge row and the outbox row inside the transaction, so
        // neither exists without the other. Both expire five minutes after the database clock. The
        // EventKey embeds the challenge id in "N" format (32 hex digits, no hyphens).
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.CustomerLinkChallenges(Id,LinkId,Code,Recipient,CodeHash,ExpiresAt)\r\nVALUES({response.ChallengeId},{link.Id},{code},{phone},{hash},DATEADD(minute,5,SYSUTCDATETIME()));\r\nINSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,EventKey,SecretPayload,ExpiresAt)\r\nVALUES({link.ClientTenantId},{link.OutletId},'ZB_DOCUMENT_ACCESS_OTP',{phone},{"document-otp:"+response.ChallengeId.ToString("N")},{payload},DATEADD(minute,5,SYSUTCDATETIME()));",ct);
        await tx.CommitAsync(ct);return response;
    }
    public async Task<CustomerLinkGrantDto?> VerifyAsync(string code,CustomerLinkVerifyDto request,CancellationToken ct)
    {
        // Anything other than six ASCII digits is rejected before the database is touched. A null
        // Otp gives a null length, which also fails the != 6 test.
        if(request.Otp?.Length!=6||!request.Otp.All(char.IsAsciiDigit))return null;
        var link=await LinkAsync(code,ct);if(link==null)return null;var target=await TargetAsync(link,ct);if(target==null)return null;
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // The challenge must belong to this link and code, be unconsumed and unexpired, and have
        // fewer than five attempts, which caps guesses per challenge at five.
        var row=(await db.Database.SqlQuery<LinkChallenge>($"SELECT CodeHash,Recipient FROM dbo.CustomerLinkChallenges WITH(UPDLOCK,HOLDLOCK) WHERE Id={request.ChallengeId} AND LinkId={link.Id} AND Code={code} AND Attempts<5 AND ConsumedAt IS NULL AND ExpiresAt>SYSUTCDATETIME()").ToListAsync(ct)).SingleOrDefault();
        // The stored recipient must still equal the document's current phone, so changing that
        // phone invalidates outstanding codes. The hashes are compared with FixedTimeEquals.
        var valid=row!=null&&row.Recipient==SmsValues.Phone(target.Phone)&&CryptographicOperations.FixedTimeEquals(row.CodeHash,SmsPasswordService.HashCode(request.ChallengeId,request.Otp));
        // Each guess increments Attempts, and a correct one also sets ConsumedAt, so a code
        // verifies at most once. The bool is sent as a parameter and compared with 1 in SQL.
        if(row!=null)await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.CustomerLinkChallenges SET Attempts=Attempts+1,ConsumedAt=CASE WHEN {valid}=1 THEN SYSUTCDATETIME() ELSE NULL END WHERE Id={request.ChallengeId}",ct);
        await tx.CommitAsync(ct);if(!valid)return null;
        // The grant lasts 15 minutes, or less if the link expires sooner: a link or order deadline
        // ending in 6 minutes gives a 6-minute grant. SpecifyKind marks the SQL value as UTC
        // before it is serialized.
        var expires=DateTime.UtcNow.AddMinutes(15);if(link.ExpiresAt<expires)expires=DateTime.SpecifyKind(link.ExpiresAt,DateTimeKind.Utc);
        // The token is the protected JSON of a LinkGrant. It binds link id, code and a hash of the
        // phone, not the phone number itself.
        return new()
        {
            ExpiresAt=expires,
            AccessToken=protection.CreateProtector("Galdano.CustomerLinkGrant.v1").Protect(JsonSerializer.Serialize(new LinkGrant{LinkId=link.Id,Code=code,PhoneHash=PhoneHash(target.Phone),ExpiresAt=expires}))
        };
    }
    public async Task<CustomerDocumentDto?> DetailsAsync(string code,string accessToken,CancellationToken ct)
    {
        // Blank tokens and tokens longer than 2048 characters are rejected before any unprotect
        // attempt.
        if (string.IsNullOrWhiteSpace(accessToken)||accessToken.Length>2048) return null;
        // Tampered, wrong-purpose or malformed tokens raise one of these exception types, and each
        // maps to null rather than an error.
        LinkGrant grant;try{grant=JsonSerializer.Deserialize<LinkGrant>(protection.CreateProtector("Galdano.CustomerLinkGrant.v1").Unprotect(accessToken))!;}
        catch(Exception ex) when(ex is CryptographicException or JsonException or FormatException){return null;}
        // A grant is valid only for the code it was issued with and only until its own ExpiresAt.
        if(grant==null||grant.Code!=code||grant.ExpiresAt<=DateTime.UtcNow) return null;
        // The link is read again on each call, so revocation, expiry or a passed order deadline
        // ends access at once. A renewed link has a new code, so old grants fail the code check
        // above.
        var link=await LinkAsync(code,ct);if(link==null||link.Id!=grant.LinkId) return null;
        var target=await TargetAsync(link,ct);
        // If the document's phone changed after verification, the hash differs and the grant stops
        // working.
        if(target==null||grant.PhoneHash!=PhoneHash(target.Phone)) return null;
        // Orders are built here by OrderDetailsAsync; repairs and invoices come from the document
        // service by token.
        var document=link.DocumentType=="Order"?
            await OrderDetailsAsync(link,target.ShopName,ct):
            link.DocumentType=="Repair"?
            await documents.GetRepairAsync(link.DocumentToken,ct):
            await documents.GetInvoiceAsync(link.DocumentToken,ct);
        if(document!=null&&link.DocumentType=="Repair")
        {
            // Only the current estimate (SupersededAt IS NULL) is attached. SingleOrDefaultAsync
            // throws if the job has more than one current estimate.
            document.Estimate=await db.Database.SqlQuery<CustomerRepairEstimateDto>(
                $"SELECT e.Id,e.Amount,e.Scope,e.Decision,e.DecidedAt FROM dbo.CustomerRepairEstimates e JOIN dbo.Jobsheets j ON j.Id=e.JobsheetId AND j.ClientTenantId=e.ClientTenantId WHERE j.PublicToken={link.DocumentToken} AND e.ClientTenantId={link.ClientTenantId} AND e.SupersededAt IS NULL").SingleOrDefaultAsync(ct);
            // PendingResponse carries the decision from a queued response still marked Pending, or
            // "" when there is none. DecideEstimateAsync writes these rows when the outlet holds
            // authority.
            if(document.Estimate is { } estimate)
                estimate.PendingResponse=await db.Database.SqlQuery<string?>(
                    $"SELECT CONVERT(nvarchar(20),JSON_VALUE(PayloadJson,'$.Decision')) AS Value FROM dbo.OutletEstimateDecisions WHERE EstimateId={estimate.Id} AND ClientTenantId={link.ClientTenantId} AND ProcessingStatus=N'Pending'").SingleOrDefaultAsync(ct)??"";
        }
        return document;
    }
    /// <summary>
    /// SHA-256 of the phone after SmsValues.Phone, as uppercase hex, so VerifyAsync and
    /// DetailsAsync compare numbers under the same normalization.
    /// </summary>
    static string PhoneHash(string phone)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SmsValues.Phone(phone))));
    /// <summary>
    /// Passes a super-admin for any tenant; anyone else must belong to the given tenant and have
    /// role code OWNER.
    /// </summary>
    void RequireOwner(int tenant)
    {
        if(!(user.IsSuperAdmin || (user.ClientTenantId==tenant&&user.RoleCode=="OWNER")))
            throw new UnauthorizedAccessException("Only this client's owner or the platform administrator can manage sharing.");
    }
    public async Task<List<CustomerLinkManagedDto>> ManagedAsync(int tenant,CancellationToken ct)
    {
        RequireOwner(tenant);
        // Returns the tenant's 50 most recently created links, revoked ones included, with Revoked
        // computed as a bit.
        var rows=await db.Database.SqlQuery<CustomerLinkManagedDto>(
            $"SELECT TOP(50) Code,DocumentType,ExpiresAt,CAST(CASE WHEN RevokedAt IS NOT NULL THEN 1 ELSE 0 END AS bit) Revoked FROM dbo.CustomerShortLinks WHERE ClientTenantId={tenant} ORDER BY CreatedAt DESC").ToListAsync(ct);
        // Shows the effective expiry of order links: the stored value is lowered to the order
        // deadline when that comes first, just as LinkAsync does.
        foreach(var row in rows.Where(x=>x.DocumentType=="Order"))
        {
            // SingleAsync throws if the code is no longer present for this tenant.
            var link=await db.Database.SqlQuery<ShortLinkRow>($"SELECT Id,Code,ClientTenantId,OutletId,DocumentType,DocumentToken,ExpiresAt,RevokedAt FROM dbo.CustomerShortLinks WHERE Code={row.Code} AND ClientTenantId={tenant}").SingleAsync(ct);
            var deadline=await SmsShortLinks.OrderDeadlineAsync(db,tenant,link.OutletId,link.DocumentToken,ct);
            if(deadline<row.ExpiresAt)row.ExpiresAt=deadline;
        }
        return rows;
    }
    public async Task ChangeAsync(string code,bool revoke,CancellationToken ct)
    {
        // The lookup ignores revocation and expiry so owners can act on dead links. The owner
        // check can only run after the row supplies the tenant.
        var link=(await db.Database.SqlQuery<ShortLinkRow>($"SELECT Id,Code,ClientTenantId,OutletId,DocumentType,DocumentToken,ExpiresAt,RevokedAt FROM dbo.CustomerShortLinks WHERE Code={code}").ToListAsync(ct)).SingleOrDefault()??throw new InvalidOperationException("Link not found.");
        RequireOwner(link.ClientTenantId);
        // Renewing an order link after its deadline is refused, because LinkAsync would clamp the
        // new expiry into the past. Revoking is allowed at any time.
        if(!revoke&&link.DocumentType=="Order"&&await SmsShortLinks.OrderDeadlineAsync(db,link.ClientTenantId,link.OutletId,link.DocumentToken,ct)<=DateTime.UtcNow)
            throw new InvalidOperationException("This order's customer access window has closed. Provide its document through the shop.");
        await using var tx=await db.Database.BeginTransactionAsync(ct);
        // Both updates match Id and the old code, so if the code was already replaced the update
        // affects no rows. Renewal assigns a new code, clears revocation and restarts the expiry:
        // dbo.fnRepairLinkHours hours for repairs, 90 days for anything else.
        if(revoke)await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.CustomerShortLinks SET RevokedAt=SYSUTCDATETIME() WHERE Id={link.Id} AND Code={code}",ct);
        else await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.CustomerShortLinks SET Code={SmsShortLinks.NewCode()},RevokedAt=NULL,CreatedAt=SYSUTCDATETIME(),ExpiresAt=CASE WHEN DocumentType='Repair' THEN DATEADD(hour,dbo.fnRepairLinkHours(ClientTenantId),SYSUTCDATETIME()) ELSE DATEADD(day,90,SYSUTCDATETIME()) END WHERE Id={link.Id} AND Code={code}",ct);
        // The audit row is written in the same transaction, with role, user id and the code as it
        // was before any renewal.
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.SmsAudit(ClientTenantId,Actor,Action,Detail) VALUES({link.ClientTenantId},{$"{user.RoleCode} · user {user.UserId}"},{(revoke?"Customer link revoked":"Customer link renewed")},{link.DocumentType+" link "+code})",ct);
        await tx.CommitAsync(ct);
    }

    public async Task<List<CustomerEstimateResponseReviewDto>> ReviewEstimateResponsesAsync(Guid token,CancellationToken ct)
    {
        // Turns the public token into the cloud jobsheet id. A token not yet in the database
        // throws with a retry hint.
        int id=await db.Jobsheets.Where(x=>x.PublicToken==token).Select(x=>(int?)x.Id).SingleOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("This repair has not reached Cloud yet. Retry after synchronization.");
        // EstimateJobAsync performs the access check before any responses are read.
        var job=await EstimateJobAsync(id,ct);
        // Lists up to 50 queued responses for this job's estimates: pending first, then newest,
        // with Id breaking ties. Decision and DecidedAt come from the JSON payload, and DecidedAt
        // is parsed with style 127 (ISO 8601).
        return await db.Database.SqlQuery<CustomerEstimateResponseReviewDto>($"""
SELECT TOP(50) d.Id,d.EstimateId,e.Amount,e.Scope,JSON_VALUE(d.PayloadJson,'$.Decision') Decision,
 CONVERT(datetime2,JSON_VALUE(d.PayloadJson,'$.DecidedAt'),127) DecidedAt,d.ProcessingStatus,d.LastError
FROM dbo.OutletEstimateDecisions d JOIN dbo.CustomerRepairEstimates e ON e.Id=d.EstimateId AND e.ClientTenantId=d.ClientTenantId
WHERE e.JobsheetId={id} AND d.ClientTenantId={job.ClientTenantId} AND d.OutletId={job.OutletId}
ORDER BY CASE WHEN d.ProcessingStatus=N'Pending' THEN 0 ELSE 1 END,d.CreatedAt DESC,d.Id;
""").ToListAsync(ct);
    }

    async Task<Jobsheet> EstimateJobAsync(int id,CancellationToken ct)
    {
        // Requires a super-admin, the OWNER role, or the jobsheet.track permission.
        if(!(user.IsSuperAdmin||user.RoleCode=="OWNER"||user.HasPermission("jobsheet.track")))
            throw new UnauthorizedAccessException();
        var job=await db.Jobsheets.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==id,ct)
            ?? throw new InvalidOperationException("Repair not found.");
        // A non-admin must belong to the job's tenant. Because && binds tighter than ||, the
        // outlet check applies only when OutletIds is non-empty; an empty list means no outlet
        // restriction.
        if(!user.IsSuperAdmin&&(job.ClientTenantId!=user.ClientTenantId
            ||user.OutletIds.Count>0&&!user.OutletIds.Contains(job.OutletId)))
            throw new UnauthorizedAccessException();
        return job;
    }

    public async Task<CustomerRepairEstimateDto?> StaffEstimateAsync(int id,CancellationToken ct)
    {
        var job=await EstimateJobAsync(id,ct);
        // Returns the current estimate, or null when none is published, after the access check.
        return await db.Database.SqlQuery<CustomerRepairEstimateDto>(
            $"SELECT Id,Amount,Scope,Decision,DecidedAt FROM dbo.CustomerRepairEstimates WHERE JobsheetId={id} AND ClientTenantId={job.ClientTenantId} AND SupersededAt IS NULL")
            .SingleOrDefaultAsync(ct);
    }

    public async Task PublishEstimateAsync(int id,CustomerRepairEstimateDto value,CancellationToken ct)
    {
        // Amount must be 0 to 10,000,000 with at most two decimals (12.345 fails because rounding
        // changes it). Scope must be non-blank and at most 1000 characters.
        if(value.Amount<0||value.Amount>10_000_000m||decimal.Round(value.Amount,2)!=value.Amount
            ||string.IsNullOrWhiteSpace(value.Scope)||value.Scope.Length>1000)
            throw new InvalidOperationException("Enter the proposed work and a valid estimate amount (up to two decimal places).");
        // The transaction opens before the access check and covers capture, publish, snapshot and
        // command record, so they all commit together.
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var job=await EstimateJobAsync(id,ct);
        // When a guard is supplied, it is consulted for the job's outlet before anything is
        // written.
        if(operationalGuard!=null)await operationalGuard.EnsureCloudWriteAllowedAsync(job.OutletId,ct);
        var repository=new JobsheetRepository(db);
        var before=await repository.CaptureSyncStateAsync(id,ct);
        // OperationId plus a hash of the repair token and request identify the command, so a
        // retried request can be recognized.
        string hash=OutletRepairEstimate.RequestHash(job.PublicToken,value);
        var previous=await repository.FindSaveCommandAsync(job.ClientTenantId,job.OutletId,value.OperationId,hash,ct);
        // Finding the command means a repeat, which commits without publishing again. If the
        // stored command points to a different repair, it is refused.
        if(previous.HasValue) {
            if(previous!=job.PublicToken)throw new InvalidOperationException("This estimate command belongs to another repair.");
            await tx.CommitAsync(ct);return;
        }
        // The same variable now holds the current estimate id, which is passed to PublishAsync and
        // recorded in the snapshot.
        previous=await OutletRepairEstimate.CurrentIdAsync(db,job.ClientTenantId,id,ct);
        var occurred=DateTime.UtcNow;
        await OutletRepairEstimate.PublishAsync(db,job.ClientTenantId,id,value,previous,occurred,user.DisplayName,ct);
        if(recorder!=null)
        {
            // The snapshot holds sync state captured before and after the publish, together with
            // the command id and hash and the request as JSON.
            var envelope=new OutletJobsheetSnapshotDto{PublicToken=job.PublicToken,Action="Estimate",Actor=user.DisplayName,
                CommandId=value.OperationId,CommandHash=hash,PreviousEstimateId=previous,EstimateOccurredAt=occurred,
                Request=JsonSerializer.SerializeToElement(value),Before=before,
                After=await repository.CaptureSyncStateAsync(id,ct)};
            await recorder.RecordAsync("Jobsheet","Snapshot",job.PublicToken.ToString(),envelope,ct);
        }
        // The command is recorded last, inside the transaction, so it only becomes visible to
        // retries together with the published estimate.
        await repository.RecordSaveCommandAsync(job.ClientTenantId,job.OutletId,value.OperationId,hash,job.PublicToken,ct);
        await tx.CommitAsync(ct);
    }

    public async Task<bool> DecideEstimateAsync(string code,string grant,CustomerEstimateDecisionDto request,CancellationToken ct)
    {
        // One serializable transaction spans the whole decision, including the grant and document
        // checks made inside DetailsAsync.
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var document=await DetailsAsync(code,grant,ct);
        if(document==null)return false;
        // A decision is accepted only while the repair is "Awaiting Approval" and the request
        // names the current estimate; otherwise the customer is told to refresh.
        if(document.Status!="Awaiting Approval"||document.Estimate?.Id!=request.EstimateId)
            throw new InvalidOperationException("This estimate has changed or is no longer awaiting approval. Refresh your document.");
        var decision=request.Approve?"Approved":"Declined";
        // Repeating the same decision succeeds without changes, while a different decision after
        // one is recorded is refused.
        if(document.Estimate.Decision!="Pending")
        {
            if(document.Estimate.Decision!=decision)throw new InvalidOperationException("Your response is already recorded. Contact the shop to change it.");
            await tx.CommitAsync(ct);return true;
        }
        var link=await LinkAsync(code,ct)??throw new InvalidOperationException("The customer link is no longer available.");
        // When the outlet's primary hub has claimed authority or has operational data ready, the
        // response is queued in dbo.OutletEstimateDecisions instead of updating the estimate
        // directly.
        var outletAuthorityClaimed=await db.Database.SqlQuery<int>(
            $"SELECT COUNT(*) AS Value FROM dbo.OutletHubRegistrations WITH(HOLDLOCK) WHERE ClientTenantId={link.ClientTenantId} AND OutletId={link.OutletId} AND HubRole=N'Primary' AND (AuthorityClaimed=1 OR OperationalDataReady=1)")
            .SingleAsync(ct)>0;
        if(outletAuthorityClaimed) {
            var payloadText=await db.Database.SqlQuery<string?>(
                $"SELECT PayloadJson AS Value FROM dbo.OutletEstimateDecisions WITH(UPDLOCK,HOLDLOCK) WHERE EstimateId={request.EstimateId} AND ClientTenantId={link.ClientTenantId}").SingleOrDefaultAsync(ct);
            // An existing queued response with the same decision counts as a repeat.
            // UPDLOCK,HOLDLOCK stop a concurrent request from inserting a second row meanwhile.
            if(payloadText!=null) {
                var existing=JsonSerializer.Deserialize<OutletEstimateDecisionDto>(payloadText)!;
                if(existing.Decision!=decision)
                    throw new InvalidOperationException("Your response is already recorded. Contact the shop to change it.");
            }
            else
            {
                // The report gets a new id and the current UTC time. Its JSON and
                // OutletEstimateDecision.Hash are stored side by side.
                var report=new OutletEstimateDecisionDto(Guid.NewGuid(),request.EstimateId,link.DocumentToken,link.ClientTenantId,link.OutletId,decision,DateTime.UtcNow);
                await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.OutletEstimateDecisions(Id,EstimateId,ClientTenantId,OutletId,PayloadJson,PayloadHash) VALUES({report.Id},{report.EstimateId},{report.ClientTenantId},{report.OutletId},{JsonSerializer.Serialize(report)},{OutletEstimateDecision.Hash(report)})",ct);
            }
            await tx.CommitAsync(ct);
            return true;
        }
        if(document.Estimate.Decision!="Pending")
        {
            if(document.Estimate.Decision!=decision)throw new InvalidOperationException("Your response is already recorded. Contact the shop to change it.");
            await tx.CommitAsync(ct);return true;
        }
        // The Decision='Pending' and SupersededAt conditions stop this update from overwriting an
        // earlier decision or a superseded estimate.
        await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.CustomerRepairEstimates SET Decision={decision},DecidedAt=SYSUTCDATETIME() WHERE Id={request.EstimateId} AND Decision='Pending' AND SupersededAt IS NULL",ct);
        // Adds a history row with unchanged status that records the decision, e.g. "Customer
        // approved the published estimate via verified mobile."
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,CreatedAt,UpdatedBy) SELECT ClientTenantId,JobsheetId,'Awaiting Approval','Awaiting Approval',{"Customer "+decision.ToLowerInvariant()+" the published estimate via verified mobile."},SYSUTCDATETIME(),'Verified customer' FROM dbo.CustomerRepairEstimates WHERE Id={request.EstimateId}",ct);
        await tx.CommitAsync(ct);
        return true;
    }
    async Task<CustomerDocumentDto?> OrderDetailsAsync(ShortLinkRow link,string shop,CancellationToken ct)
    {
        // Query filters are bypassed, so the tenant, outlet and token conditions here are what
        // scope the read. AsSplitQuery loads lines, payments and attachments in separate queries.
        var order=await db.Set<CustomOrder>().IgnoreQueryFilters().AsNoTracking().Include(x=>x.Lines).Include(x=>x.Payments)
            .Include(x=>x.Attachments).AsSplitQuery()
            .SingleOrDefaultAsync(x=>x.CustomerToken==link.DocumentToken&&x.ClientTenantId==link.ClientTenantId&&x.OutletId==link.OutletId,ct);
        if(order==null)return null;
        // Takes the status of the newest public submission whose JSON Token equals the order
        // token, or "" if none. TRY_CONVERT gives null for an invalid guid, so such payloads never
        // match.
        var approval=await db.Database.SqlQuery<string>(
            $"SELECT TOP(1) Status Value FROM dbo.CustomOrderPublicSubmissions\r\nWHERE ClientTenantId={link.ClientTenantId} AND OutletId={link.OutletId}\r\n AND TRY_CONVERT(uniqueidentifier,JSON_VALUE(PayloadJson,'$.Token'))={link.DocumentToken}\r\nORDER BY CreatedAtUtc DESC,Id DESC").FirstOrDefaultAsync(ct)??"";
        // Balance is floored at zero, so an order with total 100 and paid 120 shows 0. Only Proof
        // attachments with non-empty content are exposed.
        return new()
        {Title="Custom cake order",Number=order.OrderNumber,ShopName=shop,Status=order.Status,Date=order.CreatedAtUtc,
        ExpectedDeliveryAt=order.PromiseAtUtc,IsFinal=true,Subtotal=order.Subtotal,Discount=order.DiscountAmount,Tax=order.TaxAmount,
        Total=order.TotalAmount,Paid=order.PaidAmount,Balance=Math.Max(0,order.TotalAmount-order.PaidAmount),
        CustomOrder=new()
        {UpdatedAtUtc=order.UpdatedAtUtc,ApprovalStatus=approval,DesignTitle=order.DesignTitle,Flavour=order.Flavour,WeightKg=order.WeightKg,
        CakeMessage=order.CakeMessage,FulfilmentType=order.FulfilmentType,ProofStatus=order.ProofStatus,InvoiceNumber=order.InvoiceNumber,
        DeliveryFee=order.DeliveryFee,
        Lines=order.Lines.OrderBy(x=>x.SortOrder).Select(x=>new CustomerDocumentOrderLineDto(x.Description,x.Quantity,x.UnitPrice,x.LineTotal)).ToList(),
        Payments=order.Payments.OrderBy(x=>x.ReceivedAtUtc).Select(x=>new CustomOrderReceipt(x.Amount,x.Method,x.Reference,x.ReceivedAtUtc)).ToList(),
        Proofs=order.Attachments.Where(x=>x.Kind=="Proof"&&x.ContentBase64.Length>0).Select(x=>new CustomOrderPhoto(x.Id,x.FileName,x.Kind,x.ContentType,x.ContentBase64)).ToList()}};
    }
    public async Task<bool> DecideOrderAsync(string code,string accessToken,CustomOrderCustomerAction request,CancellationToken ct)
    {
        var document=await DetailsAsync(code,accessToken,ct);
        // The client must send back the UpdatedAtUtc it was shown; a different value means the
        // order changed after it was displayed.
        if(document?.CustomOrder==null||request.ExpectedUpdatedAtUtc==null)return false;
        if(request.ExpectedUpdatedAtUtc!=document.CustomOrder.UpdatedAtUtc)throw new InvalidOperationException("The order changed. Refresh and review the current details before approving.");
        // ApproveQuote needs status Quoted, ApproveProof needs ProofApproval with a Pending proof,
        // and any other action is refused.
        if(request.Action=="ApproveQuote"?document.Status!="Quoted":request.Action=="ApproveProof"?(document.Status!="ProofApproval"||document.CustomOrder.ProofStatus!="Pending"):true)throw new InvalidOperationException("This order is not awaiting that approval.");
        // The link is read again to get the order token and to confirm it is an order link before
        // the action is submitted.
        var link=await LinkAsync(code,ct);if(link==null||link.DocumentType!="Order")return false;
        await new CustomOrderService(db,null,null).SubmitCustomerActionAsync(link.DocumentToken,request,ct);return true;
    }

    /// <summary>
    /// Row shape for TargetAsync; the column aliases in its SQL must match these property names.
    /// </summary>
    sealed class LinkTarget
    {
        public string ShopName{get;set;}="";
        public string Status{get;set;}="";
        public string Phone{get;set;}="";
    }

    /// <summary>
    /// Row shape for the challenge lookup; CodeHash is compared byte for byte with the recomputed
    /// hash.
    /// </summary>
    sealed class LinkChallenge
    {
        public byte[] CodeHash{get;set;}=Array.Empty<byte>();
        public string Recipient{get;set;}="";
    }

    /// <summary>
    /// Payload of the protected access token. Issued tokens are deserialized by property name, so
    /// renaming a property breaks them.
    /// </summary>
    sealed class LinkGrant
    {
        public long LinkId{get;set;}
        public DateTime ExpiresAt{get;set;}
        public string Code{get;set;}="";
        public string PhoneHash{get;set;}="";
    }
}

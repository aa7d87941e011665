/*
 * Records a design-proof submission or approval for one tenant's outlet order inside a single
 * serializable transaction. A command id and request hash let a repeated request return an earlier
 * result instead of writing again. Submit stores new proof photos and sets proof status Pending,
 * while Approve needs a current proof and sets Approved. Both then move the order to
 * ProofApproval, add a status event and store the command record before commit.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure;

public sealed partial class CustomOrderService
{
    public async Task<CustomOrder> RecordProofAsync(int tenant, int outlet, CustomOrderProofRequest request, string actor, CancellationToken ct)
    {
        // The scope check runs before the replay lookup, so an out-of-scope caller never gets a
        // replayed order.
        await EnsureScopeAsync(tenant,outlet,ct);
        var hash=Hash(request); var replay=await ResolveReplayAsync(request.CommandId,hash,tenant,outlet,ct); if(replay is not null)return replay;
        var transaction=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct); Exception? original=null; CustomOrder? complete=null;
        // The write guard and order lookup run inside the try, so their failures still reach the
        // disposal and rethrow at the end.
        try{if(writeGuard is not null)await writeGuard.EnsureCloudWriteAllowedAsync(outlet,ct);var order=await ScopedOrderAsync(request.OrderId,tenant,outlet,ct);
            if(request.ExpectedUpdatedAtUtc is not null)
            {
                // Compare to the database and report one action-independent stale state.
                await db.Entry(order).ReloadAsync(ct);
                // A timestamp mismatch and a status other than ProofApproval both raise the same
                // exception and message.
                if(order.UpdatedAtUtc!=request.ExpectedUpdatedAtUtc.Value||order.Status!="ProofApproval")throw new StaleCustomerOrderApprovalException("The design changed after the customer reviewed it. Request a new approval.");
            }
            // Orders in any other status are rejected for both actions, before the note or
            // attachments are checked.
            if(order.Status is not("Confirmed" or "ProofApproval"))throw new InvalidOperationException("Design proofs are managed after quote acceptance and before production.");
            if(string.IsNullOrWhiteSpace(request.Note))throw new InvalidOperationException("Add design instructions or evidence of customer approval.");
        // A submission needs 1 to 8 photos totalling at most 8,388,608 bytes, counted before
        // duplicates are removed by hash. Stored attachments with content count toward 16, so 10
        // stored plus 7 new (17) is refused.
        if(request.Action=="Submit"){await ValidatePhotoCountAsync(tenant,outlet,request.Attachments.Count,ct);if(request.Attachments.Count<1||request.Attachments.Count>8||request.Attachments.Sum(x=>x.SizeBytes)>8L*1024*1024)throw new InvalidOperationException("Choose proof photos within this outlet's photo limit, up to 8 MB total.");var submitted=request.Attachments.Select(CustomOrderImages.Optimize).DistinctBy(x=>x.Sha256).ToArray();var existing=await db.CustomOrderAttachments.Where(x=>x.CustomOrderId==order.Id&&x.ClientTenantId==tenant&&x.OutletId==outlet&&x.ContentBase64!="").ToListAsync(ct);if(existing.Count+submitted.Length>16)throw new InvalidOperationException("This order has reached its 16-photo limit.");
            // Earlier proofs become ProofArchive, so only this submission's files keep the Proof
            // kind that Approve looks for.
            foreach(var old in existing.Where(x=>x.Kind=="Proof"))old.Kind="ProofArchive";foreach(var file in submitted)db.CustomOrderAttachments.Add(new(){Id=Guid.NewGuid(),CustomOrderId=order.Id,ClientTenantId=tenant,OutletId=outlet,Kind="Proof",StorageKey=$"{tenant}/{outlet}/{order.Id:N}/{Guid.NewGuid():N}",FileName=file.FileName,ContentType=file.ContentType,Sha256=file.Sha256,SizeBytes=file.SizeBytes,ContentBase64=file.ContentBase64,CreatedAtUtc=DateTime.UtcNow});order.ProofStatus="Pending";}
            else if(request.Action=="Approve"){var hasPendingProof=order.Status=="ProofApproval"&&await db.CustomOrderAttachments.AnyAsync(x=>x.CustomOrderId==order.Id&&x.ClientTenantId==tenant&&x.OutletId==outlet&&x.Kind=="Proof"&&x.ContentBase64!="",ct);if(!hasPendingProof)throw new InvalidOperationException("Submit a design proof before recording approval.");order.ProofStatus="Approved";}
            else throw new InvalidOperationException("Unknown proof action.");
            // The event and command are saved in the same SaveChanges as the order. Any exception
            // is held until the transaction is disposed, then rethrown with its original stack
            // trace.
            var before=order.Status;order.Status="ProofApproval";order.UpdatedAtUtc=DateTime.UtcNow;db.CustomOrderStatusEvents.Add(Event(order,before,order.Status,$"Design {request.Action}: {request.Note}",actor,order.UpdatedAtUtc));db.CustomOrderCommands.Add(Command(request.CommandId,tenant,outlet,order.Id,"Proof",hash,order.UpdatedAtUtc));await db.SaveChangesAsync(ct);await transaction.CommitAsync(ct);complete=order;}catch(Exception ex){original=ex;} if(transaction is not null)await transaction.DisposeAsync();if(original is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(original).Throw();return complete!;
    }
}

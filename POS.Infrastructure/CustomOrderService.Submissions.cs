/*
 * Takes web cake bookings and customer link actions, checks them, and stores each one as a pending
 * submission row keyed by an id the caller supplies, so a retry gets back the same id.
 * SubmitPublicAsync writes "New" rows and SubmitCustomerActionAsync writes "NewAction" rows.
 * GetIncomingAsync hands an outlet up to 100 pending rows in creation order, and
 * ImportIncomingAsync turns each row into an order or applies the action to one.
 * MarkIncomingImportedAsync or RejectStaleApprovalsAsync then closes the rows. A stored request
 * hash lets a reused id go through with the same content and fails it with different content.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using System.Security.Cryptography;
using System.Text.Json;

namespace POS.Infrastructure;

public sealed partial class CustomOrderService
{
    /// <summary>
    /// The cheap size and id checks run before any database read. A replayed id returns at the
    /// replay check, before any field or channel check, so a retry still succeeds after the channel
    /// is deactivated or the lead time has passed.
    /// </summary>
    public async Task<Guid> SubmitPublicAsync(Guid channelId, CustomOrderPublicRequest request, CancellationToken ct)
    {
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes, summed from the declared SizeBytes of
        // each attachment. The channel's own MaxPhotos limit is checked later.
        if (request.Attachments.Count > 8 ||
            request.Attachments.Sum(x => x.SizeBytes) > 8L * 1024 * 1024)
        {
            throw new InvalidOperationException("Up to eight photos and 8 MB total are allowed.");
        }

        if (request.SubmissionId == Guid.Empty)
        {
            throw new InvalidOperationException("A retry-safe submission id is required.");
        }

        // The hash covers the whole request as received, before image optimisation, so an
        // identical retry yields the same hash and a change to any field yields a different one.
        var fingerprint = JsonSerializer.Serialize(request);
        var hash = Hash(new { channelId, request.SubmissionId, fingerprint });
        // Submission ids are looked up across all channels, so the channel id is compared as well
        // as the hash.
        var existing = await db.CustomOrderPublicSubmissions.IgnoreQueryFilters()
            .SingleOrDefaultAsync(x => x.Id == request.SubmissionId, ct);
        if (existing is not null)
        {
            if (existing.BookingChannelId != channelId || existing.RequestHash != hash)
            {
                throw new InvalidOperationException("Submission id was already used with different content.");
            }
            return existing.Id;
        }

        if (!IsValidIndianMobile(request.Mobile))
            throw new InvalidOperationException("Enter a valid 10-digit Indian customer mobile number.");
        // The PIN code must be exactly six characters, all digits: "56001" fails on length and
        // "56001A" fails the digit check.
        if (request.FulfilmentType == "HomeDelivery" &&
            (!IsValidIndianMobile(request.DeliveryMobile) ||
             string.IsNullOrWhiteSpace(request.DeliveryState) ||
             string.IsNullOrWhiteSpace(request.DeliveryCity) ||
             request.DeliveryPostalCode.Length != 6 ||
             !request.DeliveryPostalCode.All(char.IsDigit)))
            throw new InvalidOperationException("Complete the delivery state, city, PIN code and a valid recipient mobile number.");

        // A channel that is missing or inactive surfaces as KeyNotFoundException, not
        // InvalidOperationException.
        var channel = await db.CustomOrderBookingChannels.IgnoreQueryFilters()
            .SingleOrDefaultAsync(x => x.Id == channelId && x.IsActive, ct)
            ?? throw new KeyNotFoundException("Booking channel is unavailable.");
        if (request.FulfilmentType == "HomeDelivery")
            await ValidateDeliveryLocationAsync(request.DeliveryState, request.DeliveryCity, ct);
        // Flavour matching ignores case.
        if (!Flavours(channel.FlavoursJson).Contains(request.Flavour, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Select a flavour currently offered by this outlet.");
        // Weight and servings must both match the same offered size: if only 1 kg for 8 servings
        // is offered, 1 kg for 10 servings is refused.
        if (!CakeSizes(channel.CakeSizesJson).Any(x => x.WeightKg == request.WeightKg && x.SuggestedServings == request.Servings))
            throw new InvalidOperationException("Select a cake size currently offered by this outlet.");
        // With MinimumLeadHours of 24, a promise time 23 hours from now is refused and one 25
        // hours away is accepted.
        if (request.PromiseAtUtc < DateTime.UtcNow.AddHours(channel.MinimumLeadHours))
            throw new InvalidOperationException("The requested time is inside the minimum lead time.");
        if (request.FulfilmentType == "HomeDelivery" && !channel.AllowHomeDelivery)
            throw new InvalidOperationException("Home delivery is not enabled for this booking channel.");
        if (request.FulfilmentType == "Pickup" && !channel.AllowPickup)
            throw new InvalidOperationException("Store pickup is not enabled for this booking channel.");
        // This counts the photos before duplicates are removed below.
        if (request.Attachments.Count > channel.MaxPhotos)
            throw new InvalidOperationException($"This outlet allows up to {channel.MaxPhotos} photos.");

        // Duplicate images are removed by the Sha256 value of the optimised output, so the stored
        // payload can hold fewer attachments than were sent, while the hash still reflects what
        // was sent.
        var optimized = request with
        {
            Attachments = request.Attachments
                .Select(CustomOrderImages.Optimize)
                .DistinctBy(x => x.Sha256)
                .ToArray()
        };
        var optimizedJson = JsonSerializer.Serialize(optimized);
        // Tenant and outlet come from the channel, not from the request, which routes the row to
        // that channel's outlet queue.
        db.CustomOrderPublicSubmissions.Add(new CustomOrderPublicSubmission
        {
            Id = request.SubmissionId,
            BookingChannelId = channelId,
            ClientTenantId = channel.ClientTenantId,
            OutletId = channel.OutletId,
            RequestHash = hash,
            PayloadJson = optimizedJson,
            Status = "New",
            CreatedAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync(ct);
        return request.SubmissionId;
    }

    /// <summary>
    /// Accepts only the three listed actions and an ActionId that is not empty. The order is found
    /// by its link token, and the row is filed under that outlet's booking channel. SingleAsync
    /// throws if the tenant and outlet have no channel or more than one.
    /// </summary>
    public async Task<Guid> SubmitCustomerActionAsync(Guid token, CustomOrderCustomerAction request, CancellationToken ct)
    {
        if (request.ActionId == Guid.Empty ||
            request.Action is not ("ApproveQuote" or "ApproveProof" or "RequestProofChanges"))
        {
            throw new InvalidOperationException("Customer action is invalid.");
        }
        var order = await db.CustomOrders.IgnoreQueryFilters().AsNoTracking()
            .SingleOrDefaultAsync(x => x.CustomerToken == token, ct)
            ?? throw new KeyNotFoundException("Customer order link is unavailable.");
        var channel = await db.CustomOrderBookingChannels.IgnoreQueryFilters()
            .SingleAsync(x => x.ClientTenantId == order.ClientTenantId && x.OutletId == order.OutletId, ct);
        // The envelope keeps the token with the request so the importer can find the order again.
        // Because the hash includes the token, the same ActionId sent with another token counts as
        // different content.
        var payload = JsonSerializer.Serialize(new CustomOrderCustomerActionEnvelope(token, request));
        var hash = Hash(new { token, request });
        var existing = await db.CustomOrderPublicSubmissions.IgnoreQueryFilters()
            .SingleOrDefaultAsync(x => x.Id == request.ActionId, ct);
        if (existing is not null)
        {
            if (existing.RequestHash != hash)
                throw new InvalidOperationException("Action id was reused with different content.");
            return existing.Id;
        }
        db.CustomOrderPublicSubmissions.Add(new()
        {
            Id = request.ActionId,
            BookingChannelId = channel.Id,
            ClientTenantId = order.ClientTenantId,
            OutletId = order.OutletId,
            RequestHash = hash,
            PayloadJson = payload,
            Status = "NewAction",
            CreatedAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync(ct);
        return request.ActionId;
    }

    /// <summary>
    /// Returns only rows created strictly after afterUtc, oldest first, at most 100 at a time, so
    /// the caller advances by passing the last CreatedAtUtc it received. Rows stay "New" or
    /// "NewAction" until they are marked, so they come back if the cursor is not advanced. "New"
    /// maps to kind "Submission" and anything else to "CustomerAction".
    /// </summary>
    public async Task<List<IncomingCustomOrderSubmission>> GetIncomingAsync(
        int tenant, int outlet, DateTime afterUtc, CancellationToken ct)
    {
        var statuses = new[] { "New", "NewAction" };
        var batch = await db.CustomOrderPublicSubmissions.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.ClientTenantId == tenant && x.OutletId == outlet &&
                statuses.Contains(x.Status) && x.CreatedAtUtc > afterUtc)
            .OrderBy(x => x.CreatedAtUtc).Take(100)
            .Select(x => new IncomingCustomOrderSubmission(
                x.Id,
                x.Status == "New" ? "Submission" : "CustomerAction",
                x.ClientTenantId, x.OutletId, x.PayloadJson, x.CreatedAtUtc))
            .ToListAsync(ct);
        return batch;
    }

    public async Task MarkIncomingImportedAsync(
        int tenant, int outlet, IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // An empty id list returns without touching the database.
        if (ids.Count == 0) return;
        // Ids outside this tenant and outlet, or already past New/NewAction, are ignored silently.
        var rows = await db.CustomOrderPublicSubmissions.IgnoreQueryFilters()
            .Where(x => x.ClientTenantId == tenant && x.OutletId == outlet && ids.Contains(x.Id) &&
                (x.Status == "New" || x.Status == "NewAction"))
            .ToListAsync(ct);
        foreach (var row in rows)
        {
            // For an imported booking, only the attachments are removed from the stored payload.
            // RequestHash is left unchanged, so a later retry of the original submission still
            // matches and returns its id.
            if (row.Status == "New")
            {
                var submission = JsonSerializer.Deserialize<CustomOrderPublicRequest>(row.PayloadJson);
                // A payload that deserialises to null is left as it is but still marked imported.
                if (submission is not null)
                {
                    row.PayloadJson = JsonSerializer.Serialize(submission with
                    {
                        Attachments = Array.Empty<CustomOrderAttachmentInput>()
                    });
                }
            }
            row.Status = "Imported";
            row.ImportedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Moves pending customer actions to "StaleApproval". A single row that is not an ApproveQuote
    /// or ApproveProof carrying ExpectedUpdatedAtUtc throws before SaveChangesAsync, so no rows are
    /// saved by that call.
    /// </summary>
    public async Task RejectStaleApprovalsAsync(
        int tenant, int outlet, IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        var rows = await db.CustomOrderPublicSubmissions.IgnoreQueryFilters()
            .Where(x => x.ClientTenantId == tenant && x.OutletId == outlet && ids.Contains(x.Id) &&
                x.Status == "NewAction")
            .ToListAsync(ct);
        foreach (var row in rows)
        {
            var envelope = JsonSerializer.Deserialize<CustomOrderCustomerActionEnvelope>(row.PayloadJson);
            if (envelope?.Request.ExpectedUpdatedAtUtc is null ||
                envelope.Request.Action is not ("ApproveQuote" or "ApproveProof"))
            {
                throw new InvalidOperationException(
                    "Only a versioned customer approval can be rejected as stale.");
            }
            row.Status = "StaleApproval";
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task<CustomOrder> ImportIncomingAsync(
        IncomingCustomOrderSubmission submission, CancellationToken ct)
    {
        // Tenant and outlet must be positive before anything is read.
        if (submission.ClientTenantId <= 0 || submission.OutletId <= 0)
        {
            throw new InvalidOperationException("Incoming submission has no authority scope.");
        }
        if (submission.Kind == "CustomerAction")
        {
            return await ApplyCustomerActionAsync(submission, ct);
        }
        var payload = JsonSerializer.Deserialize<CustomOrderPublicRequest>(submission.PayloadJson)
            ?? throw new InvalidOperationException("Incoming submission payload is invalid.");
        // The row id must equal the SubmissionId inside the payload, so a payload cannot be
        // imported under another row's identity.
        if (payload.SubmissionId != submission.Id)
        {
            throw new InvalidOperationException("Incoming submission identity does not match its payload.");
        }
        // An order already created from this submission is returned as it is, which lets a
        // repeated import run without creating a second order.
        var existing = await db.CustomOrders.IgnoreQueryFilters().SingleOrDefaultAsync(
            x => x.ClientTenantId == submission.ClientTenantId && x.OutletId == submission.OutletId &&
                 x.SourceSubmissionId == submission.Id, ct);
        if (existing is not null) return existing;

        // The default product comes from the outlet's booking channel and is null when none is
        // set.
        var defaultProduct = await db.CustomOrderBookingChannels.IgnoreQueryFilters()
            .Where(x => x.ClientTenantId == submission.ClientTenantId && x.OutletId == submission.OutletId)
            .Select(x => x.DefaultProductId).SingleOrDefaultAsync(ct);
        // The tax rate is read only when the product belongs to the tenant and its category
        // belongs to this outlet. Otherwise the query yields its default value, and with no
        // default product the rate is 0.
        var taxRate = defaultProduct.HasValue
            ? (int?)defaultProduct.Value is { } productId
                ? await db.Products.IgnoreQueryFilters().Where(x =>
                    x.Id == productId && x.ClientTenantId == submission.ClientTenantId &&
                    x.Category != null && x.Category.OutletId == submission.OutletId)
                    .Select(x => x.TaxRate).SingleOrDefaultAsync(ct)
                : 0m
            : 0m;
        // The submission id is passed both first and as the source id near the end. Amounts not
        // given by the customer are passed as zero or empty. The single line carries the design
        // title, 1m, 0m, the tax rate and the default product, and the channel label is "Web".
        var request = new CustomOrderCreateRequest(
            submission.Id, payload.CustomerName, payload.Mobile, payload.Email,
            payload.Occasion, payload.DesignTitle, payload.Flavour, payload.Shape,
            payload.Finish, payload.ColourPalette, payload.DietaryNotes,
            payload.CakeMessage, string.Empty, payload.WeightKg, payload.Servings,
            payload.PromiseAtUtc, payload.FulfilmentType, payload.DeliveryRecipient,
            payload.DeliveryMobile, payload.DeliveryAddressLine1,
            payload.DeliveryAddressLine2, payload.DeliveryLandmark,
            payload.DeliveryCity, payload.DeliveryState, payload.DeliveryPostalCode,
            0m, 0m, payload.DeliveryWindow, payload.DeliveryInstructions, string.Empty,
            0m, 0m, 0m, string.Empty,
            [new CustomOrderLineInput(payload.DesignTitle, 1m, 0m, taxRate, defaultProduct, null)],
            payload.Attachments, submission.Id, "Web");
        return await CreateAsync(submission.ClientTenantId, submission.OutletId, request, "Customer booking", ct);
    }

    /// <summary>
    /// Both approvals go to the shared transition and proof paths with the submission id and
    /// ExpectedUpdatedAtUtc, and those paths return the order. Any other action is handled below as
    /// a change request.
    /// </summary>
    private async Task<CustomOrder> ApplyCustomerActionAsync(
        IncomingCustomOrderSubmission submission, CancellationToken ct)
    {
        var envelope = JsonSerializer.Deserialize<CustomOrderCustomerActionEnvelope>(submission.PayloadJson)
            ?? throw new InvalidOperationException("Customer action payload is invalid.");
        if (envelope.Request.ActionId != submission.Id)
            throw new InvalidOperationException("Customer action identity mismatch.");
        var order = await db.CustomOrders.IgnoreQueryFilters().SingleOrDefaultAsync(
            x => x.CustomerToken == envelope.Token && x.ClientTenantId == submission.ClientTenantId &&
                 x.OutletId == submission.OutletId, ct) ?? throw new KeyNotFoundException(
                    "Customer action order is not present on this Hub.");
        if (envelope.Request.Action == "ApproveQuote")
            return await TransitionAsync(submission.ClientTenantId, submission.OutletId, new CustomOrderTransitionRequest(
                submission.Id, order.Id, "Confirmed", envelope.Request.Note,
                envelope.Request.ExpectedUpdatedAtUtc), "Customer", ct);
        if (envelope.Request.Action == "ApproveProof")
            return await RecordProofAsync(submission.ClientTenantId, submission.OutletId, new CustomOrderProofRequest(
                submission.Id, order.Id, envelope.Request.Note, [], "Approve",
                envelope.Request.ExpectedUpdatedAtUtc), "Customer", ct);
        // The replay check uses a hash of the whole envelope. A command already stored under this
        // id returns its order without writing again, or throws if the content or scope differs.
        var hash = Hash(envelope);
        var replay = await ResolveReplayAsync(
            submission.Id, hash, submission.ClientTenantId, submission.OutletId, ct);
        if (replay is not null) return replay;
        // The serializable transaction covers the write guard, the status check and the three
        // writes, so they commit together or not at all.
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        if (writeGuard is not null)
            await writeGuard.EnsureCloudWriteAllowedAsync(submission.OutletId, ct);
        if (order.Status != "ProofApproval")
            throw new InvalidOperationException("This order is not awaiting design approval.");
        // Only ProofStatus changes. Status stays the same, so the event records an equal from and
        // to status along with the customer's note.
        order.ProofStatus = "ChangesRequested";
        order.UpdatedAtUtc = DateTime.UtcNow;
        db.CustomOrderStatusEvents.Add(Event(order, order.Status, order.Status,
            $"Customer requested design changes: {envelope.Request.Note}", "Customer", order.UpdatedAtUtc));
        // The command row stores the id and hash so that ResolveReplayAsync recognises a retry of
        // this action.
        db.CustomOrderCommands.Add(Command(
            submission.Id, submission.ClientTenantId, submission.OutletId, order.Id,
            "CustomerAction", hash, order.UpdatedAtUtc));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return order;
    }

    private async Task EnsureScopeAsync(int tenant, int outlet, CancellationToken ct)
    {
        // Both ids must be positive, and the outlet row must belong to the tenant.
        if (tenant <= 0 || outlet <= 0 ||
            !await db.Outlets.IgnoreQueryFilters().AnyAsync(x => x.ClientTenantId == tenant && x.Id == outlet, ct))
        {
            throw new InvalidOperationException("Outlet does not belong to the active tenant.");
        }
    }

    /// <summary>
    /// This lookup does not use IgnoreQueryFilters, so the context's global filters apply on top of
    /// the explicit id, tenant and outlet match.
    /// </summary>
    private async Task<CustomOrder> ScopedOrderAsync(Guid id, int tenant, int outlet, CancellationToken ct) =>
        await db.CustomOrders.SingleOrDefaultAsync(
            x => x.Id == id && x.ClientTenantId == tenant && x.OutletId == outlet, ct)
            ?? throw new KeyNotFoundException("Custom order was not found in the active outlet.");

    /// <summary>
    /// Returns null when the command id has not been used. On reuse, tenant, outlet and hash must
    /// all match, and the stored order is returned. SingleAsync throws if that order is no longer
    /// in scope.
    /// </summary>
    private async Task<CustomOrder?> ResolveReplayAsync(
        Guid commandId, string hash, int tenant, int outlet, CancellationToken ct)
    {
        if (commandId == Guid.Empty)
            throw new InvalidOperationException("A retry-safe command id is required.");
        var prior = await db.CustomOrderCommands.IgnoreQueryFilters().AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == commandId, ct);
        if (prior is null) return null;
        if (prior.ClientTenantId != tenant || prior.OutletId != outlet || prior.RequestHash != hash)
        {
            throw new InvalidOperationException("Command id was already used with different content or scope.");
        }
        return await db.CustomOrders.IgnoreQueryFilters().SingleAsync(
            x => x.Id == prior.CustomOrderId && x.ClientTenantId == tenant && x.OutletId == outlet, ct);
    }
}

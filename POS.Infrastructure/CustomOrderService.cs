/*
 * Manages custom cake orders for a single tenant and outlet through PosDbContext: listing open
 * orders, capturing a new brief, reading full detail, pricing a quote, recording design-proof
 * decisions, moving status and taking payments. Each write hashes its request and asks
 * ResolveReplayAsync about the command id, returning the earlier order when one comes back.
 * Otherwise it opens a serializable transaction, consults the optional write guard, applies its
 * changes and adds a command record. One SaveChangesAsync then stores the changes and that record
 * together before commit. Create, quote, proof and transition writes append a status event, while
 * payments post a pair of ledger entries instead.
 */
using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure;

public sealed partial class CustomOrderService(
    PosDbContext db,
    IOutletOperationalModeGuard? writeGuard = null,
    IOwnerAdminRepository? taxRules = null)
{
    /// <summary>
    /// Returns at most 250 summaries of live orders in the outlet, excluding soft-deleted rows,
    /// ordered by promised time and then by the status text. A search, when given, matches anywhere
    /// in the order number, customer name or mobile.
    /// </summary>
    public async Task<IReadOnlyList<CustomOrderSummary>> ListAsync(
        int tenant,
        int outlet,
        string? search,
        CancellationToken ct)
    {
        // Trimming turns a whitespace-only search into an empty string, which the filter below
        // treats the same as no search.
        var normalized = search?.Trim();
        // Statuses outside this list, such as Completed and Cancelled as used elsewhere in this
        // class, never appear in the list.
        var statuses = new[]
        {
            "Draft", "Enquiry", "Quoted", "Confirmed", "Production", "Ready", "OutForDelivery"
        };
        // Take runs after the ordering, so the 250 orders kept are those with the earliest promise
        // times.
        var rows = await db.CustomOrders.AsNoTracking()
            .Where(x => x.ClientTenantId == tenant && x.OutletId == outlet && x.DeletedAt == null)
            .Where(x => statuses.Contains(x.Status))
            .Where(x => normalized == null || normalized == string.Empty ||
                x.OrderNumber.Contains(normalized) || x.CustomerName.Contains(normalized) ||
                x.Mobile.Contains(normalized))
            .OrderBy(x => x.PromiseAtUtc)
            .ThenBy(x => x.Status)
            .Take(250)
            .Select(x => new CustomOrderSummary {
                Id = x.Id, OrderNumber = x.OrderNumber, CustomerName = x.CustomerName, Mobile = x.Mobile,
                Occasion = x.Occasion, Status = x.Status, DesignStatus = x.DesignStatus,
                FulfilmentType = x.FulfilmentType, DeliveryWindow = x.DeliveryWindow,
                PromiseAtUtc = x.PromiseAtUtc, TotalAmount = x.TotalAmount, PaidAmount = x.PaidAmount,
                AssignedTo = x.AssignedTo, DeliveryCity = x.DeliveryCity
            }).ToListAsync(ct);
        return rows;
    }

    /// <summary>
    /// Runs validation, scope and location checks before the replay lookup, so a replayed command
    /// is still validated. It then builds the order, lines, attachments, first event and default
    /// tasks in memory and persists them with the command record in one save.
    /// </summary>
    public async Task<CustomOrder> CreateAsync(
        int tenant,
        int outlet,
        CustomOrderCreateRequest request,
        string actor,
        CancellationToken ct)
    {
        ValidateCreate(request);
        await EnsureScopeAsync(tenant, outlet, ct);
        // The delivery state and city are checked only for home delivery; pickup orders may carry
        // any text there.
        if (request.FulfilmentType == "HomeDelivery") {
            await ValidateDeliveryLocationAsync(request.DeliveryState, request.DeliveryCity, ct);
        }
        // Orders created from a source submission skip the photo-count check.
        if (!request.SourceSubmissionId.HasValue) {
            await ValidatePhotoCountAsync(tenant, outlet, request.Attachments.Count, ct);
        }
        // The hash goes to ResolveReplayAsync and is stored with the command below, so the same
        // command id can be matched against the same request.
        var hash = Hash(request);
        var replay = await ResolveReplayAsync(request.CommandId, hash, tenant, outlet, ct);
        if (replay != null) return replay;
        // Disposing the transaction without reaching CommitAsync rolls it back, so any throw after
        // this point leaves nothing written.
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        if (writeGuard != null) await writeGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
        var now = DateTime.UtcNow;
        // OrderNumber joins the UTC date with the first six hex digits of the command id,
        // uppercased, so command id 3fa85f64-… gives ZB-CO-yyyyMMdd-3FA85F. Web briefs start as
        // Enquiry and others as Draft. Every trimmed string in the request must be non-null, or
        // Trim throws.
        var order = new CustomOrder {
            Id = Guid.NewGuid(), ClientTenantId = tenant, OutletId = outlet,
            SourceSubmissionId = request.SourceSubmissionId, CustomerToken = Guid.NewGuid(),
            OrderNumber = $"ZB-CO-{now:yyyyMMdd}-{request.CommandId.ToString("N")[..6].ToUpperInvariant()}",
            Source = request.Source, Status = request.Source == "Web" ? "Enquiry" : "Draft",
            CustomerName = request.CustomerName.Trim().ToUpperInvariant(), Mobile = request.Mobile.Trim(),
            Email = request.Email.Trim(), Occasion = request.Occasion.Trim(), DesignTitle = request.DesignTitle.Trim(),
            Flavour = request.Flavour.Trim(), Shape = request.Shape.Trim(), Finish = request.Finish.Trim(),
            ColourPalette = request.ColourPalette.Trim(), DietaryNotes = request.DietaryNotes.Trim(),
            CakeMessage = request.CakeMessage.Trim(), InternalNotes = request.InternalNotes.Trim(),
            WeightKg = request.WeightKg, Servings = request.Servings, PromiseAtUtc = request.PromiseAtUtc,
            FulfilmentType = request.FulfilmentType, DeliveryRecipient = request.DeliveryRecipient.Trim(),
            DeliveryMobile = request.DeliveryMobile.Trim(),
            DeliveryAddressLine1 = request.DeliveryAddressLine1.Trim(),
            DeliveryAddressLine2 = request.DeliveryAddressLine2.Trim(),
            DeliveryLandmark = request.DeliveryLandmark.Trim(), DeliveryCity = request.DeliveryCity.Trim(),
            DeliveryState = request.DeliveryState.Trim(), DeliveryPostalCode = request.DeliveryPostalCode.Trim(),
            DeliveryDistanceKm = request.DeliveryDistanceKm, DeliveryFee = request.DeliveryFee,
            DeliveryWindow = request.DeliveryWindow.Trim(),
            DeliveryInstructions = request.DeliveryInstructions.Trim(),
            DeliveryPartner = request.DeliveryPartner.Trim(), DiscountAmount = request.DiscountAmount,
            AdvanceRequired = request.AdvanceRequired, EstimatedCost = request.EstimatedCost,
            AssignedTo = request.AssignedTo.Trim(),
            ProofStatus = "Pending", CreatedBy = actor, CreatedAtUtc = now, UpdatedAtUtc = now
        };
        // The position in the request becomes SortOrder, which DetailsAsync later uses to return
        // lines in their original order.
        foreach (var (input, index) in request.Lines.Select((value, index) => (value, index))) {
            // Example: quantity 2 at 249.995 gives a net of 499.99. At a 5% rate, tax is 24.9995,
            // which rounds away from zero to 25.00, so LineTotal is 524.99.
            var net = decimal.Round(input.Quantity * input.UnitPrice, 2, MidpointRounding.AwayFromZero);
            var tax = decimal.Round(net * input.TaxRate / 100m, 2, MidpointRounding.AwayFromZero);
            order.Lines.Add(new CustomOrderLine {
                Id = Guid.NewGuid(), ClientTenantId = tenant, OutletId = outlet, CustomOrderId = order.Id,
                ProductId = input.ProductId, ProductVariantId = input.ProductVariantId,
                Description = input.Description.Trim(), Quantity = input.Quantity,
                UnitPrice = input.UnitPrice, TaxRate = input.TaxRate, LineTotal = net + tax, SortOrder = index
            });
            // The order totals add up the rounded line values, so they match the sum of the lines
            // exactly.
            order.Subtotal += net; order.TaxAmount += tax;
        }
        // Tax is taken on the undiscounted net. Example: subtotal 500, discount 50, tax 25 and
        // delivery 40 give a total of 515.
        order.TotalAmount = order.Subtotal - order.DiscountAmount + order.TaxAmount + order.DeliveryFee;
        // The throw comes before any save, so the rollback on dispose discards the whole order.
        if (order.AdvanceRequired > order.TotalAmount) throw new InvalidOperationException("Required advance cannot exceed the order total.");
        // Images are optimized first, and duplicates are then removed by their resulting hash,
        // keeping the first. Each stored key gets its own fresh GUID, and Path.GetFileName drops
        // any directory part from the supplied name.
        foreach (var image in request.Attachments.Select(CustomOrderImages.Optimize).DistinctBy(x => x.Sha256)) {
            order.Attachments.Add(new CustomOrderAttachment {
                Id = Guid.NewGuid(), ClientTenantId = tenant, OutletId = outlet, CustomOrderId = order.Id,
                Kind = image.Kind, StorageKey = $"{tenant}/{outlet}/{order.Id:N}/{Guid.NewGuid():N}",
                FileName = Path.GetFileName(image.FileName), ContentType = image.ContentType,
                Sha256 = image.Sha256.ToLowerInvariant(), SizeBytes = image.SizeBytes,
                ContentBase64 = image.ContentBase64, CreatedAtUtc = now
            });
        }
        // The first event has an empty from-status because the order had no earlier state.
        order.StatusEvents.Add(Event(order, string.Empty, order.Status, "Order brief captured", actor, now));
        foreach (var task in DefaultTasks(order, now)) order.ProductionTasks.Add(task);
        db.CustomOrders.Add(order);
        // The command row is saved in the same transaction as the order, so a replay record exists
        // only if the order itself was committed.
        db.CustomOrderCommands.Add(Command(request.CommandId, tenant, outlet, order.Id, "Create", hash, now));
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return order;
    }

    /// <summary>
    /// Throws when the order is absent, soft-deleted or outside the tenant and outlet. The child
    /// queries filter only by order id, which is enough once that scope check has passed. They run
    /// one after another on the same context, and payments and events come newest first.
    /// </summary>
    public async Task<CustomOrderDetail> DetailsAsync(int tenant, int outlet, Guid id, CancellationToken ct)
    {
        var order = await db.CustomOrders.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ClientTenantId == tenant && x.OutletId == outlet && x.Id == id && x.DeletedAt == null, ct)
            ?? throw new InvalidOperationException("Custom order was not found.");
        return new CustomOrderDetail {
            Order = order,
            Lines = await db.CustomOrderLines.AsNoTracking().Where(x => x.CustomOrderId == id).OrderBy(x => x.SortOrder).ToListAsync(ct),
            Attachments = await db.CustomOrderAttachments.AsNoTracking().Where(x => x.CustomOrderId == id).OrderBy(x => x.CreatedAtUtc).ToListAsync(ct),
            Tasks = await db.CustomOrderProductionTasks.AsNoTracking().Where(x => x.CustomOrderId == id).OrderBy(x => x.Sequence).ToListAsync(ct),
            Payments = await db.CustomOrderPayments.AsNoTracking().Where(x => x.CustomOrderId == id).OrderByDescending(x => x.ReceivedAtUtc).ToListAsync(ct),
            StatusEvents = await db.CustomOrderStatusEvents.AsNoTracking().Where(x => x.CustomOrderId == id).OrderByDescending(x => x.ChangedAtUtc).ToListAsync(ct),
            AccountEntries = await db.CustomOrderAccountEntries.AsNoTracking().Where(x => x.CustomOrderId == id).OrderBy(x => x.PostedAtUtc).ToListAsync(ct)
        };
    }

    /// <summary>
    /// Replaces the price of a single-line order with one billing product at a given price, then
    /// recomputes tax, delivery and the total and marks the order Quoted.
    /// </summary>
    public async Task<CustomOrder> QuoteAsync(int tenant, int outlet, CustomOrderQuoteRequest request, string actor, CancellationToken ct)
    {
        await EnsureScopeAsync(tenant, outlet, ct);
        var hash = Hash(request);
        var replay = await ResolveReplayAsync(request.CommandId, hash, tenant, outlet, ct);
        if (replay != null) return replay;
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        if (writeGuard != null) await writeGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
        var order = await ScopedOrderAsync(request.OrderId, tenant, outlet, ct);
        // Once any payment is recorded, the order can no longer be re-quoted, even while still in
        // an allowed status.
        if (order.Status is not ("Draft" or "Enquiry" or "Quoted") || order.PaidAmount > 0m) {
            throw new InvalidOperationException("Only an unpaid draft or enquiry can be quoted or revised.");
        }
        // The caller must send the UpdatedAtUtc it last saw, and the stored value must match it
        // exactly; any other write to the order in between rejects the quote.
        if (order.UpdatedAtUtc != request.ExpectedUpdatedAtUtc) {
            throw new InvalidOperationException("This order changed. Refresh it before preparing the quote.");
        }
        if (request.Price <= 0m || request.AdvanceRequired < 0m || request.DeliveryFee < 0m) {
            throw new InvalidOperationException("Enter a positive price and non-negative advance and delivery charge.");
        }
        if (order.FulfilmentType != "HomeDelivery" && request.DeliveryFee != 0m) {
            throw new InvalidOperationException("Pickup orders cannot have a delivery charge.");
        }
        // Query filters are bypassed, so tenant, outlet (through the product's category) and
        // active state are all checked explicitly here.
        var product = await db.Products.IgnoreQueryFilters().SingleOrDefaultAsync(x =>
            x.Id == request.ProductId && x.ClientTenantId == tenant && x.Category != null && x.Category.OutletId == outlet && x.IsActive, ct)
            ?? throw new InvalidOperationException("Select an active billing product in this outlet.");
        // This loads the lines onto the tracked order so the one-line rule can be checked and that
        // line edited in place.
        await db.Entry(order).Collection(x => x.Lines).LoadAsync(ct);
        if (order.Lines.Count != 1) {
            throw new InvalidOperationException("Multi-line orders require a line-by-line quote; this editor supports single-cake orders.");
        }
        var line = order.Lines.Single();
        line.ProductId = product.Id;
        line.ProductVariantId = null;
        line.Quantity = 1m;
        // The quote sets quantity 1 and clears any discount from the brief. Example: price 1000
        // with a 5% product rate gives tax 50.00 and a line total of 1050. A delivery fee of 60
        // then makes the total 1110.
        line.UnitPrice = decimal.Round(request.Price, 2);
        line.TaxRate = product.TaxRate;
        order.Subtotal = line.UnitPrice;
        order.DiscountAmount = 0m;
        order.TaxAmount = decimal.Round(order.Subtotal * product.TaxRate / 100m, 2, MidpointRounding.AwayFromZero);
        line.LineTotal = order.Subtotal + order.TaxAmount;
        order.DeliveryFee = decimal.Round(request.DeliveryFee, 2);
        order.TotalAmount = line.LineTotal + order.DeliveryFee;
        if (request.AdvanceRequired > order.TotalAmount) {
            throw new InvalidOperationException("Advance cannot exceed the quoted total.");
        }
        order.AdvanceRequired = decimal.Round(request.AdvanceRequired, 2);
        order.AssignedTo = request.AssignedTo.Trim();
        // The old status is kept before it is overwritten so the event can record the move.
        var from = order.Status;
        order.Status = "Quoted";
        order.UpdatedAtUtc = DateTime.UtcNow;
        // The note is appended after the amounts, and a null note adds nothing.
        db.CustomOrderStatusEvents.Add(Event(order, from, "Quoted",
            $"Quote prepared: {order.TotalAmount:N2}; advance {order.AdvanceRequired:N2}. {request.Note}",
            actor, order.UpdatedAtUtc));
        db.CustomOrderCommands.Add(Command(request.CommandId, tenant, outlet, order.Id, "Quote", hash, order.UpdatedAtUtc));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return order;
    }

    /// <summary>
    /// Records a design-proof decision without changing the order status, which is why the event's
    /// from and to values are proof statuses.
    /// </summary>
    public async Task<CustomOrder> ProofAsync(
        int tenant,
        int outlet,
        CustomOrderProofRequest request,
        string actor,
        CancellationToken ct)
    {
        // The proof status must match one of these four exactly, including letter case and the
        // space in Changes Requested.
        if (request.ProofStatus is not "Pending" and not "Approved" and not "Changes Requested" and not "Rejected") {
            throw new InvalidOperationException("Unsupported proof status.");
        }
        var hash = Hash(request);
        var replay = await ResolveReplayAsync(request.CommandId, hash, tenant, outlet, ct);
        if (replay != null) return replay;
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var order = await ScopedOrderAsync(request.OrderId, tenant, outlet, ct);
        if (writeGuard != null) await writeGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
        var now = DateTime.UtcNow;
        var previousProof = order.ProofStatus;
        order.ProofStatus = request.ProofStatus;
        // Approval marks the design Reviewed and stamps the approver and time. Any other status
        // clears the approver and time, so a later decision revokes approval, but DesignStatus is
        // left as it was.
        order.DesignStatus = request.ProofStatus == "Approved" ? "Reviewed" : order.DesignStatus;
        order.ProofApprovedBy = request.ProofStatus == "Approved" ? actor : null;
        order.ProofApprovedAtUtc = request.ProofStatus == "Approved" ? now : null;
        order.UpdatedAtUtc = now;
        db.CustomOrderStatusEvents.Add(Event(order, previousProof, request.ProofStatus,
            string.IsNullOrWhiteSpace(request.Note) ? "Design proof updated" : request.Note, actor, now));
        db.CustomOrderCommands.Add(Command(request.CommandId, tenant, outlet, order.Id, "Proof", hash, now));
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return order;
    }

    /// <summary>
    /// Moves an order to a status allowed by the Transitions table from its current status, with
    /// extra gates for completion and production, and stamps timestamps and an event.
    /// </summary>
    public async Task<CustomOrder> TransitionAsync(
        int tenant,
        int outlet,
        CustomOrderTransitionRequest request,
        string actor,
        CancellationToken ct)
    {
        var hash = Hash(request);
        var replay = await ResolveReplayAsync(request.CommandId, hash, tenant, outlet, ct);
        if (replay != null) return replay;
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var order = await ScopedOrderAsync(request.OrderId, tenant, outlet, ct);
        if (writeGuard != null) await writeGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
        // Completing an order goes through final invoicing instead, so a Completed request is
        // refused here in any letter case.
        if (string.Equals(request.Status, "Completed", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Use final invoicing to complete an order.");
        if (request.ExpectedUpdatedAtUtc.HasValue) {
            // Reloading replaces the tracked values with the stored row, so the staleness check
            // compares against the database and not against an earlier in-memory copy. The
            // dedicated exception type lets callers tell this case apart.
            await db.Entry(order).ReloadAsync(ct);
            if (order.UpdatedAtUtc != request.ExpectedUpdatedAtUtc.Value) {
                throw new StaleCustomerOrderApprovalException(
                    "The order changed after the customer reviewed it. Request a new approval.");
            }
        }
        // When the outlet has no booking-channel row, the null falls back to true, so proof
        // approval is required unless a row turns it off.
        var proofRequired = await db.CustomOrderBookingChannels.IgnoreQueryFilters().Where(x =>
            x.ClientTenantId == tenant && x.OutletId == outlet)
            .Select(x => (bool?)x.ProofApprovalRequired).FirstOrDefaultAsync(ct) ?? true;
        // Example: with an advance of 300 and 250 paid, production is refused; it is also refused
        // when approval is required and the proof is anything but Approved.
        if (string.Equals(request.Status, "Production", StringComparison.OrdinalIgnoreCase) &&
            (order.PaidAmount < order.AdvanceRequired || (proofRequired && order.ProofStatus != "Approved"))) {
            throw new InvalidOperationException("Record the required advance and design approval before production.");
        }
        // The target status is matched ignoring case, and the spelling from the transition table is
        // what gets stored in order.Status.
        if (!Transitions.TryGetValue(order.Status, out var allowed) ||
            !allowed.Contains(request.Status, StringComparer.OrdinalIgnoreCase)) {
            throw new InvalidOperationException($"Custom order cannot move from {order.Status} to {request.Status}.");
        }
        var target = allowed.First(x => string.Equals(x, request.Status, StringComparison.OrdinalIgnoreCase));
        var from = order.Status;
        var now = DateTime.UtcNow;
        order.Status = target;
        order.UpdatedAtUtc = now;
        // ConfirmedAtUtc is overwritten each time the order enters Confirmed.
        if (target == "Confirmed") order.ConfirmedAtUtc = now;
        if (target == "Completed") {
            order.CompletedAtUtc = now;
            AddCompletionAccounting(order, request.CommandId, now);
        }
        // The event stores the table spelling of the target and the caller's note unchanged.
        db.CustomOrderStatusEvents.Add(Event(order, from, target, request.Note, actor, now));
        db.CustomOrderCommands.Add(Command(request.CommandId, tenant, outlet, order.Id, "Transition", hash, now));
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return order;
    }

    /// <summary>
    /// Adds a receipt to an open order, caps the total paid at the order total, and posts a
    /// matching debit and credit for the amount.
    /// </summary>
    public async Task<CustomOrder> RecordPaymentAsync(
        int tenant,
        int outlet,
        CustomOrderPaymentRequest request,
        string actor,
        CancellationToken ct)
    {
        // The amount check runs before the replay lookup, so a replay with a non-positive amount
        // is rejected as well.
        if (request.Amount <= 0m) throw new InvalidOperationException("Payment amount must be positive.");
        var hash = Hash(request);
        var replay = await ResolveReplayAsync(request.CommandId, hash, tenant, outlet, ct);
        if (replay != null) return replay;
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var order = await ScopedOrderAsync(request.OrderId, tenant, outlet, ct);
        if (writeGuard != null) await writeGuard.EnsureCloudWriteAllowedAsync(outlet, ct);
        if (order.Status is "Completed" or "Cancelled") throw new InvalidOperationException("This order is closed.");
        // The method and kind must match exactly, including letter case, unlike the status in
        // TransitionAsync.
        if (request.Method is not ("Cash" or "UPI" or "Card") || request.Kind is not ("Advance" or "Balance")) {
            throw new InvalidOperationException("Choose a supported payment method and receipt type.");
        }
        if (request.Method != "Cash" && string.IsNullOrWhiteSpace(request.Reference)) {
            throw new InvalidOperationException("A transaction reference is required for non-cash receipts.");
        }
        // A UPI or card reference may appear only once per method within this order; cash receipts
        // skip this check, and other orders may use the same reference.
        if (request.Method != "Cash" && await db.CustomOrderPayments.AnyAsync(x =>
            x.ClientTenantId == tenant && x.OutletId == outlet && x.CustomOrderId == order.Id &&
            x.Method == request.Method && x.Reference == request.Reference, ct)) {
            throw new InvalidOperationException("This transaction reference is already recorded for this order. Refresh the receipts before collecting again.");
        }
        // Example: with a total of 1110 and 800 already paid, a payment of 400 would reach 1200
        // and is refused, while 310 brings the balance exactly to zero.
        if (order.PaidAmount + request.Amount > order.TotalAmount) {
            throw new InvalidOperationException("Payment exceeds the outstanding balance.");
        }
        var now = DateTime.UtcNow;
        order.PaidAmount += request.Amount;
        order.UpdatedAtUtc = now;
        db.CustomOrderPayments.Add(new CustomOrderPayment {
            Id = Guid.NewGuid(), CustomOrderId = order.Id, ClientTenantId = tenant, OutletId = outlet,
            CommandId = request.CommandId, Amount = request.Amount, Method = request.Method,
            Reference = request.Reference, Kind = request.Kind, ReceivedAtUtc = now, ReceivedBy = actor
        });
        // The debit account depends on the method through PaymentAccount, and both Advance and
        // Balance receipts are recorded the same way in the ledger.
        db.CustomOrderAccountEntries.Add(new CustomOrderAccountEntry {
            Id = Guid.NewGuid(), CustomOrderId = order.Id, ClientTenantId = tenant, OutletId = outlet,
            CommandId = request.CommandId, EntryType = "Payment", AccountCode = PaymentAccount(request.Method),
            Debit = request.Amount, PaymentMethod = request.Method, PostedAtUtc = now
        });
        // This credit equals the debit above, so each payment posts a balanced pair, and both
        // reference the command id.
        db.CustomOrderAccountEntries.Add(new CustomOrderAccountEntry {
            Id = Guid.NewGuid(), CustomOrderId = order.Id, ClientTenantId = tenant, OutletId = outlet,
            CommandId = request.CommandId, EntryType = "Payment", AccountCode = "CUSTOMER_ADVANCES",
            Credit = request.Amount, PaymentMethod = request.Method, PostedAtUtc = now
        });
        // The command row shares the save with the payment, so a retried command finds it and
        // returns the order without collecting twice.
        db.CustomOrderCommands.Add(Command(request.CommandId, tenant, outlet, order.Id, "Payment", hash, now));
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return order;
    }
}

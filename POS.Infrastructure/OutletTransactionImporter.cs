/*
 * Applies each kind of outlet snapshot to the Cloud database through the one PosDbContext the
 * class holds, and provides the helpers those handlers share. ImportAsync's dispatch calls one
 * Apply method per entity type. Most of these first check that the snapshot's tenant and outlet
 * match the envelope, then turn outlet-local references into Cloud ids by sync id or account code.
 * They then either insert a copy with its key zeroed or overwrite the mapped columns of the
 * tracked Cloud row, saving a parent before adding the child rows that need its generated key. The
 * fingerprint helpers clear per-database keys and date kinds so a row read here and the same row
 * from the outlet compare alike. Rejections throw InvalidOperationException, so ImportAsync rolls
 * back everything the handler wrote.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.DataProtection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient.Server;
using System.Linq;
using POS.Shared.Services;
using System.Net.Http;
using System.Net.Http.Json;
using POS.Shared.Entities;
using POS.Shared.Dtos;
using POS.Application.Interfaces;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Enums;
using POS.Infrastructure.Messaging;

namespace POS.Infrastructure;
public sealed partial class OutletTransactionImporter(PosDbContext db)
{
    /// <summary>
    /// Rows are fingerprinted in place: OccurredAt's Kind is reset on the caller's own objects, so
    /// the caller sees that change afterwards.
    /// </summary>
    internal static string[] PostingFingerprints(IEnumerable<OutletFinancialPosting> rows) => rows
            .Select(x =>
            {
                // The Kind is cleared so the same wall-clock time yields the same JSON whether it
                // arrived as Utc, Local or Unspecified.
                x.OccurredAt = DateTime.SpecifyKind(x.OccurredAt, DateTimeKind.Unspecified);
                // Sorting the canonical strings ordinally makes the result independent of row
                // order; duplicate rows stay as duplicates.
                return BillingRequestFingerprint.CanonicalJson(x);
            })
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();
    /// <summary>
    /// Names "Id" plus SupplierId and PaymentAccountId as local keys, so ReceiptFingerprint resets
    /// all three. ApplyGoodsReceiptAsync resolves the supplier and payment account separately for
    /// each database, so those values would otherwise make the Cloud row and the outlet's snapshot
    /// of the same receipt differ.
    /// </summary>
    internal static string GoodsReceiptFingerprint(GoodsReceiptNote value) => ReceiptFingerprint(value, "Id", nameof(GoodsReceiptNote.SupplierId), nameof(GoodsReceiptNote.PaymentAccountId));
    /// <summary>
    /// Each line loses its own Id and its parent key before being serialised. The strings are then
    /// sorted ordinally, so SequenceEqual in ApplyGoodsReceiptAsync matches the same set of lines
    /// whatever order they were loaded or sent in.
    /// </summary>
    internal static string[] GoodsReceiptLineFingerprints(IEnumerable<GoodsReceiptNoteLine> lines) => lines.Select(x => ReceiptFingerprint(x, "Id", nameof(GoodsReceiptNoteLine.GoodsReceiptNoteId))).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Only OrderDate, CreatedAt and UpdatedAt have their Kind cleared here.
    /// ApplyPurchaseOrderAsync uses this on the Cloud row, on the outlet's new order and on its
    /// Before copy, and compares the results as strings.
    /// </summary>
    internal static string PurchaseOrderFingerprint(PurchaseOrder value)
    {
        // A copy is zeroed, not the original, because the identity and supplier keys are assigned
        // per database and would make repeated submissions differ.
        var x = OutletSnapshotScalars.Copy(value);
        x.Id = 0;
        x.SupplierId = 0;
        // Clearing the Kind means a value that carries Utc or Local after JSON deserialisation
        // serialises the same as one with no kind.
        x.OrderDate = DateTime.SpecifyKind(x.OrderDate, DateTimeKind.Unspecified);
        x.CreatedAt = DateTime.SpecifyKind(x.CreatedAt, DateTimeKind.Unspecified);
        x.UpdatedAt = DateTime.SpecifyKind(x.UpdatedAt, DateTimeKind.Unspecified);
        return BillingRequestFingerprint.CanonicalJson(x);
    }

    /// <summary>
    /// Each line's copy has Id and PurchaseOrderId zeroed, and the sorted strings ignore line
    /// order. For example, lines A and B read from the Cloud and B and A sent by the outlet give
    /// equal arrays, while a line sent twice still counts twice.
    /// </summary>
    internal static string[] PurchaseOrderLineFingerprints(IEnumerable<PurchaseOrderLine> lines) => lines
        .Select(x => { var y = OutletSnapshotScalars.Copy(x); y.Id = 0; y.PurchaseOrderId = 0; return BillingRequestFingerprint.CanonicalJson(y); })
        .OrderBy(x => x, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Returns null only when both code and local id are absent; a local id with no code is
    /// rejected.
    /// </summary>
    async Task<int?> ResolveReceiptPaymentAccountIdAsync(string? code, int? localId, int tenant, int outlet, CancellationToken ct)
    {
        // A receipt with neither a code nor a local payment account has no payment account, and
        // null is stored.
        if (!localId.HasValue && code is null) return null;
        // A code that is null while a local id is present, or a code that is empty or only
        // whitespace, ends here. For example, code "" with no local id is not null, so it passes
        // the check above and throws here.
        if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Receipt payment account identity is missing.");
        // An account without an outlet is shared across the tenant's outlets. If two accounts
        // share the code, SingleOrDefaultAsync throws.
        var receiptPaymentAccount = await db.FinancialAccounts
            .Where(x => x.ClientTenantId == tenant && x.Code == code! && (x.OutletId == null || x.OutletId == outlet))
            .Select(x => (int?)x.Id)
            .SingleOrDefaultAsync(ct);
        // A null from the query means no account with this code exists for this outlet or
        // tenant-wide yet. The throw abandons the whole import.
        return receiptPaymentAccount ?? throw new InvalidOperationException("Receipt payment account has not synchronized.");
    }

    /// <summary>
    /// A copy of the receipt row with the per-database keys named in <paramref name="localKeys"/>
    /// zeroed and every date stripped of its kind, so the same receipt fingerprints alike on the
    /// outlet and in the Cloud.
    /// </summary>
    internal static string ReceiptFingerprint<T>(T value, params string[] localKeys) where T : class, new()
    {
        var copy = OutletSnapshotScalars.Copy(value);
        // Only properties with both a getter and a setter are visited. A read-only property is
        // neither cleared nor stripped of its kind.
        foreach (var property in typeof(T).GetProperties().Where(x => x.CanRead && x.CanWrite))
        {
            // Local key names must match property names exactly. A value-type property gets the
            // result of Activator.CreateInstance: 0 for int, and null for a Nullable<int> such as
            // an optional account id. A reference-type property is set to null.
            if (localKeys.Contains(property.Name))
                property.SetValue(copy, property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
            else if (property.GetValue(copy) is DateTime date)
                property.SetValue(copy, DateTime.SpecifyKind(date, DateTimeKind.Unspecified));
        }
        return BillingRequestFingerprint.CanonicalJson(copy);
    }

    /// <summary>
    /// A JSON null payload is treated as a missing snapshot, never as nothing to apply.
    /// </summary>
    private static T Read<T>(OutletCommandOutboxService.AcceptedOperationEnvelope envelope) =>
        JsonSerializer.Deserialize<T>(envelope.PayloadJson)
        ?? throw new InvalidOperationException("The transaction snapshot payload is missing.");

    /// <summary>
    /// Names the Hub operation in session context, so Cloud feed capture can recognise the rows
    /// this import writes as that Hub's own changes and not send them back to it.
    /// </summary>
    private async Task SetCloudFeedOriginAsync(Guid operationId, SqlTransaction transaction, CancellationToken ct)
    {
        // The command is built on the context's own connection and enlisted in the passed
        // SqlTransaction. SqlClient rejects a command on a connection with a pending local
        // transaction unless it is given that transaction.
        var connection = (SqlConnection)db.Database.GetDbConnection();
        // The key names are constants interpolated into the SQL text, while the values are
        // parameters. HubId is read from the operation's own sync row. If no row matches, @hub is
        // NULL and the hub key is set to NULL. Session context stays on the connection after this
        // batch, which is why ClearCloudFeedOriginAsync must run afterwards.
        await using var command = new SqlCommand($@"DECLARE @hub nvarchar(120)=(SELECT HubId FROM dbo.OutletCloudSyncOperations WHERE OperationId=@operation);
EXEC sys.sp_set_session_context @key=N'{OutletCloudChangeFeed.OriginHubSessionKey}',@value=@hub;
EXEC sys.sp_set_session_context @key=N'{OutletCloudChangeFeed.OriginOperationSessionKey}',@value=@operation;", connection, transaction);
        // AddWithValue with a Guid sends @operation as uniqueidentifier. The same parameter serves
        // both the lookup and the second session value.
        command.Parameters.AddWithValue("@operation", operationId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Clears the origin again; after a rollback there is no transaction left to enlist in.
    /// </summary>
    private async Task ClearCloudFeedOriginAsync(SqlTransaction? transaction, CancellationToken ct)
    {
        var connection = (SqlConnection)db.Database.GetDbConnection();
        // A closed connection has no open session to clear, so the method returns without running
        // any SQL.
        if (connection.State != ConnectionState.Open) return;
        await using var command = new SqlCommand($@"EXEC sys.sp_set_session_context @key=N'{OutletCloudChangeFeed.OriginHubSessionKey}',@value=NULL;
EXEC sys.sp_set_session_context @key=N'{OutletCloudChangeFeed.OriginOperationSessionKey}',@value=NULL;", connection, transaction);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Resolves the invoice's customer by sync id within the tenant; an invoice that names no
    /// customer by sync id keeps none.
    /// </summary>
    private async Task<int?> ResolveCustomerAsync(Guid? syncId, int? localCustomerId, int tenant, CancellationToken ct)
    {
        // Without a usable sync id, the outcome depends on the local id. For example, (null, 7)
        // throws because the outlet did have a customer, while (Guid.Empty, 0) and (null, null)
        // return null.
        if (syncId is not { } customer || customer == Guid.Empty)
            return localCustomerId is > 0 ? throw new InvalidOperationException("The invoice customer has no sync identity.") : null;
        // The customer is found by sync id within the tenant. No match throws "not synchronized
        // yet", and two matches make SingleOrDefaultAsync throw.
        return await db.Customers.Where(x => x.SyncId == customer && x.ClientTenantId == tenant).Select(x => (int?)x.Id).SingleOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("The invoice customer has not synchronized yet.");
    }

    /// <summary>
    /// Every product and variant must belong to this tenant and outlet, and each variant to its
    /// product.
    /// </summary>
    private async Task ValidateReferencesAsync(int tenant, int outlet, int? customerId, IEnumerable<(int ProductId, int? ProductVariantId)> items, CancellationToken ct)
    {
        // The customer id is checked against the tenant separately from how it was resolved.
        // Purchase documents pass null here, which skips this check.
        if (customerId is { } customer && !await db.Customers.AnyAsync(x => x.Id == customer && x.ClientTenantId == tenant, ct))
            throw new InvalidOperationException("The invoice customer belongs to another tenant.");
        // Distinct removes repeated (product, variant) pairs, so each pair is queried once. For
        // example, three lines of product 5 with no variant cause one product query and no variant
        // query.
        foreach (var (product, variant) in items.Distinct())
        {
            // The product must be visible through OutletCatalogIdentity.Query for this tenant and
            // outlet.
            if (!await OutletCatalogIdentity.Query(db, "Product", tenant, outlet).AnyAsync(x => x.Id == product, ct))
                throw new InvalidOperationException("An invoice product is not part of this outlet's catalog.");
            // A null variant skips this check. A set variant must have this product as its parent
            // and belong to the tenant.
            if (variant is { } id && !await db.ProductVariants.AnyAsync(x => x.Id == id && x.ProductId == product && x.ClientTenantId == tenant, ct))
                throw new InvalidOperationException("An invoice variant does not belong to its product.");
        }
    }

    /// <summary>
    /// An assigned staff member must be a staff user of this tenant.
    /// </summary>
    private async Task ValidateStaffAsync(int tenant, int? staffUserId, CancellationToken ct)
    {
        // A null staff id means no staff member was assigned, and nothing is checked.
        if (staffUserId is not { } staff) return;
        // EF Core's SqlQuery for a scalar type reads a column named Value, hence the alias.
        // SingleAsync works because COUNT(*) returns exactly one row.
        var found = await db.Database.SqlQuery<int>($"SELECT COUNT(*) AS Value FROM dbo.StaffUsers WHERE Id={staff} AND ClientTenantId={tenant}").SingleAsync(ct);
        if (found != 1) throw new InvalidOperationException("The invoice staff member belongs to another tenant.");
    }

    /// <summary>
    /// A recorded payment must be a positive amount with at most two decimals.
    /// </summary>
    private static void ValidatePayment(Payment payment)
    {
        // Amounts with more than two decimals fail because rounding changes them. For example,
        // 10.005 rounds to a different value and is rejected, 10.50 passes, and 0 or any negative
        // amount is rejected. An unset PaymentDate is also refused.
        if (payment.Amount <= 0 || decimal.Round(payment.Amount, 2) != payment.Amount || payment.PaymentDate == default)
            throw new InvalidOperationException("Invalid recorded payment.");
    }

    /// <summary>
    /// Re-creates one serial or batch allocation of an imported line. The unit is found by its
    /// number at this outlet; a sale takes it out of stock, a return puts it back.
    /// </summary>
    private async Task ApplyAllocationAsync(OutletRetailAllocationDto allocation, InvoiceItem line, Invoice invoice, int tenant, int outlet, CancellationToken ct)
    {
        // Comparing the two blank tests catches both wrong cases: both blank gives true == true,
        // and both filled gives false == false, and either one throws. A quantity of zero or less
        // is refused first.
        if (allocation.Quantity <= 0 || string.IsNullOrWhiteSpace(allocation.SerialNumber) == string.IsNullOrWhiteSpace(allocation.BatchNumber))
            throw new InvalidOperationException("A retail allocation names exactly one serial or batch.");
        var serial = !string.IsNullOrWhiteSpace(allocation.SerialNumber);
        // The number is trimmed before the lookup. The null-forgiving operators rely on the check
        // above, which ensures the chosen number is not blank.
        var unit = await OutletTrackedStockAdjustment.ReadAsync(db, tenant, outlet, line.ProductId, line.ProductVariantId,
            serial ? allocation.SerialNumber!.Trim() : allocation.BatchNumber!.Trim(), serial, ct)
            ?? throw new InvalidOperationException("A recorded serial or batch is not present at this outlet.");
        long? original = null;
        // The ordinal is treated as 1-based. For example, ordinal 3 gives OFFSET 2 and takes the
        // third allocation, by Id, among the original invoice's lines. No match throws, because
        // the returned sale has not arrived yet.
        if (allocation.OriginalAllocationOrdinal is { } ordinal)
        {
            // The ordinal counts allocations of the original invoice in id order.
            original = await db.Database.SqlQuery<long?>($@"SELECT a.Id AS Value FROM dbo.RetailInventoryAllocations a JOIN dbo.InvoiceItems i ON i.Id=a.InvoiceItemId
WHERE i.InvoiceId={invoice.OriginalInvoiceId} ORDER BY a.Id OFFSET {ordinal - 1} ROWS FETCH NEXT 1 ROWS ONLY").SingleOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("The returned allocation has not synchronized yet.");
        }
        // One flag drives both the state check and the direction of the stock change.
        var returning = invoice.IsSalesReturn;
        if (serial)
        {
            // A serial unit is one item. A sale needs it to be Available or Reserved, and a return
            // needs it to be Sold, so the same serial cannot be sold twice or returned twice.
            if (allocation.Quantity != 1 || (returning ? unit.Status != "Sold" : unit.Status is not ("Available" or "Reserved")))
                throw new InvalidOperationException("The recorded serial is not in the state this invoice requires.");
            // On a sale the unit becomes Sold with quantity 0 and is linked to the invoice line.
            // On a return it becomes Available with quantity 1 and the link is cleared. Either way
            // the reservation is zeroed, and UpdatedAt takes the invoice's CreatedAt, not the
            // import time.
            await OutletTrackedStockAdjustment.SaveAsync(db, tenant, outlet, line.ProductId, line.ProductVariantId, unit,
                unit with { Status = returning ? "Available" : "Sold", Quantity = returning ? 1 : 0, ReservedQuantity = 0, SoldInvoiceItemId = returning ? null : line.Id, UpdatedAt = invoice.CreatedAt }, true, ct);
        }
        else
        {
            // For example, a batch of 5 ends at 2 after a sale of 3, or at 8 after a return of 3.
            // A sale of 7 gives -2 and is refused below. The checked context throws
            // OverflowException rather than wrapping.
            var quantity = checked(unit.Quantity + (returning ? allocation.Quantity : -allocation.Quantity));
            if (quantity < 0) throw new InvalidOperationException("The recorded batch has insufficient stock.");
            await OutletTrackedStockAdjustment.SaveAsync(db, tenant, outlet, line.ProductId, line.ProductVariantId, unit, unit with { Quantity = quantity, UpdatedAt = invoice.CreatedAt }, false, ct);
        }
        // The {serial}=1 and {serial}=0 guards let only one subquery return an id, so each row
        // refers to either a serial item or a batch. The batch match uses ISNULL(…,0), so a line
        // without a variant matches a batch without one. OriginalAllocationId is null except for
        // returns that named an ordinal.
        await db.Database.ExecuteSqlInterpolatedAsync($@"INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductSerialItemId,ProductBatchId,Quantity,AllocationType,OriginalAllocationId,CreatedAt)
SELECT {tenant},{line.Id},
 (SELECT Id FROM dbo.ProductSerialItems WHERE {serial}=1 AND ClientTenantId={tenant} AND OutletId={outlet} AND SerialNumber={allocation.SerialNumber}),
 (SELECT Id FROM dbo.ProductBatches WHERE {serial}=0 AND ClientTenantId={tenant} AND OutletId={outlet} AND ProductId={line.ProductId} AND ISNULL(ProductVariantId,0)=ISNULL({line.ProductVariantId},0) AND BatchNumber={allocation.BatchNumber}),
 {allocation.Quantity},{allocation.AllocationType},{original},{allocation.CreatedAt}", ct);
    }

    /// <summary>
    /// Moves the outlet's invoice or KOT counter past a number the outlet issued offline, so the
    /// Cloud never issues it again. Numbers of another prefix leave the counter alone.
    /// </summary>
    private async Task AdvanceSeriesAsync(int tenant, int outlet, string number, bool kot, CancellationToken ct)
    {
        // Only the trailing run of ASCII digits is kept. For example, "INV-00042" gives "00042",
        // and "KOT12A" gives an empty string.
        var digits = new string(number.Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
        // No trailing digits, or a digit run too long for a long, leaves the series unchanged.
        if (digits.Length == 0 || !long.TryParse(digits, out var issued)) return;
        // The CASE only raises the counter. For example, with NextInvoiceNumber 40 and issued 42
        // it becomes 43, while 50 stays 50. The LIKE check means the number must start with the
        // outlet's configured invoice or KOT prefix.
        await db.Database.ExecuteSqlInterpolatedAsync(kot
            ? (FormattableString)$@"UPDATE dbo.InvoiceSeriesSettings SET NextKotNumber=CASE WHEN NextKotNumber<={issued} THEN {issued}+1 ELSE NextKotNumber END
WHERE OutletId={outlet} AND ClientTenantId={tenant} AND {number} LIKE KotPrefix+N'%'"
            : (FormattableString)$@"UPDATE dbo.InvoiceSeriesSettings SET NextInvoiceNumber=CASE WHEN NextInvoiceNumber<={issued} THEN {issued}+1 ELSE NextInvoiceNumber END
WHERE OutletId={outlet} AND ClientTenantId={tenant} AND {number} LIKE InvoicePrefix+N'%'", ct);
    }

    /// <summary>
    /// The operation id is passed on to the ImportAsync overload that takes tenant, outlet,
    /// operation id and snapshot. Its result becomes the CloudEntityId of the sync row.
    /// </summary>
    private async Task<int?> ApplyInvoiceAsync(OutletInvoiceSnapshotDto snapshot, Guid operationId, int tenant, int outlet, CancellationToken ct) =>
        await ImportAsync(tenant, outlet, operationId, snapshot, ct);

    /// <summary>
    /// All the work is done by GstProductRemapCoordinator. The null result leaves CloudEntityId
    /// null on the Applied row.
    /// </summary>
    private async Task<int?> ApplyGstProductRemapAsync(GstProductRemapApplicationDto application, int tenant, int outlet, CancellationToken ct)
    {
        await GstProductRemapCoordinator.ApplyUploadedAsync(db, application, tenant, outlet, ct);
        return null;
    }

    /// <summary>
    /// This is handled like the remap, delegated to SharedExpenseCoordinator with no Cloud entity
    /// id.
    /// </summary>
    private async Task<int?> ApplySharedExpenseAsync(SharedExpenseApplication application, int tenant, int outlet, CancellationToken ct)
    {
        await SharedExpenseCoordinator.ApplyAsync(db, application, tenant, outlet, ct);
        return null;
    }

    private async Task<int?> ApplyStockTransferAsync(OutletStockTransferSnapshot snapshot, int tenant, int outlet, CancellationToken ct)
    {
        // The transfer store is called with replay set to true, and no Cloud entity id is
        // reported.
        await OutletStockTransferStore.ApplyAsync(db, snapshot, tenant, outlet, replay: true, ct);
        return null;
    }

    /// <summary>
    /// The outlet's accepted stock command is replayed with its recorded effects; a command the
    /// Cloud already holds changes nothing.
    /// </summary>
    private async Task<int?> ApplyStockAdjustmentAsync(OutletStockAdjustmentSnapshotDto snapshot, int tenant, int outlet, CancellationToken ct)
    {
        // The repository call is flagged as a replay and no Cloud entity id is reported.
        await StockMovementRepository.ApplyAdjustmentAsync(db, snapshot, tenant, outlet, replay: true, ct);
        return null;
    }

    /// <summary>
    /// A gateway payment posts in the Cloud only against the verified evidence the Cloud itself
    /// recorded for that receipt.
    /// </summary>
    private async Task<int?> ApplyGatewayAsync(OutletGatewaySnapshotDto snapshot, int tenant, int outlet, CancellationToken ct)
    {
        // Scope is checked against the envelope before any evidence lookup, so evidence recorded
        // for another outlet is refused outright.
        if (snapshot.Evidence.ClientTenantId != tenant || snapshot.Evidence.OutletId != outlet)
            throw new InvalidOperationException("Gateway evidence belongs to another outlet.");
        // Verification runs before posting, so evidence that fails verification throws before
        // anything is posted.
        await OutletGatewayDelivery.VerifyCloudEvidenceAsync(db, snapshot.Evidence, ct);
        await OutletGatewayDelivery.PostAsync(db, snapshot, replay: true, ct);
        return null;
    }

    /// <summary>
    /// Records an approval decision once, keyed by its sync id.
    /// </summary>
    private async Task<int?> ApplyApprovalAuditAsync(OutletApprovalAuditDto audit, int tenant, int outlet, CancellationToken ct)
    {
        // An empty sync id would defeat the duplicate check below, and an action code is required.
        if (audit.SyncId == Guid.Empty || string.IsNullOrWhiteSpace(audit.ActionCode))
            throw new InvalidOperationException("Invalid approval audit.");
        // The IF NOT EXISTS check on SyncId makes a resent audit a no-op; it searches all tenants'
        // logs. The approver id passes through a subquery limited to this tenant, so an id from
        // elsewhere is stored as NULL instead of failing. OutletId comes from the envelope, not
        // from the audit.
        await db.Database.ExecuteSqlInterpolatedAsync($@"IF NOT EXISTS(SELECT 1 FROM dbo.ApprovalAuditLogs WHERE SyncId={audit.SyncId})
INSERT dbo.ApprovalAuditLogs(ClientTenantId,ActionCode,ActionName,IsRequired,IsApproved,ApprovedByStaffUserId,ApprovedByName,OutletId,OutletName,BillToken,TableCode,Message,Reason,CreatedAt,SyncId)
VALUES({tenant},{audit.ActionCode},{audit.ActionName},{audit.IsRequired},{audit.IsApproved},
 (SELECT Id FROM dbo.StaffUsers WHERE Id={audit.ApprovedByStaffUserId} AND ClientTenantId={tenant}),{audit.ApprovedByName},{outlet},{audit.OutletName},
 {audit.BillToken},{audit.TableCode},{audit.Message},{audit.Reason},{audit.CreatedAt},{audit.SyncId})", ct);
        return null;
    }

    /// <summary>
    /// A payment is added once per client command to the invoice named by its public token; the
    /// invoice status follows the new paid total.
    /// </summary>
    private async Task<int?> ApplyPaymentAsync(OutletPaymentSnapshotDto snapshot, int tenant, int outlet, CancellationToken ct)
    {
        // A client command id is needed to detect resends. The snapshot's outlet must be the
        // envelope's outlet.
        if (snapshot.OutletId != outlet || snapshot.Payment.ClientCommandId is not { } command || command == Guid.Empty)
            throw new InvalidOperationException("Invalid payment identity or scope.");
        // The invoice is found by its public token within this tenant and outlet.
        var invoice = await db.Invoices.SingleOrDefaultAsync(x => x.PublicToken == snapshot.InvoicePublicToken && x.ClientTenantId == tenant && x.OutletId == outlet, ct)
            ?? throw new InvalidOperationException("The paid invoice has not synchronized yet.");
        // Payments are looked up by command id across all invoices. A stored payment with the same
        // invoice and hash is the same payment resent, and its id is returned without writing
        // anything.
        var existing = await db.Payments.Where(x => x.ClientCommandId == command).Select(x => new { x.Id, x.InvoiceId, x.ClientCommandHash }).SingleOrDefaultAsync(ct);
        if (existing is not null)
        {
            if (existing.InvoiceId != invoice.Id || existing.ClientCommandHash != snapshot.Payment.ClientCommandHash)
                throw new InvalidOperationException("Payment identity already belongs to different facts.");
            return existing.Id;
        }
        // The copy is validated before any key is touched. Id is then zeroed so the database
        // assigns a new one.
        var payment = OutletSnapshotScalars.Copy(snapshot.Payment);
        ValidatePayment(payment);
        payment.Id = 0;
        payment.InvoiceId = invoice.Id;
        // The cast to decimal? makes SumAsync return null for an invoice with no payments, which
        // becomes 0.
        var paid = await db.Payments.Where(x => x.InvoiceId == invoice.Id).SumAsync(x => (decimal?)x.Amount, ct) ?? 0m;
        // For example, with GrandTotal 100 and 60 already paid, a payment of 50 (110) is refused,
        // 40 (exactly 100) makes the invoice Paid, and 30 (90) makes it Partial.
        if (paid + payment.Amount > invoice.GrandTotal)
            throw new InvalidOperationException("Recorded payments exceed the invoice total.");
        db.Payments.Add(payment);
        invoice.PaymentStatus = paid + payment.Amount >= invoice.GrandTotal ? PaymentStatus.Paid : PaymentStatus.Partial;
        // Saving here assigns payment.Id before it is returned as the Cloud entity id.
        await db.SaveChangesAsync(ct);
        return payment.Id;
    }

    /// <summary>
    /// The outlet's jobsheet numbering settles on the later of the two counters, so neither side
    /// reissues a number.
    /// </summary>
    private async Task<int?> ApplyJobsheetSeriesAsync(OutletJobsheetSeriesSnapshotDto snapshot, int tenant, int outlet, CancellationToken ct)
    {
        var after = snapshot.After;
        // The settings row is validated against the envelope before any lookup.
        if (after.ClientTenantId != tenant || after.OutletId != outlet) throw new InvalidOperationException("Jobsheet series belongs to another outlet.");
        // One settings row per tenant and outlet is expected; a second row makes
        // SingleOrDefaultAsync throw.
        var current = await db.JobsheetSeriesSettings.SingleOrDefaultAsync(x => x.ClientTenantId == tenant && x.OutletId == outlet, ct);
        if (current is null)
        {
            current = OutletSnapshotScalars.Copy(after);
            current.Id = 0;
            db.JobsheetSeriesSettings.Add(current);
        }
        else
        {
            // Math.Max is taken before the copy loop overwrites NextNumber. For example, Cloud 120
            // and outlet 95 keep 120, while Cloud 80 and outlet 95 take 95.
            var next = Math.Max(current.NextNumber, after.NextNumber);
            var id = current.Id;
            // Every writable property except Id and the Outlet navigation comes from the outlet,
            // including the tenant and outlet ids that were verified above.
            foreach (var property in typeof(JobsheetSeriesSettings).GetProperties().Where(x => x.CanWrite && x.Name != "Id" && x.Name != "Outlet"))
                property.SetValue(current, property.GetValue(after));
            current.Id = id;
            // This puts back the larger counter after the loop has copied the outlet's value over
            // it.
            current.NextNumber = next;
        }
        await db.SaveChangesAsync(ct);
        return current.Id;
    }

    /// <summary>
    /// An outlet account is matched by its code within the outlet; a changed code that already
    /// names another account is refused.
    /// </summary>
    private async Task<int?> ApplyAccountAsync(OutletAccountSnapshotDto snapshot, int tenant, int outlet, CancellationToken ct)
    {
        var after = snapshot.After;
        // A blank code is refused because the code is the only key the account is matched by.
        if (after.ClientTenantId != tenant || after.OutletId != outlet || string.IsNullOrWhiteSpace(after.Code))
            throw new InvalidOperationException("Invalid financial account identity or scope.");
        // The Before code finds the existing row, so a renamed account is still located. For
        // example, Before "CASH" and After "CASH-1" find the CASH row, check that CASH-1 is free,
        // and then rename it.
        var code = snapshot.Before?.Code ?? after.Code;
        // A missing row leads to an insert. Two accounts with the same code at this outlet make
        // SingleOrDefaultAsync throw.
        var account = await db.FinancialAccounts.SingleOrDefaultAsync(x => x.ClientTenantId == tenant && x.OutletId == outlet && x.Code == code, ct);
        // This only applies when the code changes. It stops a rename from creating a second
        // account with a code that is already used at this outlet.
        if (code != after.Code && await db.FinancialAccounts.AnyAsync(x => x.ClientTenantId == tenant && x.OutletId == outlet && x.Code == after.Code, ct))
            throw new InvalidOperationException("The account code already belongs to another account.");
        if (account is null)
        {
            account = OutletSnapshotScalars.Copy(after);
            account.Id = 0;
            db.FinancialAccounts.Add(account);
        }
        else
        {
            var id = account.Id;
            // Only properties that EF maps on FinancialAccount are copied, so navigations and
            // unmapped members are not overwritten from the snapshot.
            foreach (var property in typeof(FinancialAccount).GetProperties().Where(x => x.CanWrite && x.Name != "Id" &&
                         db.Model.FindEntityType(typeof(FinancialAccount))?.FindProperty(x.Name) is not null))
                property.SetValue(account, property.GetValue(after));
            account.Id = id;
        }
        // The save assigns the Id of a new account before it is returned.
        await db.SaveChangesAsync(ct);
        return account.Id;
    }

    /// <summary>
    /// The rule is written as the outlet left it; its accounts are resolved by code at this outlet.
    /// </summary>
    private async Task<int?> ApplyRecurringRuleAsync(OutletRecurringSnapshotDto snapshot, int tenant, int outlet, CancellationToken ct)
    {
        // Scope comes from the snapshot's own tenant and outlet fields, which must match the
        // envelope.
        if (snapshot.ClientTenantId != tenant || snapshot.OutletId != outlet) throw new InvalidOperationException("Recurring rule belongs to another outlet.");
        var finance = new FinancialAccountRepository(db);
        // The repository's setting lock is taken on the same context before the rule is written.
        await finance.LockSettingAsync(tenant, outlet, ct);
        await finance.WriteRecurringRuleAsync(tenant, outlet, snapshot.After, ct);
        return null;
    }

    /// <summary>
    /// Account ids differ between databases, so the outlet's snapshots name accounts by code; this
    /// resolves a code to the account of this outlet, or of the whole tenant.
    /// </summary>
    private async Task<int> AccountIdAsync(int tenant, int outlet, string code, CancellationToken ct) =>
        await db.FinancialAccounts.Where(x => x.ClientTenantId == tenant && x.Code == code && (x.OutletId == outlet || x.OutletId == null))
            .OrderBy(x => x.OutletId == null).Select(x => (int?)x.Id).FirstOrDefaultAsync(ct)
        ?? throw new InvalidOperationException($"Financial account {code} has not synchronized.");

    /// <summary>
    /// The Cloud's postings must equal the ones the outlet recorded, line for line.
    /// </summary>
    private static void RequireSamePostings(IEnumerable<OutletFinancialPosting> recorded, IEnumerable<OutletFinancialPosting> posted)
    {
        // Each posting becomes "code|debit|credit" with two decimals, for example
        // "1000|25.00|0.00", and the lines are sorted ordinally. Row order therefore does not
        // matter, but the number of each line does, and differences below a cent do not show.
        static string[] Lines(IEnumerable<OutletFinancialPosting> rows) => rows
            .Select(x => $"{x.AccountCode}|{x.Debit:0.00}|{x.Credit:0.00}")
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
        // Any extra, missing or different line fails the import rather than keeping Cloud books
        // that differ from the outlet's.
        if (!Lines(recorded).SequenceEqual(Lines(posted)))
            throw new InvalidOperationException("Cloud postings differ from the outlet's recorded postings. Reconciliation is required.");
    }

    /// <summary>
    /// Posts a structured money-in or money-out operation, or its reversal, the way the outlet did
    /// and checks that the Cloud books the same lines.
    /// </summary>
    private async Task<int?> ApplyFinancialOperationAsync(OutletFinancialSnapshotDto snapshot, int tenant, int outlet, CancellationToken ct)
    {
        // An empty operation id is refused because the operation is looked up by that id
        // afterwards.
        if (snapshot.ClientTenantId != tenant || snapshot.OutletId != outlet || snapshot.OperationId == Guid.Empty)
            throw new InvalidOperationException("Invalid financial operation identity or scope.");
        var finance = new FinancialAccountRepository(db);
        // With a request, its tenant, outlet and payment account are overwritten from the envelope
        // and the account code before posting, so outlet-local ids in the request are not used for
        // these. Without one, nothing is posted and the operation must already exist here.
        if (snapshot.Request is { } request)
        {
            request.ClientTenantId = tenant;
            request.OutletId = outlet;
            request.PaymentAccountId = await AccountIdAsync(tenant, outlet, snapshot.PaymentAccountCode, ct);
            await finance.PostStructuredOperationAsync(tenant, request, snapshot.Actor, ct);
        }
        // SingleOrDefaultAsync of a long returns 0 when no row matches, so 0 is treated as missing
        // below.
        var operation = await db.Database.SqlQuery<long>($"SELECT Id AS Value FROM dbo.FinancialOperations WHERE ClientTenantId={tenant} AND OperationId={snapshot.OperationId}")
            .SingleOrDefaultAsync(ct);
        if (operation == 0) throw new InvalidOperationException("The financial operation has not synchronized yet.");
        if (snapshot.ReversedAt is not null)
        {
            // A reversal is applied only while the Cloud row is not reversed yet, so a resent
            // snapshot does not reverse twice. A missing reason becomes an empty string.
            var reversed = await db.Database.SqlQuery<DateTime?>($"SELECT ReversedAt AS Value FROM dbo.FinancialOperations WHERE Id={operation}").SingleAsync(ct);
            if (reversed is null) await finance.ReverseStructuredOperationAsync(tenant, operation, snapshot.ReversalReason ?? string.Empty, snapshot.Actor, ct);
        }
        // The comparison runs after any posting or reversal, against the postings the Cloud now
        // holds for the operation id.
        RequireSamePostings(snapshot.Postings, await finance.ReadOperationPostingsAsync(tenant, snapshot.OperationId, ct));
        // The checked cast throws OverflowException if the id exceeds int.MaxValue, instead of
        // storing a wrapped value as CloudEntityId.
        return checked((int)operation);
    }

    /// <summary>
    /// Replays a transfer, manual journal, opening balance, supplier payment or receivable
    /// allocation under its original operation id, then compares the postings.
    /// </summary>
    private async Task<int?> ApplyJournalCommandAsync(OutletJournalCommandSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        if (s.ClientTenantId != tenant || s.OutletId != outlet || s.OperationId == Guid.Empty)
            throw new InvalidOperationException("Invalid journal command identity or scope.");
        var finance = new FinancialAccountRepository(db);
        // A blank actor is not replaced here, only a null one.
        var actor = s.Actor ?? "Outlet Hub";
        // Both codes are resolved before the switch for every kind, so both must exist even for an
        // opening balance, which uses its own account code.
        var debit = await AccountIdAsync(tenant, outlet, s.DebitAccountCode, ct);
        var credit = await AccountIdAsync(tenant, outlet, s.CreditAccountCode, ct);
        switch (s.Kind)
        {
            case "Transfer":
                // The debited account receives the money and the credited account gives it.
                await finance.PostTransferAsync(tenant, new FinancialTransferRequestDto { ClientTenantId = tenant, ToAccountId = debit, FromAccountId = credit,
                    Amount = s.Amount, OccurredAt = s.OccurredAt, OperationId = s.OperationId, ReferenceNumber = s.ReferenceNumber, Note = s.Description }, actor, ct);
                break;
            case "ManualJournal":
                await finance.PostManualJournalAsync(tenant, new ManualJournalRequestDto { ClientTenantId = tenant, DebitAccountId = debit, CreditAccountId = credit,
                    Amount = s.Amount, OccurredAt = s.OccurredAt, OperationId = s.OperationId, ReferenceNumber = s.ReferenceNumber, Description = s.Description }, actor, ct);
                break;
            case "OpeningBalance":
                // The opening account is resolved from its own code, and a missing amount is
                // treated as 0.
                await finance.SetOpeningBalanceAsync(tenant, new OpeningBalanceRequestDto { ClientTenantId = tenant,
                    FinancialAccountId = await AccountIdAsync(tenant, outlet, s.OpeningAccountCode ?? throw new InvalidOperationException("Opening balance account is missing."), ct),
                    Amount = s.OpeningAmount ?? 0m, AsOfDate = s.OccurredAt, OperationId = s.OperationId, Note = s.Description }, actor, ct);
                break;
            case "SupplierPayment":
                // The supplier is matched by sync id within the tenant and paid from the credited
                // account.
                var supplier = await db.Suppliers.Where(x => x.SyncId == s.SupplierSyncId && x.ClientTenantId == tenant).Select(x => (int?)x.Id).SingleOrDefaultAsync(ct)
                    ?? throw new InvalidOperationException("The paid supplier has not synchronized yet.");
                await finance.PaySupplierAsync(tenant, new SupplierPaymentRequestDto { ClientTenantId = tenant, OutletId = outlet, SupplierId = supplier,
                    FinancialAccountId = credit, Amount = s.Amount, PaymentDate = s.OccurredAt, ReferenceNumber = s.ReferenceNumber, Note = s.Description, OperationId = s.OperationId }, actor, ct);
                break;
            case "ReceivableAllocation":
                // The invoice is found by number at this outlet, excluding sales returns, and the
                // debited account is the one that receives the money.
                var invoice = await db.Invoices.Where(x => x.InvoiceNumber == s.InvoiceNumber && x.ClientTenantId == tenant && x.OutletId == outlet && !x.IsSalesReturn)
                    .Select(x => (int?)x.Id).SingleOrDefaultAsync(ct) ?? throw new InvalidOperationException("The allocated invoice has not synchronized yet.");
                await finance.AllocateReceivableAsync(tenant, new ReceivableAllocationDto { ClientTenantId = tenant, OutletId = outlet, InvoiceId = invoice,
                    InvoiceNumber = s.InvoiceNumber ?? string.Empty, Amount = s.Amount, PaymentAccountId = debit, AllocatedAt = s.OccurredAt,
                    ReferenceNumber = s.ReferenceNumber, Note = s.Description, OperationId = s.OperationId }, actor, ct);
                break;
            default:
                throw new InvalidOperationException("Unsupported journal command.");
        }
        // Postings are read back by operation id and kind, and must match what the outlet
        // recorded.
        RequireSamePostings(s.Postings, await finance.ReadJournalCommandPostingsAsync(tenant, outlet, s.OperationId, s.Kind, ct));
        return null;
    }

    /// <summary>
    /// Saves a payment mapping, budget or bank reconciliation as the outlet left it and keeps the
    /// outlet's timestamps on the stored row.
    /// </summary>
    private async Task<int?> ApplyFinanceSettingAsync(OutletFinanceSettingSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        // Scope is checked before any account lookup.
        if (s.ClientTenantId != tenant || s.OutletId != outlet) throw new InvalidOperationException("Finance setting belongs to another outlet.");
        var finance = new FinancialAccountRepository(db);
        var after = s.After;
        // One account code serves every kind of setting, so it must resolve before the switch.
        var account = await AccountIdAsync(tenant, outlet, after.AccountCode, ct);
        switch (s.Kind)
        {
            case "PaymentMapping":
                // A mapping links the payment method to the resolved account at this outlet.
                await finance.SaveMappingAsync(tenant, new PaymentAccountMappingDto { ClientTenantId = tenant, OutletId = outlet, PaymentMethod = after.PaymentMethod, FinancialAccountId = account }, after.Actor, ct);
                break;
            case "Budget":
                // The snapshot's StartDate and EndDate become the budget period.
                await finance.SaveBudgetAsync(tenant, new FinancialBudgetDto { ClientTenantId = tenant, OutletId = outlet, FinancialAccountId = account,
                    PeriodStart = after.StartDate, PeriodEnd = after.EndDate, BudgetAmount = after.Amount, Note = after.Note }, ct);
                break;
            case "BankReconciliation":
                // For a reconciliation, StartDate is the statement date and Amount the statement
                // balance. The reconciliation counts as complete when CompletedAt has a value.
                await finance.SaveReconciliationAsync(tenant, new BankReconciliationSaveDto { ClientTenantId = tenant, FinancialAccountId = account,
                    StatementDate = after.StartDate, StatementBalance = after.Amount, Note = after.Note, Complete = after.CompletedAt.HasValue }, after.Actor, ct);
                break;
            default:
                throw new InvalidOperationException("Unsupported financial setting.");
        }
        // This runs after whichever save ran, with the whole After snapshot.
        await finance.RestoreSettingDatesAsync(tenant, outlet, s.Kind, after, ct);
        return null;
    }

    /// <summary>
    /// Imports the outlet's bank statement batch under its batch id; a batch the Cloud already
    /// holds with the same content is left alone.
    /// </summary>
    private async Task<int?> ApplyBankStatementAsync(OutletBankStatementSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        // An empty batch is refused, which also guarantees Lines[0] below exists.
        if (s.ClientTenantId != tenant || s.OutletId != outlet || s.Lines.Count == 0) throw new InvalidOperationException("Invalid bank statement scope.");
        var finance = new FinancialAccountRepository(db);
        // The statement date comes from the first line, and the account is resolved by code before
        // the DTO is built.
        await finance.ImportBankStatementAsync(tenant, new BankStatementImportDto
        {
            ClientTenantId = tenant,
            FinancialAccountId = await AccountIdAsync(tenant, outlet, s.AccountCode, ct),
            StatementDate = s.Lines[0].StatementDate,
            ImportBatchId = s.ImportBatchId,
            Lines = s.Lines.Select(x => new BankStatementLineDto { TransactionDate = x.TransactionDate, Description = x.Description,
                ReferenceNumber = x.ReferenceNumber, DebitAmount = x.DebitAmount, CreditAmount = x.CreditAmount }).ToList()
        }, ct);
        // The Cloud batch is compared only by line count and debit and credit totals. For example,
        // the same count and totals with different descriptions pass.
        var stored = await finance.ReadBankBatchAsync(tenant, outlet, s.ImportBatchId, ct);
        if (stored.Count != s.Lines.Count || stored.Sum(x => x.DebitAmount) != s.Lines.Sum(x => x.DebitAmount) || stored.Sum(x => x.CreditAmount) != s.Lines.Sum(x => x.CreditAmount))
            throw new InvalidOperationException("The Cloud bank batch differs from the outlet's statement.");
        return null;
    }

    /// <summary>
    /// Writes an operating expense as the outlet left it, matched by sync id, and checks that the
    /// Cloud ledger then holds the postings the outlet recorded for it.
    /// </summary>
    private async Task<int?> ApplyLegacyExpenseAsync(OutletLegacyExpenseSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        var after = s.After;
        // Before and After must name the same expense. Before is dereferenced here, so it must be
        // present.
        if (after.ClientTenantId != tenant || after.SyncId == Guid.Empty || s.Before.SyncId != after.SyncId)
            throw new InvalidOperationException("Invalid operating expense identity or scope.");
        // The expense is matched by sync id within the tenant.
        var expense = await db.OperatingExpenses.SingleOrDefaultAsync(x => x.SyncId == after.SyncId && x.ClientTenantId == tenant, ct);
        if (expense is null)
        {
            expense = OutletSnapshotScalars.Copy(after);
            expense.Id = 0;
            db.OperatingExpenses.Add(expense);
        }
        else
        {
            var id = expense.Id;
            // Only EF-mapped properties other than Id are copied onto the tracked expense.
            foreach (var property in typeof(OperatingExpense).GetProperties().Where(x => x.CanWrite && x.Name != "Id" &&
                         db.Model.FindEntityType(typeof(OperatingExpense))?.FindProperty(x.Name) is not null))
                property.SetValue(expense, property.GetValue(after));
            expense.Id = id;
        }
        // Saving first gives the expense an Id and stores the Cloud row, so the postings read
        // below reflect it.
        await db.SaveChangesAsync(ct);
        RequireSamePostings(s.Postings, await OutletLegacyExpenseFacts.ReadAsync(db, tenant, outlet, expense.Id, ct));
        return expense.Id;
    }

    /// <summary>
    /// A held bill is written as the outlet left it, with its customer found by sync id and its
    /// lines replaced.
    /// </summary>
    private async Task<int?> ApplyParkedAsync(OutletParkedBillSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        var source = s.Bill;
        // The bill key is a Guid that the outlet assigns, so it is reused in the Cloud instead of
        // being zeroed.
        if (source.Id == Guid.Empty || source.ClientTenantId != tenant || source.OutletId != outlet)
            throw new InvalidOperationException("Invalid parked bill identity or scope.");
        // The customer is resolved and the products are validated before anything is written.
        var customer = await ResolveCustomerAsync(s.CustomerSyncId, source.CustomerId, tenant, ct);
        await ValidateReferencesAsync(tenant, outlet, customer, s.Items.Select(x => (x.ProductId, x.ProductVariantId)), ct);
        // The bill is looked up by Id alone, and its scope is checked right after, so a bill with
        // the same id at another outlet is refused.
        var bill = await db.ParkedBills.Include(x => x.Items).SingleOrDefaultAsync(x => x.Id == source.Id, ct);
        if (bill is not null && (bill.ClientTenantId != tenant || bill.OutletId != outlet))
            throw new InvalidOperationException("Parked bill identity belongs to another outlet.");
        if (bill is null)
        {
            // A new bill keeps the outlet's Guid Id.
            bill = OutletSnapshotScalars.Copy(source);
            db.ParkedBills.Add(bill);
        }
        else
        {
            // Id is not excluded here; the source and the found bill already share it.
            foreach (var property in typeof(ParkedBill).GetProperties().Where(x => x.CanWrite &&
                         db.Model.FindEntityType(typeof(ParkedBill))?.FindProperty(x.Name) is not null))
                property.SetValue(bill, property.GetValue(source));
            // Old lines are removed and the snapshot's lines are added, so the Cloud holds exactly
            // the outlet's lines.
            db.ParkedBillItems.RemoveRange(bill.Items);
        }
        // The copy carries the outlet's local customer id, so it is replaced with the resolved
        // Cloud id.
        bill.CustomerId = customer;
        foreach (var item in s.Items)
        {
            var copy = OutletSnapshotScalars.Copy(item);
            copy.Id = 0;
            // A Guid key is known before saving, so the lines can be attached without an
            // intermediate save.
            copy.ParkedBillId = bill.Id;
            db.ParkedBillItems.Add(copy);
        }
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// A table order is matched by sync id on a table of this outlet and written with its lines as
    /// the outlet left them.
    /// </summary>
    private async Task<int?> ApplyTableAsync(OutletTableOrderSnapshotDto s, int tenant, int outlet, bool fullDiningGraph, CancellationToken ct)
    {
        // A missing Order is refused before any lookup.
        var source = s.Order ?? throw new InvalidOperationException("The table order snapshot is empty.");
        // DiningTableId is used as given, so that table must exist here on this outlet within the
        // tenant.
        if (source.SyncId == Guid.Empty || !await db.DiningTables.AnyAsync(x => x.Id == source.DiningTableId && x.OutletId == outlet && x.Outlet!.ClientTenantId == tenant, ct))
            throw new InvalidOperationException("Invalid table order identity or scope.");
        var customer = await ResolveCustomerAsync(s.CustomerSyncId, source.CustomerId, tenant, ct);
        await ValidateReferencesAsync(tenant, outlet, customer, s.OrderItems.Select(x => (x.ProductId, x.ProductVariantId)), ct);
        // The order is matched by sync id, together with its current lines.
        var order = await db.TableOrders.Include(x => x.Items).SingleOrDefaultAsync(x => x.SyncId == source.SyncId, ct);
        if (order is null)
        {
            order = OutletSnapshotScalars.Copy(source);
            order.Id = 0;
            db.TableOrders.Add(order);
        }
        else
        {
            var id = order.Id;
            // Only EF-mapped properties other than Id are copied from the outlet's order.
            foreach (var property in typeof(TableOrder).GetProperties().Where(x => x.CanWrite && x.Name != "Id" &&
                         db.Model.FindEntityType(typeof(TableOrder))?.FindProperty(x.Name) is not null))
                property.SetValue(order, property.GetValue(source));
            order.Id = id;
            // The order's current lines are removed here, and the snapshot's lines are added after
            // the save below.
            db.TableOrderItems.RemoveRange(order.Items);
        }
        // The copied local customer id is replaced with the one resolved through the sync id.
        order.CustomerId = customer;
        // A new order gets its generated Id from this save, which the new lines need.
        await db.SaveChangesAsync(ct);
        foreach (var item in s.OrderItems)
        {
            var copy = OutletSnapshotScalars.Copy(item);
            copy.Id = 0;
            // Each line is tied to the Cloud order's Id, not to the outlet's.
            copy.TableOrderId = order.Id;
            db.TableOrderItems.Add(copy);
        }
        await db.SaveChangesAsync(ct);
        return order.Id;
    }

    /// <summary>
    /// The supplier is matched by sync id within the tenant. Not found throws, and two matches make
    /// SingleOrDefaultAsync throw.
    /// </summary>
    private async Task<int> SupplierIdAsync(Guid syncId, int tenant, CancellationToken ct) =>
        await db.Suppliers.Where(x => x.SyncId == syncId && x.ClientTenantId == tenant).Select(x => (int?)x.Id).SingleOrDefaultAsync(ct)
        ?? throw new InvalidOperationException("The document's supplier has not synchronized yet.");

    /// <summary>
    /// Copies every mapped column of the source onto the tracked target, keeping the target's key.
    /// </summary>
    private void CopyColumns<T>(T source, T target) where T : class
    {
        // If the type is not part of the model, entity is null, no property qualifies and nothing
        // is copied.
        var entity = db.Model.FindEntityType(typeof(T));
        // Id and unmapped or read-only properties are skipped, so the tracked target keeps its key
        // and navigations.
        foreach (var property in typeof(T).GetProperties().Where(x => x.CanRead && x.CanWrite && x.Name != "Id" && entity?.FindProperty(x.Name) is not null))
            property.SetValue(target, property.GetValue(source));
    }

    /// <summary>
    /// A purchase order is written once per change: an identical resend is a no-op, and a change
    /// is applied only over the exact version the outlet changed, compared by fingerprint.
    /// </summary>
    private async Task<int?> ApplyPurchaseOrderAsync(OutletPurchaseOrderSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        var order = s.Order;
        // An empty sync id is refused because the order is matched by it.
        if (order.SyncId == Guid.Empty || order.ClientTenantId != tenant || order.OutletId != outlet)
            throw new InvalidOperationException("Invalid purchase order identity or scope.");
        // The supplier and line products are resolved and checked before anything is written, so a
        // missing reference fails before any change.
        var supplier = await SupplierIdAsync(s.SupplierSyncId, tenant, ct);
        await ValidateReferencesAsync(tenant, outlet, null, s.Lines.Select(x => (x.ProductId, x.ProductVariantId)), ct);
        // The order is matched by sync id; its scope is checked inside the branch.
        var existing = await db.PurchaseOrders.SingleOrDefaultAsync(x => x.SyncId == order.SyncId, ct);
        if (existing is not null)
        {
            if (existing.ClientTenantId != tenant || existing.OutletId != outlet) throw new InvalidOperationException("Purchase order identity belongs to another outlet.");
            // The lines are loaded both for the comparison and for removal.
            var lines = await db.PurchaseOrderLines.Where(x => x.PurchaseOrderId == existing.Id).ToListAsync(ct);
            // The fingerprints ignore ids and SupplierId, so an unchanged resend matches and
            // returns the existing Id without writing.
            if (PurchaseOrderFingerprint(existing) == PurchaseOrderFingerprint(order) && PurchaseOrderLineFingerprints(lines).SequenceEqual(PurchaseOrderLineFingerprints(s.Lines)))
                return existing.Id;
            // A change is accepted only if the Cloud header still equals the outlet's Before
            // header; otherwise the Cloud was edited meanwhile.
            if (s.Before is null || PurchaseOrderFingerprint(existing) != PurchaseOrderFingerprint(s.Before))
                throw new InvalidOperationException("The purchase order changed in the Cloud since the outlet read it. Reconciliation is required.");
            // Columns are overwritten and all old lines dropped; the snapshot's lines are inserted
            // after the save below.
            CopyColumns(order, existing);
            db.PurchaseOrderLines.RemoveRange(lines);
        }
        else
        {
            // Before without a Cloud row means an edit of an order the Cloud never received.
            if (s.Before is not null) throw new InvalidOperationException("The edited purchase order has not synchronized yet.");
            existing = OutletSnapshotScalars.Copy(order);
            existing.Id = 0;
            db.PurchaseOrders.Add(existing);
        }
        // CopyColumns brought the outlet's local supplier id, so it is overwritten with the
        // resolved one.
        existing.SupplierId = supplier;
        // The save gives a new order its Id before the lines are added.
        await db.SaveChangesAsync(ct);
        foreach (var line in s.Lines)
        {
            var copy = OutletSnapshotScalars.Copy(line);
            copy.Id = 0;
            // Lines are linked to the Cloud order's Id.
            copy.PurchaseOrderId = existing.Id;
            db.PurchaseOrderLines.Add(copy);
        }
        await db.SaveChangesAsync(ct);
        return existing.Id;
    }

    /// <summary>
    /// A receipt is written like a purchase order, after the order it fulfils. When it becomes
    /// Completed its stock movements, serials, batches and price changes are applied once.
    /// </summary>
    private async Task<int?> ApplyGoodsReceiptAsync(OutletGoodsReceiptSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        var source = s.Receipt;
        // The receipt is validated before its purchase order is applied.
        if (source.SyncId == Guid.Empty || source.ClientTenantId != tenant || source.OutletId != outlet)
            throw new InvalidOperationException("Invalid goods receipt identity or scope.");
        // The linked purchase order goes through the full purchase-order path first. An unchanged
        // order is a no-op, and a conflicting one aborts the receipt too.
        if (s.PurchaseOrder is { } order) await ApplyPurchaseOrderAsync(order, tenant, outlet, ct);
        var supplier = await SupplierIdAsync(s.SupplierSyncId, tenant, ct);
        // A missing code without a local id gives a null payment account.
        var paymentAccount = await ResolveReceiptPaymentAccountIdAsync(s.PaymentAccountCode, source.PaymentAccountId, tenant, outlet, ct);
        await ValidateReferencesAsync(tenant, outlet, null, s.Lines.Select(x => (x.ProductId, x.ProductVariantId)), ct);
        var receipt = await db.GoodsReceiptNotes.SingleOrDefaultAsync(x => x.SyncId == source.SyncId, ct);
        // This is read before CopyColumns can overwrite Status. Stock is then applied only on the
        // change into Completed.
        var wasCompleted = receipt?.Status == "Completed";
        if (receipt is not null)
        {
            if (receipt.ClientTenantId != tenant || receipt.OutletId != outlet) throw new InvalidOperationException("Goods receipt identity belongs to another outlet.");
            var lines = await db.GoodsReceiptNoteLines.Where(x => x.GoodsReceiptNoteId == receipt.Id).ToListAsync(ct);
            // An identical resend returns here, before the completion branch, so stock is not
            // applied again.
            if (GoodsReceiptFingerprint(receipt) == GoodsReceiptFingerprint(source) && GoodsReceiptLineFingerprints(lines).SequenceEqual(GoodsReceiptLineFingerprints(s.Lines)))
                return receipt.Id;
            // A completed receipt can no longer be changed. A change also needs Before and
            // BeforeLines that still equal the Cloud's header and lines.
            if (wasCompleted || s.Before is null || GoodsReceiptFingerprint(receipt) != GoodsReceiptFingerprint(s.Before) ||
                !GoodsReceiptLineFingerprints(lines).SequenceEqual(GoodsReceiptLineFingerprints(s.BeforeLines)))
                throw new InvalidOperationException("The goods receipt changed in the Cloud since the outlet read it. Reconciliation is required.");
            CopyColumns(source, receipt);
            // Old lines are dropped and the snapshot's lines are inserted after the save below.
            db.GoodsReceiptNoteLines.RemoveRange(lines);
        }
        else
        {
            // Before without a Cloud row means an edit of a receipt the Cloud never received.
            if (s.Before is not null) throw new InvalidOperationException("The edited goods receipt has not synchronized yet.");
            receipt = OutletSnapshotScalars.Copy(source);
            receipt.Id = 0;
            db.GoodsReceiptNotes.Add(receipt);
        }
        receipt.SupplierId = supplier;
        // Both outlet-local keys copied from the source are replaced with the Cloud's resolved
        // ids.
        receipt.PaymentAccountId = paymentAccount;
        await db.SaveChangesAsync(ct);
        foreach (var line in s.Lines)
        {
            var copy = OutletSnapshotScalars.Copy(line);
            copy.Id = 0;
            copy.GoodsReceiptNoteId = receipt.Id;
            db.GoodsReceiptNoteLines.Add(copy);
        }
        await db.SaveChangesAsync(ct);
        // For example, Draft to Completed continues, a receipt still in Draft returns, and a new
        // receipt that arrives already Completed (wasCompleted false) continues.
        if (receipt.Status != "Completed" || wasCompleted) return receipt.Id;
        // Stock arrives once, when the receipt completes: every movement must be a receipt of a
        // line's product at this outlet.
        foreach (var movement in s.StockMovements)
        {
            // Each movement must be a positive quantity at this outlet, for a product and variant
            // that appear on a receipt line.
            if (movement.ClientTenantId != tenant || movement.OutletId != outlet || movement.Quantity <= 0 ||
                !s.Lines.Any(x => x.ProductId == movement.ProductId && x.ProductVariantId == movement.ProductVariantId))
                throw new InvalidOperationException("Stock movement does not match the recorded receipt.");
            var copy = OutletSnapshotScalars.Copy(movement);
            copy.Id = 0;
            // ReferenceId points at the Cloud receipt's Id.
            copy.ReferenceId = receipt.Id;
            db.StockMovements.Add(copy);
        }
        await db.SaveChangesAsync(ct);
        // A received serial is saved as a new Available unit with quantity 1, and the current
        // state is passed as null.
        foreach (var serial in s.Serials)
            await OutletTrackedStockAdjustment.SaveAsync(db, tenant, outlet, serial.ProductId, serial.ProductVariantId, null,
                new OutletStockUnitState { Number = serial.SerialNumber.Trim(), Imei2 = serial.Imei2, Status = "Available", Quantity = 1, CreatedAt = serial.CreatedAt, UpdatedAt = serial.UpdatedAt }, true, ct);
        foreach (var batch in s.Batches)
        {
            // An existing batch with this number is read so that the received quantity can be
            // added to it.
            var current = await OutletTrackedStockAdjustment.ReadAsync(db, tenant, outlet, batch.ProductId, batch.ProductVariantId, batch.BatchNumber.Trim(), false, ct);
            var incoming = new OutletStockUnitState { Number = batch.BatchNumber.Trim(), Status = "Batch", Quantity = batch.Quantity, ReservedQuantity = batch.ReservedQuantity,
                UnitCost = batch.UnitCost, ManufacturedAt = batch.ManufacturedAt, ExpiresAt = batch.ExpiresAt, CreatedAt = batch.CreatedAt, UpdatedAt = batch.UpdatedAt };
            // A new batch takes the outlet's full state. An existing one only gains the quantity
            // and UpdatedAt; for example, 10 on hand plus 5 received gives 15.
            await OutletTrackedStockAdjustment.SaveAsync(db, tenant, outlet, batch.ProductId, batch.ProductVariantId, current,
                current is null ? incoming : current with { Quantity = current.Quantity + batch.Quantity, UpdatedAt = batch.UpdatedAt }, false, ct);
        }
        // A price change applies only while the Cloud still holds the outlet's old price.
        foreach (var price in s.Prices)
        {
            // ExecuteUpdateAsync runs directly in the database, outside the change tracker. When
            // the old prices no longer match, no row is updated and nothing fails.
            if (price.ProductVariantId is { } variant)
                await db.ProductVariants.Where(x => x.Id == variant && x.ProductId == price.ProductId && x.ClientTenantId == tenant &&
                        x.PurchasePrice == price.OldPurchasePrice && x.SellingPrice == price.OldSellingPrice)
                    .ExecuteUpdateAsync(x => x.SetProperty(v => v.PurchasePrice, price.NewPurchasePrice).SetProperty(v => v.SellingPrice, price.NewSellingPrice), ct);
            else
                await db.Products.Where(x => x.Id == price.ProductId && x.ClientTenantId == tenant &&
                        x.PurchasePrice == price.OldPurchasePrice && x.SellingPrice == price.OldSellingPrice)
                    .ExecuteUpdateAsync(x => x.SetProperty(v => v.PurchasePrice, price.NewPurchasePrice).SetProperty(v => v.SellingPrice, price.NewSellingPrice), ct);
        }
        return receipt.Id;
    }

    /// <summary>
    /// A purchase return is posted once, against the Cloud's copy of its receipt and lines; its
    /// movements must return stock of those lines only.
    /// </summary>
    private async Task<int?> ApplyPurchaseReturnAsync(OutletPurchaseReturnSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        var source = s.Return;
        // A return without lines is refused along with a bad identity or scope.
        if (source.SyncId == Guid.Empty || source.ClientTenantId != tenant || source.OutletId != outlet || s.Lines.Count == 0)
            throw new InvalidOperationException("Invalid purchase return identity or scope.");
        // A return already held is returned as it is, without comparing its content. If it belongs
        // to another outlet, the import throws.
        var existing = await db.PurchaseReturns.Where(x => x.SyncId == source.SyncId).Select(x => new { x.Id, x.ClientTenantId, x.OutletId }).SingleOrDefaultAsync(ct);
        if (existing is not null)
            return existing.ClientTenantId == tenant && existing.OutletId == outlet ? existing.Id : throw new InvalidOperationException("Purchase return identity belongs to another outlet.");
        // The receipt is matched by sync id within this tenant and outlet.
        var receipt = await db.GoodsReceiptNotes.SingleOrDefaultAsync(x => x.SyncId == s.GoodsReceiptSyncId && x.ClientTenantId == tenant && x.OutletId == outlet, ct)
            ?? throw new InvalidOperationException("The returned receipt has not synchronized yet.");
        var receiptLines = await db.GoodsReceiptNoteLines.Where(x => x.GoodsReceiptNoteId == receipt.Id).ToListAsync(ct);
        var copy = OutletSnapshotScalars.Copy(source);
        copy.Id = 0;
        // The receipt and supplier come from the Cloud's receipt, not from the outlet's local ids.
        copy.GoodsReceiptNoteId = receipt.Id;
        copy.SupplierId = receipt.SupplierId;
        foreach (var line in s.Lines)
        {
            var receiptLine = s.ReceiptLineSyncIds.TryGetValue(line.GoodsReceiptNoteLineId, out var lineSync)
                ? receiptLines.SingleOrDefault(x => x.SyncId == lineSync) : null;
            // The matched line must have the same product and variant, and the returned quantity
            // must be positive.
            if (receiptLine is null || receiptLine.ProductId != line.ProductId || receiptLine.ProductVariantId != line.ProductVariantId || line.QuantityReturned <= 0)
                throw new InvalidOperationException("A returned line does not match the Cloud receipt.");
            var lineCopy = OutletSnapshotScalars.Copy(line);
            lineCopy.Id = 0;
            lineCopy.GoodsReceiptNoteLineId = receiptLine.Id;
            // Lines are attached through the Lines navigation, so the next save inserts them with
            // the return.
            copy.Lines.Add(lineCopy);
        }
        db.PurchaseReturns.Add(copy);
        await db.SaveChangesAsync(ct);
        foreach (var movement in s.StockMovements)
        {
            // Movements are checked like the receipt's: positive, at this outlet, and for a
            // product and variant on a returned line.
            if (movement.ClientTenantId != tenant || movement.OutletId != outlet || movement.Quantity <= 0 ||
                !s.Lines.Any(x => x.ProductId == movement.ProductId && x.ProductVariantId == movement.ProductVariantId))
                throw new InvalidOperationException("Stock movement does not match the recorded return.");
            var movementCopy = OutletSnapshotScalars.Copy(movement);
            movementCopy.Id = 0;
            // ReferenceId points at the Cloud return's Id, which the save above assigned.
            movementCopy.ReferenceId = copy.Id;
            db.StockMovements.Add(movementCopy);
        }
        await db.SaveChangesAsync(ct);
        return copy.Id;
    }

    /// <summary>
    /// Applies a product or menu as the outlet left it. Catalog snapshots keep the outlet's local
    /// ids, so each one is translated through the envelope's reference manifest to the row with
    /// the same sync id here.
    /// </summary>
    private async Task<int?> ApplyCatalogAsync(OutletCatalogSnapshotDto s, OutletCommandOutboxService.AcceptedOperationEnvelope envelope,
        int tenant, int outlet, CancellationToken ct)
    {
        // Scope is checked before any reference is resolved.
        if (s.ClientTenantId != tenant || s.OutletId != outlet) throw new InvalidOperationException("Catalog snapshot belongs to another outlet.");
        // Maps an outlet-local id to a Cloud id. The manifest entry for the kind and local id
        // gives a sync id, which is then found in this tenant and outlet.
        async Task<int> CloudIdAsync(string kind, int localId)
        {
            // A missing entry throws, and a duplicate one makes SingleOrDefault throw.
            var reference = envelope.CatalogReferences.SingleOrDefault(x => x.Kind == kind && x.LocalId == localId)
                ?? throw new InvalidOperationException("Catalog reference identity is missing.");
            // SingleOrDefaultAsync of an int gives 0 when no row matches, so "and > 0" turns a
            // missing row into the "not synchronized yet" error.
            return await OutletCatalogIdentity.Query(db, kind, tenant, outlet).Where(x => x.SyncId == reference.SyncId).Select(x => x.Id).SingleOrDefaultAsync(ct) is var id and > 0
                ? id : throw new InvalidOperationException($"The referenced {kind.ToLowerInvariant()} has not synchronized yet.");
        }
        int? result = null;
        if (s.Kind == "Menu")
        {
            // MenuAfter null with MenuBefore present is a deletion, and the Before copy supplies
            // the sync id.
            var source = s.MenuAfter ?? s.MenuBefore ?? throw new InvalidOperationException("The menu snapshot is empty.");
            var menu = await db.Menus.Include(x => x.Categories).Include(x => x.Products).SingleOrDefaultAsync(x => x.SyncId == source.SyncId, ct);
            // The scope check uses OutletId only.
            if (menu is not null && menu.OutletId != outlet) throw new InvalidOperationException("Menu identity belongs to another outlet.");
            if (s.MenuAfter is null)
            {
                // Categories and products are removed with the menu. A menu that is already absent
                // makes the deletion a no-op.
                if (menu is not null) { db.MenuCategories.RemoveRange(menu.Categories); db.MenuProducts.RemoveRange(menu.Products); db.Menus.Remove(menu); }
                await db.SaveChangesAsync(ct);
                return null;
            }
            // A new menu is inserted with Id zeroed, and an existing one has its columns
            // overwritten and its child rows cleared.
            if (menu is null) { menu = OutletSnapshotScalars.Copy(s.MenuAfter); menu.Id = 0; db.Menus.Add(menu); }
            else { CopyColumns(s.MenuAfter, menu); db.MenuCategories.RemoveRange(menu.Categories); db.MenuProducts.RemoveRange(menu.Products); }
            // The copied OutletId is replaced with the envelope's outlet.
            menu.OutletId = outlet;
            // The save gives a new menu its Id, which the child rows below need.
            await db.SaveChangesAsync(ct);
            foreach (var category in s.MenuCategoriesAfter)
            {
                var copy = OutletSnapshotScalars.Copy(category);
                // The outlet's category id is translated to the Cloud category with the same sync
                // id.
                copy.Id = 0; copy.MenuId = menu.Id; copy.CategoryId = await CloudIdAsync("Category", category.CategoryId);
                db.MenuCategories.Add(copy);
            }
            foreach (var product in s.MenuProductsAfter)
            {
                var copy = OutletSnapshotScalars.Copy(product);
                // Product ids are translated the same way. A product not yet here aborts the whole
                // menu.
                copy.Id = 0; copy.MenuId = menu.Id; copy.ProductId = await CloudIdAsync("Product", product.ProductId);
                db.MenuProducts.Add(copy);
            }
            result = menu.Id;
        }
        else if (s.Kind == "Product")
        {
            // ProductAfter null with ProductBefore present is a deletion, and the Before copy
            // supplies the sync id.
            var source = s.ProductAfter ?? s.ProductBefore ?? throw new InvalidOperationException("The product snapshot is empty.");
            var product = await db.Products.SingleOrDefaultAsync(x => x.SyncId == source.SyncId && x.ClientTenantId == tenant, ct);
            // A new product has no variants yet, so an empty list avoids the query.
            var variants = product is null ? [] : await db.ProductVariants.Where(x => x.ProductId == product.Id).ToListAsync(ct);
            if (s.ProductAfter is null)
            {
                // Variants are removed with their product. A product that is already absent makes
                // the deletion a no-op.
                if (product is not null) { db.ProductVariants.RemoveRange(variants); db.Products.Remove(product); }
                await db.SaveChangesAsync(ct);
                return null;
            }
            var after = s.ProductAfter;
            // The product's category must already exist here; it is resolved before any write.
            var categoryId = await CloudIdAsync("Category", after.CategoryId);
            int? groupId = null;
            if (after.CompatibilityGroupId is { } localGroup)
            {
                // The outlet's group id is matched through the snapshot's compatibility references
                // to a code and the group's tenant.
                var group = s.CompatibilityReferences.SingleOrDefault(x => x.LocalId == localGroup) ?? throw new InvalidOperationException("Compatibility group identity is missing.");
                // IgnoreQueryFilters makes groups outside the context's global filters visible.
                // The group must have this tenant or none, and also the tenant the outlet
                // recorded; for example, a recorded null tenant matches only a shared group.
                groupId = await db.ProductCompatibilityGroups.IgnoreQueryFilters()
                    .Where(x => x.Code == group.Code && (x.ClientTenantId == tenant || x.ClientTenantId == null) && x.ClientTenantId == group.ClientTenantId)
                    .Select(x => (int?)x.Id).SingleOrDefaultAsync(ct) ?? throw new InvalidOperationException("The compatibility group has not synchronized yet.");
            }
            if (product is null) { product = OutletSnapshotScalars.Copy(after); product.Id = 0; db.Products.Add(product); }
            else CopyColumns(after, product);
            // The tenant, category and group are set after copying, replacing the outlet's local
            // values.
            product.ClientTenantId = tenant;
            product.CategoryId = categoryId;
            product.CompatibilityGroupId = groupId;
            // A product with no outlet stays tenant-wide; otherwise it is tied to this outlet.
            if (product.OutletId is not null) product.OutletId = outlet;
            // The save gives a new product its Id, which the variants below need.
            await db.SaveChangesAsync(ct);
            // Variants are matched by sync id; a variant the outlet removed is removed here.
            var kept = s.VariantsAfter.Select(x => x.SyncId).ToHashSet();
            // Only variants the outlet had in VariantsBefore and dropped from VariantsAfter are
            // removed. A Cloud variant missing from Before is kept.
            db.ProductVariants.RemoveRange(variants.Where(x => !kept.Contains(x.SyncId) && s.VariantsBefore.Any(b => b.SyncId == x.SyncId)));
            // Maps the outlet's local variant id to the tracked Cloud entity. The entity is
            // stored, not its Id, because new variants get an Id only at the save below.
            var variantIds = new Dictionary<int, ProductVariant>();
            foreach (var variant in s.VariantsAfter)
            {
                // Variants are matched by sync id among the product's current Cloud variants.
                var target = variants.SingleOrDefault(x => x.SyncId == variant.SyncId);
                if (target is null) { target = OutletSnapshotScalars.Copy(variant); target.Id = 0; db.ProductVariants.Add(target); }
                else CopyColumns(variant, target);
                target.ProductId = product.Id;
                target.ClientTenantId = tenant;
                // As with the product, a variant with no outlet stays tenant-wide.
                if (target.OutletId is not null) target.OutletId = outlet;
                variantIds[variant.Id] = target;
            }
            // This save assigns Ids to new variants before the opening movements read them from
            // variantIds.
            await db.SaveChangesAsync(ct);
            foreach (var audit in s.InventoryAudits)
            {
                var copy = OutletSnapshotScalars.Copy(audit);
                // Each audit entry is added as a new row tied to the Cloud product.
                copy.Id = 0; copy.ProductId = product.Id;
                db.InventoryAuditLogs.Add(copy);
            }
            foreach (var movement in s.OpeningMovements)
            {
                // Opening stock must belong to this tenant and outlet.
                if (movement.ClientTenantId != tenant || movement.OutletId != outlet) throw new InvalidOperationException("Opening stock belongs to another outlet.");
                var copy = OutletSnapshotScalars.Copy(movement);
                copy.Id = 0; copy.ProductId = product.Id;
                // A movement's local variant id must be one of the snapshot's variants; it is
                // mapped to the Cloud variant's Id. No variant stays null.
                copy.ProductVariantId = movement.ProductVariantId is { } local ? variantIds.TryGetValue(local, out var v) ? v.Id : throw new InvalidOperationException("Opening stock names an unknown variant.") : null;
                db.StockMovements.Add(copy);
            }
            result = product.Id;
        }
        else throw new InvalidOperationException("Unsupported catalog snapshot.");
        // Persists the menu's or product's child rows added after the earlier saves.
        await db.SaveChangesAsync(ct);
        // The barcode counter only moves forward, so numbers issued offline are never reissued.
        if (s.BarcodeHighWater > 0)
            await db.Database.ExecuteSqlInterpolatedAsync($@"UPDATE dbo.OutletBarcodeCounters SET LastNumber={s.BarcodeHighWater}
WHERE ClientTenantId={tenant} AND OutletId={outlet} AND LastNumber<{s.BarcodeHighWater};
IF NOT EXISTS(SELECT 1 FROM dbo.OutletBarcodeCounters WHERE ClientTenantId={tenant} AND OutletId={outlet})
INSERT dbo.OutletBarcodeCounters(ClientTenantId,OutletId,LastNumber) VALUES({tenant},{outlet},{s.BarcodeHighWater});", ct);
        // The menu's or product's Cloud id, or null after a deletion.
        return result;
    }

    /// <summary>
    /// Replays one jobsheet command on the Cloud's copy of the jobsheet, then requires the Cloud's
    /// resulting state to equal the outlet's, apart from ids and timestamps, and restores the
    /// outlet's timestamps. A command the Cloud already accepted only re-checks the state.
    /// </summary>
    private async Task<int?> ApplyJobsheetAsync(OutletJobsheetSnapshotDto s, int tenant, int outlet, CancellationToken ct)
    {
        var jobs = new JobsheetRepository(db);
        // A blank actor becomes "Outlet Hub".
        var actor = string.IsNullOrWhiteSpace(s.Actor) ? "Outlet Hub" : s.Actor;
        // The jobsheet is found by public token across all tenants, so its scope is checked right
        // after.
        var current = await db.Jobsheets.SingleOrDefaultAsync(x => x.PublicToken == s.PublicToken, ct);
        if (current is not null && (current.ClientTenantId != tenant || current.OutletId != outlet))
            throw new InvalidOperationException("Jobsheet identity belongs to another outlet.");
        // A snapshot without a job is accepted only as a deletion.
        if (s.After?.Job is null)
        {
            if (s.Action != "Delete") throw new InvalidOperationException("The jobsheet snapshot is empty.");
            // DeletePristineAsync returning 0 means nothing was deleted, which is refused. An
            // unknown jobsheet makes the deletion a no-op.
            if (current is not null && await jobs.DeletePristineAsync(current.Id, tenant, ct) == 0)
                throw new InvalidOperationException("The Cloud jobsheet has history and cannot be deleted.");
            return null;
        }
        // A command counts as replayed only when both its id and hash are present and recorded
        // here. A replay skips execution but still goes through the state check.
        var replayed = s.CommandId is { } command && s.CommandHash is { } hash && await jobs.FindSaveCommandAsync(tenant, outlet, command, hash, ct) is not null;
        if (!replayed)
        {
            // Deserialises the command's request into the DTO for this action; a null result
            // throws.
            T Request<T>() => s.Request.Deserialize<T>() ?? throw new InvalidOperationException("The jobsheet command is missing.");
            // Every action except Save and Unlock needs the jobsheet to exist here already.
            int Id() => current?.Id ?? throw new InvalidOperationException("The jobsheet has not synchronized yet.");
            switch (s.Action)
            {
                case "Save":
                case "Unlock":
                    // Save and Unlock write the outlet's job columns directly, adding a new row
                    // with Id zeroed when none exists.
                    if (current is null) { current = OutletSnapshotScalars.Copy(s.After.Job); current.Id = 0; db.Jobsheets.Add(current); }
                    else CopyColumns(s.After.Job, current);
                    // The tenant and outlet are forced to the envelope's scope after copying.
                    current.ClientTenantId = tenant;
                    current.OutletId = outlet;
                    // Saving gives a new jobsheet its Id before the state is captured below.
                    await db.SaveChangesAsync(ct);
                    break;
                case "Status":
                    // The Cloud jobsheet's Id is put into each request in place of the outlet's.
                    var status = Request<JobsheetStatusUpdateDto>(); status.JobsheetId = Id();
                    await jobs.UpdateStatusAsync(tenant, status, actor, ct);
                    break;
                case "Part":
                    var part = Request<JobsheetRepairItemAddDto>(); part.JobsheetId = Id();
                    await jobs.AddRepairItemAsync(tenant, part, actor, ct);
                    break;
                case "Finalize":
                    var finalize = Request<JobsheetRepairFinalizeDto>(); finalize.JobsheetId = Id();
                    await jobs.FinalizeRepairAsync(tenant, finalize, actor, ct);
                    break;
                case "Deliver":
                    var delivery = Request<JobsheetDeliveryRequestDto>(); delivery.JobsheetId = Id();
                    await jobs.DeliverAsync(tenant, delivery, actor, ct);
                    break;
                case "Collect":
                    var collection = Request<JobsheetReceivablePaymentDto>(); collection.JobsheetId = Id();
                    // Id() was called on the line above, so current is not null here. A collection
                    // already recorded is not collected again.
                    if (!await jobs.IsCollectionRecordedAsync(current!, collection, ct))
                    {
                        await jobs.CollectReceivableAsync(tenant, collection, actor, ct);
                        await jobs.RecordCollectionAsync(current!, collection, ct);
                    }
                    break;
                case "Estimate":
                    // The estimate time is required and comes from the snapshot rather than the
                    // import time.
                    await OutletRepairEstimate.PublishAsync(db, tenant, Id(), Request<CustomerRepairEstimateDto>(), s.PreviousEstimateId,
                        s.EstimateOccurredAt ?? throw new InvalidOperationException("The estimate time is missing."), actor, ct);
                    break;
                case "EstimateDecision":
                    await OutletEstimateDecision.ApplyAsync(db, Id(), Request<OutletEstimateDecisionDto>(), ct);
                    break;
                default:
                    throw new InvalidOperationException("Unsupported jobsheet command.");
            }
            // The command is recorded after it has been applied, so a resend is treated as
            // replayed.
            if (s.CommandId is { } accepted && s.CommandHash is { } acceptedHash)
                await jobs.RecordSaveCommandAsync(tenant, outlet, accepted, acceptedHash, s.PublicToken, ct);
        }
        // Cloud state is captured whether the command ran or was a replay.
        var actual = await jobs.CaptureSyncStateAsync(current!.Id, ct);
        // States are compared with dates left out, so only real differences fail the import.
        if (JobsheetRepository.CanonicalState(actual, omitDates: true) != JobsheetRepository.CanonicalState(s.After, omitDates: true))
            throw new InvalidOperationException("The Cloud jobsheet differs from the outlet's after replay. Reconciliation is required.");
        // Dates are restored only after the states match.
        await jobs.RestoreSyncDatesAsync(s.After, actual, ct);
        return current.Id;
    }
}

/*
 * Queues one outlet business change into the local sync outbox, inside the database transaction
 * the caller has already opened. RecordAsync first checks the hub's operational scope and the
 * current user. It then fills extra fields on known payload types, using rows read in that same
 * transaction: customer sync ids, invoice and receipt facts, stock movements, account codes and
 * expense postings. The payload is wrapped in an envelope and then in a queue operation. Raw SQL
 * draws the next upload sequence and inserts the outbox row. Without an open transaction the call
 * throws before reading anything.
 */
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using System.Data;
using System.ComponentModel.DataAnnotations;
using POS.Application.Interfaces.Services;
using System.Security.Cryptography;
using System.Text;
using POS.Infrastructure;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace POS.OutletHub;

/// <summary>
/// Shares the context's connection and transaction with the outbox insert, so the business rows and
/// the outbox row commit or roll back together.
/// </summary>
public sealed class OutletOfflineOperationRecorder(
    OutletHubStateStore stateStore, PosDbContext dbContext, ICurrentUserContext currentUser, IOptions<OutletHubOptions> options) : IOfflineOperationRecorder
{
    /// <summary>
    /// Returns a newly generated operation id. Known payload types are changed in place before
    /// serialization, so callers see their snapshot fields filled afterwards.
    /// </summary>
    public async Task<Guid?> RecordAsync(
        string entityType,
        string action,
        string entityKey,
        object payload,
        CancellationToken cancellationToken = default)
    {
        // Checked first because the final SqlCommand enlists in CurrentTransaction and
        // dereferences it.
        if (dbContext.Database.CurrentTransaction == null)
            throw new InvalidOperationException("Outlet business changes and their synchronization record must share one transaction. Use the outlet operation transaction before saving.");
        var scope = await stateStore.GetOperationalScopeAsync(dbContext, cancellationToken);
        // A read replica throws a business rule error instead of queueing, and the SQL below also
        // requires HubRole Primary.
        if (scope.Role == "ReadReplica") throw new POS.Shared.Exceptions.BusinessRuleException("Read Replica Hubs cannot create local sync operations. Use the outlet's Primary Hub.", "Read Replica is read-only offline");
        // The user's tenant must equal the hub's tenant, the scope must have a positive outlet id,
        // and the user must hold that outlet. A null tenant or null outlet fails the same way, so
        // scope.OutletId has a value from here on.
        if (currentUser.ClientTenantId is not { } tenantId || tenantId != scope.TenantId || scope.OutletId is not > 0 || !currentUser.OutletIds.Contains(scope.OutletId.Value))
            throw new InvalidOperationException("An authenticated outlet user is required to queue an offline operation.");
        // Only parked bills and table orders carry a local customer id; other payloads give null
        // and skip the lookup.
        var customerId = payload is OutletParkedBillSnapshotDto bill ? bill.Bill.CustomerId : payload is OutletTableOrderSnapshotDto order ? order.Order.CustomerId : null;
        if (customerId is > 0)
        {
            // The customer's SyncId is stored alongside the local id. SingleAsync throws if the
            // customer is missing or belongs to another tenant, which aborts the record.
            var customerSyncId = await dbContext.Customers.Where(x => x.Id == customerId && x.ClientTenantId == tenantId).Select(x => x.SyncId).SingleAsync(cancellationToken);
            if (payload is OutletParkedBillSnapshotDto savedBill) savedBill.CustomerSyncId = customerSyncId;
            if (payload is OutletTableOrderSnapshotDto savedOrder) savedOrder.CustomerSyncId = customerSyncId;
        }
        // Invoice operations arrive with only a local invoice id, and the full snapshot is built
        // from rows already written in this transaction.
        if (payload is OutletOfflineInvoiceOperationDto invoiceOperation)
        {
            if (dbContext.Database.CurrentTransaction == null)
                throw new InvalidOperationException("Invoice facts and their outbox record require the same transaction.");
            // Tenant and outlet are part of the filter, so an invoice from another outlet throws
            // instead of being captured.
            var invoice = await dbContext.Invoices.AsNoTracking().Include(x => x.Items).Include(x => x.Payments).Include(x => x.ShiftSession).SingleAsync(
                x => x.Id == invoiceOperation.LocalInvoiceId && x.ClientTenantId == tenantId && x.OutletId == scope.OutletId, cancellationToken);
            // Items are ordered by Id and payments keep load order. Stock movements are the sale
            // movements that reference this invoice, and a missing shift gives an empty shift
            // number. For each allocation, OriginalAllocationOrdinal is its original allocation's
            // 1-based position among all allocations on the original invoice. For example, if that
            // invoice's allocations have Ids 10, 14 and 20 and OriginalAllocationId is 14, the
            // ordinal is 2. Interpolated values become SQL parameters.
            invoiceOperation.Snapshot = new OutletInvoiceSnapshotDto
            {
                Invoice = OutletSnapshotScalars.Copy(invoice),
                CustomerSyncId = invoice.CustomerId is > 0 ? await dbContext.Customers.Where(x => x.Id == invoice.CustomerId && x.ClientTenantId == tenantId).Select(x => x.SyncId).SingleAsync(cancellationToken) : null,
                ShiftNumber = invoice.ShiftSession?.ShiftNumber ?? string.Empty,
                Items = invoice.Items.OrderBy(x => x.Id).Select(OutletSnapshotScalars.Copy).ToList(),
                Payments = invoice.Payments.Select(OutletSnapshotScalars.Copy).ToList(),
                StockMovements = (await dbContext.StockMovements.AsNoTracking().Where(x => x.ClientTenantId == tenantId && x.OutletId == scope.OutletId && x.ReferenceType == POS.Shared.Enums.ReferenceType.Sale && x.ReferenceId == invoice.Id).ToListAsync(cancellationToken)).Select(OutletSnapshotScalars.Copy).ToList(),
                Allocations = await dbContext.Database.SqlQuery<OutletRetailAllocationDto>($@"
SELECT a.InvoiceItemId,s.SerialNumber,b.BatchNumber,a.Quantity,a.AllocationType,a.CreatedAt,
       s.WarrantyStartsAt,s.WarrantyEndsAt,
       CASE WHEN a.OriginalAllocationId IS NULL THEN NULL ELSE
         (SELECT COUNT(*) FROM dbo.RetailInventoryAllocations oa JOIN dbo.InvoiceItems oi ON oi.Id=oa.InvoiceItemId
          WHERE oi.InvoiceId=(SELECT xi.InvoiceId FROM dbo.RetailInventoryAllocations xa JOIN dbo.InvoiceItems xi ON xi.Id=xa.InvoiceItemId WHERE xa.Id=a.OriginalAllocationId)
            AND oa.Id<=a.OriginalAllocationId) END AS OriginalAllocationOrdinal
FROM dbo.RetailInventoryAllocations a
JOIN dbo.InvoiceItems i ON i.Id=a.InvoiceItemId
LEFT JOIN dbo.ProductSerialItems s ON s.Id=a.ProductSerialItemId
LEFT JOIN dbo.ProductBatches b ON b.Id=a.ProductBatchId
WHERE i.InvoiceId={invoice.Id} AND a.ClientTenantId={tenantId}
ORDER BY a.Id").ToListAsync(cancellationToken)
            };
        }
        if (payload is OutletGoodsReceiptSnapshotDto receipt)
        {
            if (dbContext.Database.CurrentTransaction == null)
                throw new InvalidOperationException("Receipt facts and their outbox record require the same transaction.");
            // The caller supplies the receipt, so its tenant and outlet are checked against the
            // paired hub.
            if (receipt.Receipt.ClientTenantId != tenantId || receipt.Receipt.OutletId != scope.OutletId)
                throw new InvalidOperationException("Receipt scope differs from the paired outlet.");
            // Account codes are stored for both the current and the before image. A null id gives
            // null.
            receipt.PaymentAccountCode = await ResolveAccountCodeAsync(receipt.Receipt.PaymentAccountId);
            receipt.BeforePaymentAccountCode = await ResolveAccountCodeAsync(receipt.Before?.PaymentAccountId);
            // Stock movements, serials and batches are attached only to completed receipts.
            if (receipt.Receipt.Status == "Completed")
            {
                receipt.StockMovements = (await dbContext.StockMovements.AsNoTracking().Where(x => x.ClientTenantId == tenantId && x.OutletId == scope.OutletId && x.ReferenceType == POS.Shared.Enums.ReferenceType.GoodsReceiptNote && x.ReferenceId == receipt.Receipt.Id).ToListAsync(cancellationToken)).Select(OutletSnapshotScalars.Copy).ToList();
                // Serial numbers from every serial-tracked line are flattened into one JSON array
                // and passed as a single parameter. OPENJSON expands it into rows for the IN
                // filter, and lines whose JSON deserializes to null add nothing.
                var serialNumbers = JsonSerializer.Serialize(receipt.Lines.Where(x => receipt.TrackingModes[x.SyncId] == "Serial").SelectMany(x => JsonSerializer.Deserialize<List<string>>(x.SerialNumbersJson) ?? []));
                receipt.Serials = await dbContext.Database.SqlQuery<OutletReceiptSerial>($@"SELECT s.ProductId,s.ProductVariantId,s.SerialNumber,s.Imei2,s.CreatedAt,s.UpdatedAt
FROM dbo.ProductSerialItems s
WHERE s.ClientTenantId={tenantId} AND s.OutletId={scope.OutletId}
AND s.SerialNumber IN(SELECT CONVERT(nvarchar(100),[value]) FROM OPENJSON({serialNumbers}));").ToListAsync(cancellationToken);
                // Batch keys travel as JSON objects. The query matches on product, variant and
                // batch number, and maps a null variant to 0 on both sides so products without
                // variants still match.
                var batchKeys = JsonSerializer.Serialize(receipt.Lines.Where(x => receipt.TrackingModes[x.SyncId] == "Batch").Select(x => new { x.ProductId, x.ProductVariantId, x.BatchNumber }));
                receipt.Batches = await dbContext.Database.SqlQuery<OutletReceiptBatch>($@"SELECT b.ProductId,b.ProductVariantId,b.BatchNumber,b.ManufacturedAt,b.ExpiresAt,b.Quantity,
b.ReservedQuantity,b.UnitCost,b.CreatedAt,b.UpdatedAt FROM dbo.ProductBatches b
WHERE b.ClientTenantId={tenantId} AND b.OutletId={scope.OutletId} AND EXISTS
(SELECT 1 FROM OPENJSON({batchKeys}) WITH(ProductId int,ProductVariantId int,BatchNumber nvarchar(80)) j
WHERE j.ProductId=b.ProductId AND ISNULL(j.ProductVariantId,0)=ISNULL(b.ProductVariantId,0) AND j.BatchNumber=b.BatchNumber);").ToListAsync(cancellationToken);
            }
        }
        if (payload is OutletPurchaseReturnSnapshotDto returned)
        {
            // The source transaction and the return's tenant and outlet are checked together; then
            // only this return's stock movements are attached.
            if (dbContext.Database.CurrentTransaction == null || returned.Return.ClientTenantId != tenantId || returned.Return.OutletId != scope.OutletId)
                throw new InvalidOperationException("Purchase return scope and its source transaction are required.");
            returned.StockMovements = (await dbContext.StockMovements.AsNoTracking().Where(x => x.ClientTenantId == tenantId && x.OutletId == scope.OutletId && x.ReferenceType == POS.Shared.Enums.ReferenceType.PurchaseReturn && x.ReferenceId == returned.Return.Id).ToListAsync(cancellationToken)).Select(OutletSnapshotScalars.Copy).ToList();
        }
        if (payload is OutletLegacyExpenseSnapshotDto legacyExpense)
        {
            // The before and after images must both belong to this tenant and outlet, have no
            // FinancialOperationId, and list no outlet but this one in OutletIdsCsv. An empty CSV
            // passes.
            if (dbContext.Database.CurrentTransaction == null || new[] { legacyExpense.Before, legacyExpense.After }.Any(x => x.ClientTenantId != tenantId || x.OutletId != scope.OutletId || x.FinancialOperationId != null || x.OutletIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries).Any(id => id != scope.OutletId.Value.ToString())))
                throw new InvalidOperationException("Shared legacy expenses need a coordinated Cloud correction. This change was not saved.");
            // Postings are read for the after image's Id.
            legacyExpense.Postings = await OutletLegacyExpenseFacts.ReadAsync(dbContext, tenantId, scope.OutletId.Value, legacyExpense.After.Id, cancellationToken);
        }
        // Only a newly created product, with no before image, gets opening movements. They are
        // matched by their exact Reason text and ordered by Id.
        if (payload is OutletCatalogSnapshotDto catalog && catalog.ProductBefore == null && catalog.ProductAfter is { } created)
        {
            catalog.OpeningMovements = (await dbContext.StockMovements.AsNoTracking().Where(x => x.ClientTenantId == tenantId && x.OutletId == scope.OutletId && x.ProductId == created.Id && x.Reason == "Outlet stock count from product setup").OrderBy(x => x.Id).ToListAsync(cancellationToken)).Select(OutletSnapshotScalars.Copy).ToList();
        }
        // The payload is serialized here, after enrichment, so the filled snapshot fields travel
        // with it. The reference version is fixed at 1.
        var envelope = new OutletOfflineOperationEnvelopeDto
        {
            CatalogReferenceVersion = 1,
            CatalogReferences = await OutletCatalogIdentity.CaptureAsync(dbContext, payload, tenantId, scope.OutletId.Value, cancellationToken),
            UserId = currentUser.UserId,
            StaffUserId = currentUser.StaffUserId,
            ClientTenantId = tenantId,
            OutletId = scope.OutletId.Value,
            PayloadJson = JsonSerializer.Serialize(payload)
        };
        // The timestamp is chosen in order: shift open, shift close, invoice SavedAtUtc and
        // reservation time, each only when not default. Next come parked bill or table order
        // UpdatedAt and payment date, and otherwise the current UTC time. An invoice with a
        // default SavedAtUtc falls through to DateTime.UtcNow.
        var operation = new OutletHubQueueOperationDto
        {
            DeviceId = options.Value.HubId,
            EntityType = entityType,
            Action = action,
            EntityKey = entityKey,
            PayloadJson = JsonSerializer.Serialize(envelope),
            OccurredAtUtc = payload is OutletOfflineShiftOpenOperationDto open && open.OccurredAtUtc != default ? open.OccurredAtUtc
                : payload is OutletOfflineShiftCloseOperationDto close && close.OccurredAtUtc != default ? close.OccurredAtUtc
                : payload is OutletOfflineInvoiceOperationDto savedInvoice && savedInvoice.SavedAtUtc != default ? savedInvoice.SavedAtUtc
                : payload is OutletOfflineSeriesReservationDto reservation && reservation.ReservedAtUtc != default ? reservation.ReservedAtUtc
                : payload is OutletParkedBillSnapshotDto parkedBill ? parkedBill.Bill.UpdatedAt
                : payload is OutletTableOrderSnapshotDto tableOrder ? tableOrder.Order.UpdatedAt
                : payload is OutletPaymentSnapshotDto payment ? payment.Payment.PaymentDate
                : DateTime.UtcNow
        };
        var operationId = Guid.NewGuid(); var payloadJson = operation.PayloadJson ?? string.Empty;
        // Uses EF's own connection, opening it only when it is not already open, so the command
        // runs on the same session as the transaction.
        SqlConnection connection = (SqlConnection)dbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken);
        // UPDLOCK and HOLDLOCK hold the configuration row until the transaction ends, so
        // concurrent recorders wait and each gets a distinct sequence. A missing Primary row, a
        // non-positive value or the largest bigint value raises error 51893, so the increment
        // never overflows. A rollback also undoes the sequence advance.
        await using var command = new SqlCommand("DECLARE @Sequence bigint;\r\nSELECT @Sequence=NextUploadSequence\r\nFROM dbo.OutletHubConfiguration WITH(UPDLOCK,HOLDLOCK)\r\nWHERE Id=1 AND ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND HubRole=N'Primary';\r\nIF @Sequence IS NULL OR @Sequence<=0 OR @Sequence=9223372036854775807\r\n    THROW 51893,'The retained upload sequence is invalid or exhausted. Preserve the database and contact GaldaNo support.',1;\r\nUPDATE dbo.OutletHubConfiguration SET NextUploadSequence=@Sequence+1 WHERE Id=1;\r\nINSERT dbo.OutletSyncOutbox\r\n    (OperationId,ClientTenantId,OutletId,DeviceId,LocalSequence,EntityType,Action,EntityKey,PayloadJson,PayloadHash,OccurredAtUtc)\r\nVALUES\r\n    (@OperationId,@ClientTenantId,@OutletId,@DeviceId,@Sequence,@EntityType,@Action,@EntityKey,@PayloadJson,@PayloadHash,@OccurredAtUtc);",
            connection, (SqlTransaction)dbContext.Database.CurrentTransaction!.GetDbTransaction());
        command.Parameters.AddWithValue("@OperationId", operationId);
        command.Parameters.AddWithValue("@ClientTenantId", tenantId);
        command.Parameters.AddWithValue("@OutletId", envelope.OutletId);
        command.Parameters.AddWithValue("@DeviceId", operation.DeviceId);
        command.Parameters.AddWithValue("@EntityType", operation.EntityType);
        command.Parameters.AddWithValue("@Action", operation.Action);
        command.Parameters.AddWithValue("@EntityKey", operation.EntityKey);
        command.Parameters.AddWithValue("@PayloadJson", payloadJson);
        // The hash is the SHA-256 of the exact stored JSON, UTF-8 encoded, as uppercase hex.
        command.Parameters.AddWithValue("@PayloadHash", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson))));
        // Typed as datetime2 because AddWithValue would infer datetime, which has a narrower range
        // and less precision.
        command.Parameters.Add("@OccurredAtUtc", SqlDbType.DateTime2).Value = operation.OccurredAtUtc;
        await command.ExecuteNonQueryAsync(cancellationToken);
        return operationId;

        // Local function capturing tenantId and scope. It accepts shared accounts with no outlet
        // as well as this outlet's own. SingleAsync throws when no matching account is found.
        async Task<string?> ResolveAccountCodeAsync(int? id) => id is null ? null : await dbContext.FinancialAccounts.Where(x => x.Id == id && x.ClientTenantId == tenantId && (x.OutletId == null || x.OutletId == scope.OutletId)).Select(x => x.Code).SingleAsync(cancellationToken);
    }
}

/*
 * Applies one outlet sync operation to the cloud database by checking its inbox claim, tenant and
 * outlet scope, and catalog reference protocol, then routing the payload by entity type to a
 * matching apply method. Every step shares one serializable database transaction on the injected
 * context. A feed-origin marker is set on that transaction before any facts are written and
 * cleared before commit, or again after rollback. The method returns the entity id from the apply
 * method and also writes it onto the operation row, which is marked Applied only when the facts
 * and the mark commit together.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure;

public sealed partial class OutletTransactionImporter
{
    /// <summary>
    /// Applies one complete transaction snapshot inside a single, serializable database
    /// transaction. The leased claim is re-proven under an update lock in the same transaction;
    /// stale or duplicate workers therefore cannot mutate operational facts.
    /// </summary>
    public async Task<int?> ImportAsync(
        OutletCommandOutboxService.AcceptedOperationEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        var operation = envelope.Operation;
        // Drops entities tracked by earlier work on this context, so the SaveChangesAsync below
        // writes only what this operation's apply method produced.
        db.ChangeTracker.Clear();
        await using var transaction = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            cancellationToken);

        // Any failure from here on, including a rejected claim or an unknown entity type, reaches
        // the catch block, which rolls back and rethrows.
        try
        {
            // The raw SqlTransaction is handed to the feed-origin helpers so their commands run
            // inside this same database transaction.
            var sqlTransaction = (SqlTransaction)transaction.GetDbTransaction();
            var tenant = envelope.ClientTenantId;
            var outlet = envelope.OutletId;

            // Writing LastError is the way to take an update lock that is held until commit under
            // HOLDLOCK and serializable isolation. The affected-row count proves the claim: 1
            // means this operation row exists for this tenant and outlet and is still Processing.
            var claim = await db.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE dbo.OutletCloudSyncOperations WITH (UPDLOCK,HOLDLOCK)
SET LastError=N''
WHERE OperationId={operation.OperationId} AND ClientTenantId={tenant} AND OutletId={outlet}
  AND ProcessingStatus=N'Processing';", cancellationToken);
            // A count of 0, such as when the row is already Applied or belongs to another outlet,
            // stops the import before any fact is touched.
            if (claim != 1)
                throw new InvalidOperationException("The transaction has no active, scoped inbox claim.");

            // This runs after the claim is proven and before any apply method writes, so every
            // change in this transaction is made with the origin in place.
            await SetCloudFeedOriginAsync(operation.OperationId, sqlTransaction, cancellationToken);

            // Checks that the outlet belongs to the envelope's tenant, so a tenant id paired with
            // a foreign outlet id is refused.
            var outletExists = await db.Outlets.AnyAsync(
                x => x.Id == outlet && x.ClientTenantId == tenant,
                cancellationToken);
            if (!outletExists)
                throw new InvalidOperationException("The transaction outlet does not belong to the paired tenant.");

            // Only versions 0 and 1 are accepted. Version 0 leaves the payload unchanged.
            if (envelope.CatalogReferenceVersion is not 0 and not 1)
                throw new InvalidOperationException("Unsupported catalog reference protocol.");
            // For version 1, catalog references in the payload are resolved and PayloadJson is
            // replaced before the switch reads the envelope. Catalog snapshots skip this step, and
            // ApplyCatalogAsync receives the whole envelope instead.
            if (envelope.CatalogReferenceVersion == 1 && operation.EntityType != "Catalog")
            {
                envelope.PayloadJson = await OutletCatalogIdentity.ResolveAsync(
                    db, envelope.PayloadJson, envelope.CatalogReferences, tenant, outlet, cancellationToken);
            }

            // Routes on the exact EntityType string. An unlisted type throws, and the transaction
            // is rolled back. Customer and Supplier share one importer that takes the raw payload
            // JSON. The Invoice branch throws when the operation carries no snapshot.
            int? entityId = operation.EntityType switch
            {
                "GstProductRemap" => await ApplyGstProductRemapAsync(
                    Read<GstProductRemapApplicationDto>(envelope), tenant, outlet, cancellationToken),
                "SharedExpenseCorrection" => await ApplySharedExpenseAsync(
                    Read<SharedExpenseApplication>(envelope), tenant, outlet, cancellationToken),
                "OutletStockTransfer" => await ApplyStockTransferAsync(
                    Read<OutletStockTransferSnapshot>(envelope), tenant, outlet, cancellationToken),
                "ApprovalAudit" => await ApplyApprovalAuditAsync(
                    Read<OutletApprovalAuditDto>(envelope), tenant, outlet, cancellationToken),
                "StockAdjustment" => await ApplyStockAdjustmentAsync(
                    Read<OutletStockAdjustmentSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "GatewayPayment" => await ApplyGatewayAsync(
                    Read<OutletGatewaySnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "Catalog" => await ApplyCatalogAsync(
                    Read<OutletCatalogSnapshotDto>(envelope), envelope, tenant, outlet, cancellationToken),
                "Jobsheet" => await ApplyJobsheetAsync(
                    Read<OutletJobsheetSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "JobsheetSeries" => await ApplyJobsheetSeriesAsync(
                    Read<OutletJobsheetSeriesSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "Customer" or "Supplier" => await OutletMasterImporter.ApplyAsync(
                    db, operation.EntityType, envelope.PayloadJson, tenant, cancellationToken),
                "PurchaseOrder" => await ApplyPurchaseOrderAsync(
                    Read<OutletPurchaseOrderSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "GoodsReceiptNote" => await ApplyGoodsReceiptAsync(
                    Read<OutletGoodsReceiptSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "PurchaseReturn" => await ApplyPurchaseReturnAsync(
                    Read<OutletPurchaseReturnSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "FinancialAccount" => await ApplyAccountAsync(
                    Read<OutletAccountSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "LegacyExpense" => await ApplyLegacyExpenseAsync(
                    Read<OutletLegacyExpenseSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "RecurringRule" => await ApplyRecurringRuleAsync(
                    Read<OutletRecurringSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "BankStatement" => await ApplyBankStatementAsync(
                    Read<OutletBankStatementSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "FinanceSetting" => await ApplyFinanceSettingAsync(
                    Read<OutletFinanceSettingSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "JournalCommand" => await ApplyJournalCommandAsync(
                    Read<OutletJournalCommandSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "FinancialOperation" => await ApplyFinancialOperationAsync(
                    Read<OutletFinancialSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "ParkedBill" => await ApplyParkedAsync(
                    Read<OutletParkedBillSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "TableOrder" => await ApplyTableAsync(
                    Read<OutletTableOrderSnapshotDto>(envelope), tenant, outlet,
                    fullDiningGraph: false, cancellationToken),
                "Payment" => await ApplyPaymentAsync(
                    Read<OutletPaymentSnapshotDto>(envelope), tenant, outlet, cancellationToken),
                "Invoice" => await ApplyInvoiceAsync(
                    Read<OutletOfflineInvoiceOperationDto>(envelope).Snapshot
                        ?? throw new InvalidOperationException("Saved invoice facts are required."),
                    operation.OperationId,
                    tenant,
                    outlet,
                    cancellationToken),
                _ => throw new InvalidOperationException("Unsupported transaction snapshot.")
            };

            // Flushes the tracked changes from the apply method inside the transaction, before the
            // operation row is marked Applied.
            await db.SaveChangesAsync(cancellationToken);
            // No status filter is needed here, because the row has been locked since the claim
            // update. entityId may be null, in which case CloudEntityId is written as null.
            await db.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE dbo.OutletCloudSyncOperations
SET ProcessingStatus=N'Applied',CloudEntityId={entityId},ProcessedAtUtc=SYSUTCDATETIME(),LastError=N''
WHERE OperationId={operation.OperationId} AND ClientTenantId={tenant} AND OutletId={outlet};",
                cancellationToken);
            // The origin marker is cleared before commit, so the connection does not keep it after
            // this operation.
            await ClearCloudFeedOriginAsync(sqlTransaction, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return entityId;
        }
        catch
        {
            // Uses CancellationToken.None, so a cancellation that caused the failure cannot also
            // skip the rollback.
            await transaction.RollbackAsync(CancellationToken.None);
            // Passes null because the transaction has already been rolled back. After that, throw
            // rethrows the original exception with its stack trace.
            await ClearCloudFeedOriginAsync(null, CancellationToken.None);
            throw;
        }
    }
}

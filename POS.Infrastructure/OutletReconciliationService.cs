/*
 * Builds a per-outlet reconciliation fingerprint from one database and compares two such
 * fingerprints. CaptureAsync scopes a dedicated session to the tenant and checks that the outlet
 * belongs to it. Inside one serializable transaction it then reads the sync checkpoints and, only
 * when nothing is pending, hashes the JSON text of every section query in Queries. Compare takes a
 * local and a cloud snapshot and checks, in order, scope and version, checkpoints, completeness
 * and finally each digest. SaveLocalResultAsync writes a result as JSON into a single state row.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;

namespace POS.Infrastructure;

public sealed class OutletReconciliationService
{
    /// <summary>
    /// Used by CaptureAsync, with pooling turned off there, and unchanged by SaveLocalResultAsync.
    /// </summary>
    private string _connectionString;
    public OutletReconciliationService(string connectionString)
        => _connectionString = connectionString;

    private static readonly IReadOnlyDictionary<string, string> Queries = new Dictionary<string, string>
    {
        ["Shared expense applications"] = "SELECT OperationId,ExpenseSyncId,PayloadHash FROM dbo.SharedExpenseApplications WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY OperationId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["GST product remap applications"] = "SELECT CommandId,AmendmentId,PayloadHash,CommandHash,AppliedAtUtc FROM dbo.GstProductRemapApplications WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY CommandId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Outgoing dispatches"] = "SELECT Id,PayloadJson,PayloadHash FROM dbo.OutletStockDispatches WHERE ClientTenantId=@tenant AND SourceOutletId=@outlet ORDER BY Id FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Physical receipts"] = "SELECT Id,PayloadJson,PayloadHash FROM dbo.OutletStockReceipts WHERE ClientTenantId=@tenant AND DestinationOutletId=@outlet ORDER BY Id FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Barcode allocation"] = "SELECT LastNumber FROM dbo.OutletBarcodeCounters WHERE ClientTenantId=@tenant AND OutletId=@outlet FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Gateway receipts"] = "SELECT j.PublicToken,p.PaymentOrderId,p.Amount,p.UtrNumber,p.ReceivedAt FROM dbo.JobsheetGatewayPayments p JOIN dbo.Jobsheets j ON j.Id=p.JobsheetId WHERE p.ClientTenantId=@tenant AND p.OutletId=@outlet ORDER BY j.PublicToken,p.PaymentOrderId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Jobsheet save identities"] = "SELECT OperationId,RequestHash,PublicToken FROM dbo.JobsheetSaveCommands WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY OperationId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Approval audit"] = "SELECT SyncId,ApprovalRuleId,ActionCode,ActionName,IsRequired,IsApproved,ApprovedByStaffUserId,ApprovedByName,OutletName,BillToken,TableCode,Message,Reason,CreatedAt FROM dbo.ApprovalAuditLogs WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Repair estimates"] = "SELECT j.PublicToken,e.Id,e.Amount,e.Scope,e.Decision,e.CreatedAt,e.DecidedAt,e.SupersededAt FROM dbo.CustomerRepairEstimates e JOIN dbo.Jobsheets j ON j.Id=e.JobsheetId AND j.ClientTenantId=e.ClientTenantId WHERE j.ClientTenantId=@tenant AND j.OutletId=@outlet ORDER BY j.PublicToken,e.Id FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Stock command identities"] = "SELECT OperationId,Kind,RequestHash,EffectsHash FROM dbo.FinancialSyncCommands WHERE ClientTenantId=@tenant AND OutletId=@outlet AND Kind IN(N'StockAdjustment',N'StockTransfer') ORDER BY OperationId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Transfer movements"] = "SELECT p.SyncId ProductSyncId,v.SyncId VariantSyncId,m.MovementType,m.Quantity,m.Reason,m.CreatedAt FROM dbo.StockMovements m JOIN dbo.Products p ON p.Id=m.ProductId LEFT JOIN dbo.ProductVariants v ON v.Id=m.ProductVariantId WHERE m.ClientTenantId=@tenant AND m.OutletId=@outlet AND m.ReferenceType=5 ORDER BY m.CreatedAt,m.Reason,p.SyncId,v.SyncId,m.MovementType FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Gateway command identities"] = "SELECT OperationId,RequestHash FROM dbo.FinancialSyncCommands WHERE ClientTenantId=@tenant AND OutletId=@outlet AND Kind=N'GatewayEvidence' ORDER BY OperationId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Catalog categories"] = "SELECT c.SyncId,p.SyncId ParentSyncId,c.Name,c.Description,c.IsActive FROM dbo.Categories c LEFT JOIN dbo.Categories p ON p.Id=c.ParentCategoryId WHERE c.ClientTenantId=@tenant AND c.OutletId=@outlet ORDER BY c.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Catalog prices and tax"] = "SELECT p.SyncId,c.SyncId CategorySyncId,p.Name,p.Barcode,p.UniversalBarcode,p.BarcodeLabelName,p.ProductCode,p.HsnCode,p.GstType,p.TaxRate,p.CessRate,p.PurchasePrice,p.SellingPrice,p.WholesalePrice,p.SpecialPrice,p.TrackStock,p.TrackingMode,p.IsActive FROM dbo.Products p JOIN dbo.Categories c ON c.Id=p.CategoryId WHERE p.ClientTenantId=@tenant AND c.OutletId=@outlet ORDER BY p.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Catalog variants"] = "SELECT v.SyncId,p.SyncId ProductSyncId,v.Name,v.Barcode,v.UniversalBarcode,v.PurchasePrice,v.SellingPrice,v.TrackStock,v.ReorderLevel,v.IsDefault,v.IsActive FROM dbo.ProductVariants v JOIN dbo.Products p ON p.Id=v.ProductId JOIN dbo.Categories c ON c.Id=p.CategoryId WHERE v.ClientTenantId=@tenant AND c.OutletId=@outlet ORDER BY v.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Menus"] = "SELECT m.SyncId,m.Name,m.ServiceMode,m.ActiveFrom,m.ActiveTo,m.ActiveDaysCsv,m.ActiveStartTime,m.ActiveEndTime,m.Priority,m.IsActive FROM dbo.Menus m JOIN dbo.Outlets o ON o.Id=m.OutletId WHERE o.ClientTenantId=@tenant AND m.OutletId=@outlet ORDER BY m.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Menu products"] = "SELECT m.SyncId MenuSyncId,p.SyncId ProductSyncId,a.PriceOverride,a.DisplayOrder,a.IsAvailable FROM dbo.MenuProducts a JOIN dbo.Menus m ON m.Id=a.MenuId JOIN dbo.Products p ON p.Id=a.ProductId JOIN dbo.Outlets o ON o.Id=m.OutletId WHERE o.ClientTenantId=@tenant AND m.OutletId=@outlet ORDER BY m.SyncId,p.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Menu categories"] = "SELECT m.SyncId MenuSyncId,c.SyncId CategorySyncId,a.DisplayOrder,a.IsActive FROM dbo.MenuCategories a JOIN dbo.Menus m ON m.Id=a.MenuId JOIN dbo.Categories c ON c.Id=a.CategoryId JOIN dbo.Outlets o ON o.Id=m.OutletId WHERE o.ClientTenantId=@tenant AND m.OutletId=@outlet ORDER BY m.SyncId,c.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Table configuration"] = "SELECT t.SyncId,t.Code,t.Section,t.IsActive FROM dbo.DiningTables t JOIN dbo.Outlets o ON o.Id=t.OutletId WHERE o.ClientTenantId=@tenant AND t.OutletId=@outlet ORDER BY t.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Jobsheet reports"] = "SELECT PublicToken,JobsheetNumber,CustomerName,Mobile,DeviceType,Brand,ModelName,Status,EstimatedAmount,AdvanceAmount,AdvancePaymentMethod,ReceivedAt,ExpectedDeliveryAt,TechnicianNotes,UpdatedAt FROM dbo.Jobsheets WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY PublicToken FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Repair items"] = "SELECT j.PublicToken,p.SyncId ProductSyncId,v.SyncId VariantSyncId,r.ProductName,r.VariantName,r.Quantity,r.UnitPrice,r.LineTotal,r.CreatedAt FROM dbo.JobsheetRepairItems r JOIN dbo.Jobsheets j ON j.Id=r.JobsheetId JOIN dbo.Products p ON p.Id=r.ProductId LEFT JOIN dbo.ProductVariants v ON v.Id=r.ProductVariantId WHERE j.ClientTenantId=@tenant AND j.OutletId=@outlet ORDER BY j.PublicToken,r.Id FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Repair settlements"] = "SELECT j.PublicToken,d.RepairAmount,d.PartsAmount,d.AdvanceAdjusted,d.CashAmount,d.OnlineAmount,d.ReturnAmount,d.BalanceAmount,d.IsOutstanding,d.BargainAmount,d.DeliveredAt FROM dbo.JobsheetDeliveries d JOIN dbo.Jobsheets j ON j.Id=d.JobsheetId WHERE j.ClientTenantId=@tenant AND j.OutletId=@outlet ORDER BY j.PublicToken FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Repair collections"] = "SELECT j.PublicToken,p.Amount,p.Method,p.ReferenceNumber,p.ReceivedAt,p.ReceivedBy FROM dbo.JobsheetReceivablePayments p JOIN dbo.Jobsheets j ON j.Id=p.JobsheetId WHERE j.ClientTenantId=@tenant AND j.OutletId=@outlet ORDER BY j.PublicToken,p.Id FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Jobsheet numbering"] = "SELECT Prefix,DateToken,NextNumber,NumberPadding,IsActive FROM dbo.JobsheetSeriesSettings WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY OutletId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Invoices"] = "SELECT InvoiceNumber,InvoiceDate,IsSalesReturn,GrandTotal,Tax,Discount FROM dbo.Invoices WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY InvoiceNumber FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Payments"] = "SELECT i.InvoiceNumber,p.Method,SUM(p.Amount) Amount FROM dbo.Payments p JOIN dbo.Invoices i ON i.Id=p.InvoiceId WHERE i.ClientTenantId=@tenant AND i.OutletId=@outlet GROUP BY i.InvoiceNumber,p.Method ORDER BY i.InvoiceNumber,p.Method FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Goods receipts"] = "SELECT GrnNumber,Status,GrandTotal,TaxTotal,AmountPaid FROM dbo.GoodsReceiptNotes WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY GrnNumber FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Purchase returns"] = "SELECT ReturnNumber,IsPosted,TotalAmount,ItemCount FROM dbo.PurchaseReturns WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY ReturnNumber FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Stock"] = "SELECT p.SyncId ProductSyncId,v.SyncId VariantSyncId,b.Quantity,b.ReservedQuantity FROM dbo.InventoryBalances b JOIN dbo.Products p ON p.Id=b.ProductId LEFT JOIN dbo.ProductVariants v ON v.Id=b.ProductVariantId WHERE b.ClientTenantId=@tenant AND b.OutletId=@outlet AND (b.Quantity<>0 OR b.ReservedQuantity<>0) ORDER BY p.SyncId,v.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Serial stock"] = "SELECT p.SyncId ProductSyncId,v.SyncId VariantSyncId,b.SerialNumber,b.Status,b.TransferId FROM dbo.ProductSerialItems b JOIN dbo.Products p ON p.Id=b.ProductId LEFT JOIN dbo.ProductVariants v ON v.Id=b.ProductVariantId WHERE b.ClientTenantId=@tenant AND b.OutletId=@outlet ORDER BY b.SerialNumber FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Batch stock"] = "SELECT p.SyncId ProductSyncId,v.SyncId VariantSyncId,b.BatchNumber,b.Quantity,b.ReservedQuantity,b.ManufacturedAt,b.ExpiresAt,b.UnitCost FROM dbo.ProductBatches b JOIN dbo.Products p ON p.Id=b.ProductId LEFT JOIN dbo.ProductVariants v ON v.Id=b.ProductVariantId WHERE b.ClientTenantId=@tenant AND b.OutletId=@outlet ORDER BY p.SyncId,v.SyncId,b.BatchNumber FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Financial accounts"] = "SELECT Code,Name,AccountType,CurrencyCode,IsSystem,IsActive FROM dbo.FinancialAccounts WHERE ClientTenantId=@tenant AND OutletId=@outlet ORDER BY Code FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Supplier payments"] = "SELECT p.OperationId,s.SyncId SupplierSyncId,a.Code,p.Amount,p.PaymentDate,p.ReferenceNumber,p.Note FROM dbo.SupplierPayments p JOIN dbo.Suppliers s ON s.Id=p.SupplierId JOIN dbo.FinancialAccounts a ON a.Id=p.FinancialAccountId WHERE p.ClientTenantId=@tenant AND p.OutletId=@outlet ORDER BY p.OperationId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Supplier allocations"] = "SELECT p.OperationId,g.SyncId ReceiptSyncId,a.Amount FROM dbo.SupplierPaymentAllocations a JOIN dbo.SupplierPayments p ON p.Id=a.SupplierPaymentId JOIN dbo.GoodsReceiptNotes g ON g.Id=a.GoodsReceiptNoteId WHERE p.ClientTenantId=@tenant AND p.OutletId=@outlet ORDER BY p.OperationId,g.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Receivable allocations"] = "SELECT r.OperationId,i.InvoiceNumber,r.Amount,r.AllocatedAt,r.ReferenceNumber,r.Note FROM dbo.ReceivableAllocations r JOIN dbo.Invoices i ON i.Id=r.InvoiceId WHERE r.ClientTenantId=@tenant AND r.OutletId=@outlet ORDER BY r.OperationId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Payment mappings"] = "SELECT m.PaymentMethod,a.Code FROM dbo.PaymentAccountMappings m JOIN dbo.FinancialAccounts a ON a.Id=m.FinancialAccountId WHERE m.ClientTenantId=@tenant AND m.OutletId=@outlet ORDER BY m.PaymentMethod FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Financial budgets"] = "SELECT a.Code,b.PeriodStart,b.PeriodEnd,b.BudgetAmount,b.Note FROM dbo.FinancialBudgets b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId=@tenant AND b.OutletId=@outlet ORDER BY a.Code,b.PeriodStart,b.PeriodEnd FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Bank reconciliations"] = "SELECT a.Code,b.StatementDate,b.LedgerBalance,b.StatementBalance,b.Difference,b.Status,b.Note FROM dbo.BankReconciliations b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId WHERE b.ClientTenantId=@tenant AND a.OutletId=@outlet ORDER BY a.Code,b.StatementDate FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Bank statement matches"] = "SELECT b.ImportBatchId,a.Code,b.StatementDate,b.TransactionDate,b.Description,b.ReferenceNumber,b.DebitAmount,b.CreditAmount,b.MatchStatus,k.JournalKey FROM dbo.BankStatementLines b JOIN dbo.FinancialAccounts a ON a.Id=b.FinancialAccountId LEFT JOIN dbo.OutletJournalIdentities k ON k.Id=b.MatchedJournalId AND k.ClientTenantId=b.ClientTenantId WHERE b.ClientTenantId=@tenant AND a.OutletId=@outlet ORDER BY b.ImportBatchId,b.TransactionDate,b.Description,b.ReferenceNumber,b.DebitAmount,b.CreditAmount FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Recurring expenses"] = "SELECT r.SyncId,r.Name,r.Category,r.Amount,p.Code PaymentAccount,e.Code ExpenseAccount,r.Frequency,r.NextRunDate,r.EndDate,r.PartyName,r.Note,r.AutoPost,r.IsActive,r.LastPostedAt FROM dbo.RecurringFinancialRules r JOIN dbo.FinancialAccounts p ON p.Id=r.PaymentAccountId JOIN dbo.FinancialAccounts e ON e.Id=r.ExpenseAccountId WHERE r.ClientTenantId=@tenant AND r.OutletId=@outlet ORDER BY r.SyncId FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Expense report records"] = "SELECT CASE WHEN f.OperationId IS NULL OR f.Status=N'Migrated' AND f.CreatedBy=N'Expense history migration' THEN CONVERT(nvarchar(36),e.SyncId) ELSE CONVERT(nvarchar(36),f.OperationId) END DocumentKey,e.ExpenseDate,e.Category,e.Description,e.VendorName,e.PaymentMethod,e.Amount,e.TaxAmount,e.ReferenceNumber,e.IsDeleted FROM dbo.OperatingExpenses e LEFT JOIN dbo.FinancialOperations f ON f.Id=e.FinancialOperationId AND f.ClientTenantId=e.ClientTenantId WHERE e.ClientTenantId=@tenant AND e.OutletId=@outlet ORDER BY DocumentKey FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Financial operation history"] = "SELECT CONVERT(nvarchar(36),CASE WHEN f.Status=N'Migrated' AND f.CreatedBy=N'Expense history migration' THEN e.SyncId ELSE f.OperationId END) DocumentKey,f.OperationType,f.Category,f.PartyName,f.GrossAmount,f.DeductionAmount,f.TdsAmount,f.ProfessionalTaxAmount,f.EmployeeContributionAmount,f.EmployerContributionAmount,f.GstAmount,f.TaxTreatment,p.Code PaymentAccount,c.Code CounterAccount,f.OccurredAt,f.ReferenceNumber,f.Note,f.Status,f.ReversedAt,f.ReversalReason FROM dbo.FinancialOperations f JOIN dbo.FinancialAccounts p ON p.Id=f.PaymentAccountId JOIN dbo.FinancialAccounts c ON c.Id=f.CounterAccountId LEFT JOIN dbo.OperatingExpenses e ON e.FinancialOperationId=f.Id AND e.ClientTenantId=f.ClientTenantId AND e.OutletId=f.OutletId WHERE f.ClientTenantId=@tenant AND f.OutletId=@outlet ORDER BY DocumentKey FOR JSON PATH,INCLUDE_NULL_VALUES",
        ["Ledger totals"] = "SELECT a.Code,CONVERT(date,j.OccurredAt) BusinessDate,SUM(l.DebitAmount) Debit,SUM(l.CreditAmount) Credit FROM dbo.FinancialJournalLines l JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId JOIN dbo.FinancialAccounts a ON a.Id=l.FinancialAccountId WHERE j.ClientTenantId=@tenant AND j.OutletId=@outlet GROUP BY a.Code,CONVERT(date,j.OccurredAt) ORDER BY a.Code,CONVERT(date,j.OccurredAt) FOR JSON PATH,INCLUDE_NULL_VALUES"
    };

    /// <summary>
    /// Returns the snapshot for one outlet of one tenant. When local is true, the checkpoints come
    /// from the outbox and journal tables; when false, they come from the cloud operation and
    /// receipt tables filtered by hubId. Digests stays empty when pending work is found.
    /// </summary>
    public async Task<OutletReconciliationSnapshot> CaptureAsync(
        string hubId,
        int tenant,
        int outlet,
        bool local = false,
        CancellationToken cancellationToken = default)
    {
        // With pooling off, the session settings and context set below stay on this one physical
        // connection and end when it is disposed, instead of carrying over to a reused connection.
        var builder = new SqlConnectionStringBuilder(_connectionString) { Pooling = false };
        await using var c = new SqlConnection(builder.ConnectionString);
        await c.OpenAsync(cancellationToken);
        // A one-second lock timeout makes a blocked read fail rather than wait, and the low
        // deadlock priority makes this session the preferred victim. The tenant goes into session
        // context, with IsSuperAdmin set to 0, before any scoped query runs.
        await using (var command = new SqlCommand(
                     "SET DEADLOCK_PRIORITY LOW; SET LOCK_TIMEOUT 1000; EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value=@tenant; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;",
                     c))
        {
            command.Parameters.AddWithValue("@tenant", tenant);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Serializable isolation makes the checkpoint reads and every section query see one
        // consistent set of rows until commit. This keeps the digests matched to the sequences
        // they are reported with.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        await using (var command = Cmd(
                         "SELECT COUNT(*) FROM dbo.Outlets WHERE Id=@outlet AND ClientTenantId=@tenant"))
        {
            // Exactly one matching outlet row must exist. Zero means the outlet is unknown or
            // belongs to another tenant, and the capture stops with an exception before anything
            // is read.
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) != 1)
                throw new InvalidOperationException("Reconciliation outlet scope is invalid.");
        }

        // The capture time is taken from the local clock and is not compared by Compare.
        var s = new OutletReconciliationSnapshot
        {
            ClientTenantId = tenant,
            OutletId = outlet,
            CapturedAtUtc = DateTime.UtcNow
        };
        // The local query returns the highest outbox LocalSequence, plus a pending flag. The flag
        // is set when any outbox row is not Acknowledged, or when the journal holds a sequence
        // past the acknowledged one. The cloud query returns the highest applied LocalSequence for
        // this hub, with the flag always 0. Its second result set is the highest receipt
        // LastSequence for the hub. MAX on no rows gives 0 through ISNULL, so a new outlet reads
        // as sequence 0.
        var sql = local
            ? "SELECT ISNULL(MAX(LocalSequence),0),CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.OutletSyncOutbox WHERE Status<>N'Acknowledged')\r\nOR EXISTS(SELECT 1 FROM outlet_sync.Journal WHERE Sequence>(SELECT AcknowledgedSequence FROM outlet_sync.State WHERE Id=1)) THEN 1 ELSE 0 END AS bit)\r\nFROM dbo.OutletSyncOutbox WHERE ClientTenantId=@tenant AND OutletId=@outlet;\r\nSELECT AcknowledgedSequence FROM outlet_sync.State WHERE Id=1;"
            : "SELECT ISNULL(MAX(LocalSequence),0),CAST(0 AS bit) FROM dbo.OutletCloudSyncOperations WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub AND ProcessingStatus=N'Applied';\r\nSELECT ISNULL(MAX(LastSequence),0) FROM outlet_sync.Receipts WHERE ClientTenantId=@tenant AND OutletId=@outlet AND HubId=@hub;";
        await using (var command = Cmd(sql))
        await using (var r = await command.ExecuteReaderAsync(cancellationToken))
        {
            // The first result set always has one row, because it is an aggregate without GROUP
            // BY.
            await r.ReadAsync(cancellationToken); s.LegacySequence = r.GetInt64(0); s.HasPendingWork = r.GetBoolean(1);
            // The local second result set expects a State row with Id 1. Without it, ReadAsync
            // finds no row and GetInt64 throws.
            await r.NextResultAsync(cancellationToken); await r.ReadAsync(cancellationToken); s.ReplicationSequence = r.GetInt64(0);
        }

        // With pending work, no section is hashed, which saves the cost of all queries. Compare
        // returns Pending before it looks at Digests, so the empty dictionary is never read as
        // incomplete evidence.
        if (!s.HasPendingWork) foreach (var q in Queries)
        {
            await using var command = Cmd(q.Value);
            await using var r = await command.ExecuteReaderAsync(cancellationToken);
            // SQL Server can split long FOR JSON output across several rows of one column.
            // Appending every row rebuilds the full text before hashing. An empty result gives no
            // rows, so both sides hash the same empty text.
            var output = new StringBuilder();
            while (await r.ReadAsync(cancellationToken)) output.Append(r.GetString(0));
            // Each digest is the uppercase hex of SHA-256 over the UTF-8 bytes of the JSON text.
            // Because Digests.Add throws on a duplicate key, each section name may appear only
            // once.
            s.Digests.Add(q.Key, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(output.ToString()))));
        }

        // Commit only ends the read transaction and releases its locks; nothing was written.
        await tx.CommitAsync(cancellationToken);
        return s;

        // Every command is bound to the open connection and to the serializable transaction.
        // SqlClient requires the transaction for commands on a connection that has one. All three
        // parameters are attached to every command even when its SQL does not use them.
        SqlCommand Cmd(string sql)
        {
            var command = new SqlCommand(sql, c, tx)
            {
                CommandTimeout = 30
            };
            command.Parameters.AddWithValue("@tenant", tenant);
            command.Parameters.AddWithValue("@outlet", outlet);
            command.Parameters.AddWithValue("@hub", hubId);
            return command;
        }
    }

    /// <summary>
    /// The checks run in a fixed order, and each one returns early. A scope or version difference
    /// gives Unavailable. Differing checkpoints or pending work give Pending. A missing digest
    /// gives Unavailable. Otherwise the result is Matched or Mismatch, with the differing section
    /// names.
    /// </summary>
    public static OutletReconciliationResult Compare(
        OutletReconciliationSnapshot local,
        OutletReconciliationSnapshot cloud)
    {
        var now = DateTime.UtcNow;
        // Both snapshots must report Version 3 and the same tenant and outlet. Otherwise their
        // digests are not comparable.
        if (local.Version != 3 || cloud.Version != 3 ||
            local.ClientTenantId != cloud.ClientTenantId ||
            local.OutletId != cloud.OutletId)
            return new("Unavailable", now, ["Reconciliation scope or protocol differs"]);
        // Digests are only meaningful at the same committed point. For example, local
        // LegacySequence 120 against cloud 118 gives Pending even if every digest happens to
        // match.
        if (local.HasPendingWork || cloud.HasPendingWork ||
            local.LegacySequence != cloud.LegacySequence ||
            local.ReplicationSequence != cloud.ReplicationSequence)
            return new("Pending", now, ["Wait for matching committed checkpoints"]);
        // Every key in Queries must be present on both sides. A snapshot captured with pending
        // work, or one with fewer sections, lands here as Unavailable.
        if (Queries.Keys.Any(x => !local.Digests.ContainsKey(x) || !cloud.Digests.ContainsKey(x)))
            return new("Unavailable", now, ["Incomplete reconciliation evidence"]);
        // Strings are compared by ordinal equality, which is exact because both sides produce
        // uppercase hex. An empty array means every section matched.
        var failures = Queries.Keys.Where(x => local.Digests[x] != cloud.Digests[x]).ToArray();
        return new(failures.Length == 0 ? "Matched" : "Mismatch", now, failures);
    }

    /// <summary>
    /// Uses the configured connection string as given, pooling included. It overwrites the single
    /// row with Id 1, and when that row is absent no row is updated and no error is raised.
    /// </summary>
    public async Task SaveLocalResultAsync(OutletReconciliationResult result, CancellationToken ct)
    {
        await using var c = new SqlConnection(_connectionString);
        await c.OpenAsync(ct);
        await using var command = new SqlCommand(
            "UPDATE outlet_sync.ReconciliationState SET ResultJson=@json WHERE Id=1",
            c);
        // The result is serialized with default System.Text.Json options.
        command.Parameters.AddWithValue("@json", JsonSerializer.Serialize(result));
        await command.ExecuteNonQueryAsync(ct);
    }
}

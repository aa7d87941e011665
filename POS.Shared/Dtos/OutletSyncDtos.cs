/*
 * Carries what an outlet records offline and what sync exchanges about it: catalog references,
 * journal and financial postings, finance settings, recurring rules, bank statement lines, gateway
 * evidence, invoices, table orders and approval audits. Several snapshots hold a nullable Before
 * row and an After row of the same type. The After row defaults to a new instance. Invoice and
 * table-order snapshots reuse entity types from POS.Shared.Entities, which is why that namespace
 * is imported. Reconciliation and recovery types carry sequence numbers, per-table digests or
 * hashes, and the counts and conflicts a recovery reports.
 */
using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// A local catalog id inside a sync payload and the sync id it stands for.
    /// </summary>
    public sealed record OutletCatalogReference(string Kind, int LocalId, Guid SyncId);

    /// <summary>
    /// One account line; the same shape is reused by journal, financial and gateway snapshots, so
    /// changing it changes all three.
    /// </summary>
    public class OutletFinancialPosting
    {
        public string PostingKey { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public DateTime OccurredAt { get; set; }
    }

    /// <summary>
    /// Names the receipt by its sync id rather than a local id, with the Amount applied to it.
    /// </summary>
    public class OutletSupplierAllocationDto
    {
        public Guid ReceiptSyncId { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Carries a single debit and credit account pair with one Amount and also a full Postings
    /// list; the opening and supplier fields are nullable.
    /// </summary>
    public class OutletJournalCommandSnapshotDto
    {
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public Guid OperationId { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string DebitAccountCode { get; set; } = string.Empty;
        public string CreditAccountCode { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public DateTime OccurredAt { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? OpeningAccountCode { get; set; }
        public decimal? OpeningAmount { get; set; }
        public Guid? SupplierSyncId { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? Actor { get; set; }
        public List<OutletFinancialPosting> Postings { get; set; } = new();
        public List<OutletSupplierAllocationDto> SupplierAllocations { get; set; } = new();
    }

    public class OutletFinancialSnapshotDto
    {
        /// <summary>
        /// Request is nullable, so a snapshot can carry its postings and account codes without the
        /// original create request.
        /// </summary>
        public FinancialOperationCreateDto? Request { get; set; }
        public Guid OperationId { get; set; }
        public int OutletId { get; set; }
        public int ClientTenantId { get; set; }
        public string Actor { get; set; } = string.Empty;
        public string PaymentAccountCode { get; set; } = string.Empty;
        public string CounterAccountCode { get; set; } = string.Empty;
        /// <summary>
        /// ReversalReason and ReversedAt are separate nullable fields; nothing in this class ties
        /// one to the other.
        /// </summary>
        public string? ReversalReason { get; set; }
        public DateTime? ReversedAt { get; set; }
        public List<OutletFinancialPosting> Postings { get; set; } = new();
    }

    public class OutletFinanceSettingRow
    {
        public string AccountCode { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal Amount { get; set; }
        public decimal LedgerBalance { get; set; }
        /// <summary>
        /// Difference is stored, not computed here, so it holds whatever the writer set beside
        /// Amount and LedgerBalance.
        /// </summary>
        public decimal Difference { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string Actor { get; set; } = string.Empty;
        public DateTime? CompletedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class OutletFinanceSettingSnapshotDto
    {
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string Kind { get; set; } = string.Empty;
        /// <summary>
        /// Before may be null while After defaults to a new row, so a fresh snapshot always has an
        /// After object before it is filled.
        /// </summary>
        public OutletFinanceSettingRow? Before { get; set; }
        public OutletFinanceSettingRow After { get; set; } = new();
    }

    public class OutletRecurringRuleRow
    {
        /// <summary>
        /// SyncId is the row's only identifier; it has no numeric id field.
        /// </summary>
        public Guid SyncId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string PaymentAccountCode { get; set; } = string.Empty;
        public string ExpenseAccountCode { get; set; } = string.Empty;
        public string Frequency { get; set; } = string.Empty;
        public DateTime NextRunDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string PartyName { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public bool AutoPost { get; set; }
        public bool IsActive { get; set; }
        public DateTime? LastPostedAt { get; set; }
        public DateTime? LastAttemptAt { get; set; }
        public int FailureCount { get; set; }
        /// <summary>
        /// LastError defaults to an empty string rather than null, alongside FailureCount and the
        /// nullable LastAttemptAt.
        /// </summary>
        public string LastError { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class OutletRecurringSnapshotDto
    {
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        /// <summary>
        /// Same Before and After pattern as the finance setting snapshot: After is never null on a
        /// new instance.
        /// </summary>
        public OutletRecurringRuleRow? Before { get; set; }
        public OutletRecurringRuleRow After { get; set; } = new();
    }

    public class OutletBankStatementRow
    {
        public DateTime StatementDate { get; set; }
        public DateTime TransactionDate { get; set; }
        public string Description { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public string MatchStatus { get; set; } = string.Empty;
        public string? JournalKey { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class OutletBankStatementSnapshotDto
    {
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public Guid ImportBatchId { get; set; }
        public string RequestHash { get; set; } = string.Empty;
        /// <summary>
        /// Lines keeps the statement rows in list order under one ImportBatchId and RequestHash.
        /// </summary>
        public List<OutletBankStatementRow> Lines { get; set; } = new();
    }

    /// <summary>
    /// Verified gateway payment facts; the JSON of this record is hashed, so its members are
    /// positional and fixed.
    /// </summary>
    public sealed record OutletGatewayEvidenceDto(Guid PublicId, long PaymentOrderId, int ClientTenantId, int OutletId, string DocumentType,
        Guid DocumentToken, decimal Amount, string ProviderTransactionId, string UtrNumber, DateTime ReceivedAt, string ConfirmedBy);

    public class OutletGatewaySnapshotDto
    {
        /// <summary>
        /// default! leaves Evidence null on a new instance until assigned; BeforePaid,
        /// DocumentAmount and AfterPaid are stored figures, not derived here.
        /// </summary>
        public OutletGatewayEvidenceDto Evidence { get; set; } = default!;
        public decimal BeforePaid { get; set; }
        public decimal DocumentAmount { get; set; }
        public decimal AfterPaid { get; set; }
        public List<OutletFinancialPosting> Postings { get; set; } = new();
    }

    /// <summary>
    /// A customer's verified decision on a published repair estimate.
    /// </summary>
    public sealed record OutletEstimateDecisionDto(Guid Id, Guid EstimateId, Guid JobsheetToken, int ClientTenantId, int OutletId, string Decision, DateTime DecidedAt);

    /// <summary>
    /// Holds two independent checkpoints, legacy and feature, under one close operation id.
    /// </summary>
    public sealed record OutletPeriodCloseFenceDto(Guid CloseOperationId, long LegacyCheckpoint, long FeatureCheckpoint);

    /// <summary>
    /// All four fields are plain strings; OutletSyncCoverageDto gathers one per table and keeps
    /// Problems as a separate list.
    /// </summary>
    public sealed record OutletTableCoverageDto(string Table, string Ownership, string Upload, string Download);

    public class OutletSyncCoverageDto
    {
        public DateTime CheckedAtUtc { get; set; }
        public List<OutletTableCoverageDto> Tables { get; set; } = new();
        public List<string> Problems { get; set; } = new();
    }

    public class OutletInvoiceSnapshotDto
    {
        /// <summary>
        /// Invoice defaults to a new entity rather than null, while the item, payment, movement and
        /// allocation lists default to empty.
        /// </summary>
        public Invoice Invoice { get; set; } = new();
        public Guid? CustomerSyncId { get; set; }
        public string ShiftNumber { get; set; } = string.Empty;
        public List<InvoiceItem> Items { get; set; } = new();
        public List<Payment> Payments { get; set; } = new();
        public List<StockMovement> StockMovements { get; set; } = new();
        public List<OutletRetailAllocationDto> Allocations { get; set; } = new();
    }

    /// <summary>
    /// One serial or batch allocation of an invoice line, keyed by the outlet-side line id; a
    /// return names its original allocation by ordinal within the original invoice.
    /// </summary>
    public class OutletRetailAllocationDto
    {
        public int InvoiceItemId { get; set; }
        public string? SerialNumber { get; set; }
        public string? BatchNumber { get; set; }
        public int Quantity { get; set; }
        public string AllocationType { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime? WarrantyStartsAt { get; set; }
        public DateTime? WarrantyEndsAt { get; set; }
        public int? OriginalAllocationOrdinal { get; set; }
    }

    /// <summary>
    /// Request and Snapshot are both nullable, so an operation can carry either or neither;
    /// LocalInvoiceId and LocalInvoiceNumber keep the outlet's own numbering.
    /// </summary>
    public class OutletOfflineInvoiceOperationDto
    {
        public CreateInvoiceDto? Request { get; set; }
        public int LocalInvoiceId { get; set; }
        public string LocalInvoiceNumber { get; set; } = string.Empty;
        public DateTime SavedAtUtc { get; set; }
        public OutletInvoiceSnapshotDto? Snapshot { get; set; }
    }

    /// <summary>
    /// Capture passes the order to OutletSnapshotScalars.Copy and maps each entry of order.Items
    /// through the same method in enumeration order; it never sets CustomerSyncId, which stays null
    /// unless a caller assigns it.
    /// </summary>
    public class OutletTableOrderSnapshotDto
    {
        public TableOrder? Order { get; set; }
        public List<TableOrderItem> OrderItems { get; set; } = new();
        public Guid? CustomerSyncId { get; set; }

        /// <summary>
        /// Captures the order and its lines as detached scalar copies for the outlet outbox.
        /// </summary>
        public static OutletTableOrderSnapshotDto Capture(TableOrder order) => new()
        {
            Order = OutletSnapshotScalars.Copy(order),
            OrderItems = order.Items.Select(OutletSnapshotScalars.Copy).ToList()
        };
    }

    public class OutletReconciliationSnapshot
    {
        /// <summary>
        /// Version starts at 3 on every new instance; Digests is a string-to-string map filled by
        /// whatever captures the snapshot.
        /// </summary>
        public int Version { get; set; } = 3;
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public long LegacySequence { get; set; }
        public long ReplicationSequence { get; set; }
        public bool HasPendingWork { get; set; }
        public Dictionary<string, string> Digests { get; set; } = new();
    }

    /// <summary>
    /// Status is Matched, Mismatch, Pending or Unavailable; Failures names what differs or why.
    /// </summary>
    public sealed record OutletReconciliationResult(string Status, DateTime CheckedAtUtc, IReadOnlyList<string> Failures);

    public class OutletRecordRecoveryTableDto
    {
        public string TableName { get; set; } = string.Empty;
        /// <summary>
        /// RowsJson holds the table's rows as one string, with RowCount and ContentHash stored
        /// beside it.
        /// </summary>
        public string RowsJson { get; set; } = string.Empty;
        public int RowCount { get; set; }
        public string ContentHash { get; set; } = string.Empty;
    }

    public class OutletRecordRecoveryPackage
    {
        /// <summary>
        /// Version starts at 1 here, separate from the reconciliation snapshot's 3.
        /// </summary>
        public int Version { get; set; } = 1;
        public string HubId { get; set; } = string.Empty;
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public long LegacySequence { get; set; }
        public long ReplicationSequence { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public List<OutletRecordRecoveryTableDto> Tables { get; set; } = new();
    }

    public class OutletRecordRecoveryResult
    {
        /// <summary>
        /// Inserted and Updated are string-keyed counts; AdvancedCounters is a single total and
        /// Conflicts a list of text entries.
        /// </summary>
        public Dictionary<string, int> Inserted { get; set; } = new();
        public Dictionary<string, int> Updated { get; set; } = new();
        public int AdvancedCounters { get; set; }
        public List<string> Conflicts { get; set; } = new();
    }

    public class OutletRecordRecoveryAssessment
    {
        /// <summary>
        /// Reports string-keyed counts of missing records and two string lists, all defaulting to
        /// empty.
        /// </summary>
        public Dictionary<string, int> MissingStableRecords { get; set; } = new();
        public List<string> RequiresAggregateContract { get; set; } = new();
        public List<string> Conflicts { get; set; } = new();
    }

    /// <summary>
    /// An approval decision taken at an outlet, as written to ApprovalAuditLogs there.
    /// </summary>
    public class OutletApprovalAuditDto
    {
        public Guid SyncId { get; set; }
        public string ActionCode { get; set; } = string.Empty;
        public string ActionName { get; set; } = string.Empty;
        public bool IsRequired { get; set; }
        public bool IsApproved { get; set; }
        /// <summary>
        /// ApprovedByStaffUserId is nullable while ApprovedByName is a non-null string, so a
        /// decision can carry a name without a staff id.
        /// </summary>
        public int? ApprovedByStaffUserId { get; set; }
        public string ApprovedByName { get; set; } = string.Empty;
        public string OutletName { get; set; } = string.Empty;
        public string BillToken { get; set; } = string.Empty;
        public string TableCode { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }
}

/*
 * Request, response and report shapes for the accounting module: ledger accounts and their
 * summary, journals, posted operations, transfers and manual journals, payment-method mappings,
 * periods, bank and cash reconciliation, supplier payments, opening balances, financial reports,
 * governance checks and the control workspace. The read models nest: AccountingWorkspaceDto wraps
 * FinancialAccountSummaryDto, which wraps account and journal rows, and FinancialReportDto and
 * FinancialControlWorkspaceDto each bundle several row lists. Most write requests carry a nullable
 * ClientTenantId, and money-moving requests such as operations, transfers, manual journals, cash
 * counts, supplier payments and opening balances also carry a Guid OperationId. NotMapped excludes
 * a member from Entity Framework mapping, so it keeps its default after a query until other code
 * sets it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Dtos
{
    public class FinancialAccountDto
    {
        public int Id { get; set; }
        public int? OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to INR here and in FinancialAccountUpsertDto, so a payload that omits the
        /// currency arrives with that code.
        /// </summary>
        public string CurrencyCode { get; set; } = "INR";
        public bool IsSystem { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// A read-side figure only: FinancialAccountUpsertDto has no balance member, so a save
        /// cannot set it.
        /// </summary>
        public decimal Balance { get; set; }
    }

    /// <summary>
    /// Account balances plus headline figures; each figure sums the accounts that share its code.
    /// </summary>
    public class FinancialAccountSummaryDto
    {
        /// <summary>
        /// Accounts and RecentTransactions start as empty lists, so a summary with no rows still
        /// serializes them as empty arrays rather than null.
        /// </summary>
        public List<FinancialAccountDto> Accounts { get; set; } = new();
        public List<FinancialJournalDto> RecentTransactions { get; set; } = new();
        public decimal CashBalance { get; set; }
        public decimal BankBalance { get; set; }
        public decimal OutstandingReceivableBalance { get; set; }
        public decimal CustomerAdvanceBalance { get; set; }
        public decimal SalesRevenue { get; set; }
        public decimal RepairRevenue { get; set; }
        public decimal OperatingExpenses { get; set; }
        /// <summary>
        /// Carried as its own value rather than computed here, so nothing in this type ties it to
        /// the revenue and expense figures above.
        /// </summary>
        public decimal NetOperatingResult { get; set; }
    }

    /// <summary>
    /// Id 0 creates an account. A blank Code on create gets a generated BANK- code.
    /// </summary>
    public class FinancialAccountUpsertDto
    {
        public int Id { get; set; }
        public int? OutletId { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// AccountType defaults to Asset and CurrencyCode to INR, so a payload that omits them
        /// arrives with those values.
        /// </summary>
        public string AccountType { get; set; } = "Asset";
        public string CurrencyCode { get; set; } = "INR";
        /// <summary>
        /// IsActive defaults to true, so a payload that omits it sends an active account rather
        /// than deactivating one.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public class AccountingWorkspaceDto
    {
        /// <summary>
        /// Bundles the summary with payment mappings, periods and reconciliations so one response
        /// can fill the whole workspace; every list starts empty.
        /// </summary>
        public FinancialAccountSummaryDto Summary { get; set; } = new();
        public List<PaymentAccountMappingDto> PaymentMappings { get; set; } = new();
        public List<AccountingPeriodDto> Periods { get; set; } = new();
        public List<BankReconciliationDto> Reconciliations { get; set; } = new();
    }

    /// <summary>
    /// One journal with its totals. Recent-activity lists fill the reference and debit/credit
    /// figures; the journal page fills the source and payment columns from SQL, which reads only
    /// the mapped members.
    /// </summary>
    public class FinancialJournalDto
    {
        /// <summary>
        /// A long id, as on operations and receivable allocations, while accounts and periods use
        /// int.
        /// </summary>
        public long Id { get; set; }
        public int? OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        [NotMapped] public string ReferenceType { get; set; } = string.Empty;
        [NotMapped] public int ReferenceId { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// OccurredAt is non-nullable and RecordedAt nullable, so a journal always has an
        /// OccurredAt value but may lack a recording time.
        /// </summary>
        public DateTime OccurredAt { get; set; }
        public DateTime? RecordedAt { get; set; }
        public string SourceModule { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
        /// <summary>
        /// A nullable string rather than an int like ReferenceId, so it can hold identifiers that
        /// are not numbers or be absent.
        /// </summary>
        public string? SourceId { get; set; }
        public int? ShiftId { get; set; }
        public string? PaymentMethod { get; set; }
        public string PartyName { get; set; } = string.Empty;
        /// <summary>
        /// These four amounts are NotMapped, so on the journal page they stay 0 and TotalAmount is
        /// the only amount read from SQL.
        /// </summary>
        [NotMapped] public decimal DebitAmount { get; set; }
        [NotMapped] public decimal CreditAmount { get; set; }
        [NotMapped] public decimal MoneyInAmount { get; set; }
        [NotMapped] public decimal MoneyOutAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? CreatedBy { get; set; }
    }

    public class FinancialJournalPageDto
    {
        public List<FinancialJournalDto> Items { get; set; } = new();
        /// <summary>
        /// Counts every matching journal, not Items, which holds only the current page.
        /// </summary>
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    /// <summary>
    /// A posted structured operation (money in/out, payroll, advance, reimbursement).
    /// </summary>
    public class FinancialOperationDto
    {
        public long Id { get; set; }
        /// <summary>
        /// Non-nullable here, so every operation belongs to one outlet, unlike accounts and
        /// journals whose OutletId may be null.
        /// </summary>
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public string OperationType { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public int? StaffUserId { get; set; }
        public string PartyName { get; set; } = string.Empty;
        public string StaffName { get; set; } = string.Empty;
        public decimal GrossAmount { get; set; }
        public decimal DeductionAmount { get; set; }
        /// <summary>
        /// Carried as a value beside GrossAmount and DeductionAmount; this type does not compute it
        /// from them.
        /// </summary>
        public decimal NetAmount { get; set; }
        public DateTime OccurredAt { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
    }

    public class FinancialOperationPageDto
    {
        public List<FinancialOperationDto> Items { get; set; } = new();
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class FinancialStaffDto
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        /// <summary>
        /// All of the staff member's outlets in one display string rather than a list of ids.
        /// </summary>
        public string OutletNames { get; set; } = string.Empty;
    }

    /// <summary>
    /// OperationType is MoneyIn, MoneyOut, Payroll, EmployeeAdvance or Reimbursement. The counter
    /// account is resolved from the type and category; OperationId is the replay identity.
    /// TaxTreatment null means Salary.
    /// </summary>
    public class FinancialOperationCreateDto
    {
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public Guid OperationId { get; set; }
        public string OperationType { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public int? StaffUserId { get; set; }
        public string PartyName { get; set; } = string.Empty;
        public decimal GrossAmount { get; set; }
        public decimal DeductionAmount { get; set; }
        /// <summary>
        /// The itemised tax and contribution amounts sit beside DeductionAmount; nothing in this
        /// type links them to it or to GrossAmount.
        /// </summary>
        public decimal TdsAmount { get; set; }
        public decimal ProfessionalTaxAmount { get; set; }
        public decimal EmployeeContributionAmount { get; set; }
        public decimal EmployerContributionAmount { get; set; }
        public decimal GstAmount { get; set; }
        public string? TaxTreatment { get; set; }
        /// <summary>
        /// PaymentAccountId and CounterAccountId are both ints, so an unset account arrives as 0
        /// rather than null.
        /// </summary>
        public int PaymentAccountId { get; set; }
        public int CounterAccountId { get; set; }
        public DateTime OccurredAt { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// A physical cash count of one outlet cash account; a difference posts a CASH_VARIANCE
    /// operation under OperationId.
    /// </summary>
    public class CashCountReconciliationRequestDto
    {
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int CashAccountId { get; set; }
        public decimal CountedAmount { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public Guid OperationId { get; set; }
    }

    /// <summary>
    /// Difference is counted minus ledger: positive is an overage, negative a shortage.
    /// </summary>
    public class CashCountReconciliationResultDto
    {
        public int OutletId { get; set; }
        public int CashAccountId { get; set; }
        public string CashAccountName { get; set; } = string.Empty;
        public decimal LedgerAmountBefore { get; set; }
        public decimal CountedAmount { get; set; }
        /// <summary>
        /// Example: LedgerAmountBefore 5,000 and CountedAmount 4,800 give Difference -200, a
        /// shortage; a count of 5,150 gives 150, an overage; a count of 5,000 gives 0.
        /// </summary>
        public decimal Difference { get; set; }
        public decimal LedgerAmountAfter { get; set; }
        public string AdjustmentDirection { get; set; } = string.Empty;
        public Guid OperationId { get; set; }
        public bool AdjustmentPosted { get; set; }
        public bool WasAlreadyPosted { get; set; }
    }

    /// <summary>
    /// The destination account is debited and the source account credited.
    /// </summary>
    public class FinancialTransferRequestDto
    {
        public int? ClientTenantId { get; set; }
        public int FromAccountId { get; set; }
        public int ToAccountId { get; set; }
        /// <summary>
        /// One amount serves both sides, so the debit and the credit of a transfer are always
        /// equal: 1,000 debits the ToAccountId account by 1,000 and credits the FromAccountId
        /// account by 1,000.
        /// </summary>
        public decimal Amount { get; set; }
        public DateTime OccurredAt { get; set; }
        public Guid OperationId { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    public class ManualJournalRequestDto
    {
        public int? ClientTenantId { get; set; }
        public int DebitAccountId { get; set; }
        public int CreditAccountId { get; set; }
        /// <summary>
        /// As with transfers, one Amount covers both the debit and the credit account, so the
        /// journal balances by construction.
        /// </summary>
        public decimal Amount { get; set; }
        public DateTime OccurredAt { get; set; }
        public Guid OperationId { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Routes a payment method of an outlet to a ledger account.
    /// </summary>
    public class PaymentAccountMappingDto
    {
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = string.Empty;
        public int FinancialAccountId { get; set; }
        /// <summary>
        /// OutletName and AccountName are for display; the mapping itself is OutletId,
        /// PaymentMethod and FinancialAccountId.
        /// </summary>
        public string AccountName { get; set; } = string.Empty;
    }

    public class AccountingPeriodDto
    {
        public int Id { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Starts as Open; AccountingPeriodUpsertDto has no status member and asks for closing
        /// through its ClosePeriod flag instead.
        /// </summary>
        public string Status { get; set; } = "Open";
        public DateTime? ClosedAt { get; set; }
        public string ClosedBy { get; set; } = string.Empty;
    }

    public class AccountingPeriodUpsertDto
    {
        public int? ClientTenantId { get; set; }
        public int Id { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool ClosePeriod { get; set; }
    }

    public class BankReconciliationDto
    {
        public int Id { get; set; }
        public int FinancialAccountId { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public DateTime StatementDate { get; set; }
        public decimal LedgerBalance { get; set; }
        public decimal StatementBalance { get; set; }
        /// <summary>
        /// LedgerBalance, StatementBalance and Difference are all stored values; this type does not
        /// compute Difference from the other two, and unlike the cash count no sign rule is fixed
        /// here.
        /// </summary>
        public decimal Difference { get; set; }
        /// <summary>
        /// Starts as Draft; the save request carries no status, only the Complete flag.
        /// </summary>
        public string Status { get; set; } = "Draft";
        public string Note { get; set; } = string.Empty;
    }

    public class BankReconciliationSaveDto
    {
        public int? ClientTenantId { get; set; }
        public int FinancialAccountId { get; set; }
        public DateTime StatementDate { get; set; }
        /// <summary>
        /// Only the statement side is sent; LedgerBalance and Difference appear on
        /// BankReconciliationDto when read back.
        /// </summary>
        public decimal StatementBalance { get; set; }
        public string Note { get; set; } = string.Empty;
        public bool Complete { get; set; }
    }

    /// <summary>
    /// ImportBatchId is the replay identity of the batch; 1 to 5,000 lines.
    /// </summary>
    public class BankStatementImportDto
    {
        public int? ClientTenantId { get; set; }
        /// <summary>
        /// Names the one account for the whole batch; lines have no account member of their own.
        /// </summary>
        public int FinancialAccountId { get; set; }
        public DateTime StatementDate { get; set; }
        public Guid ImportBatchId { get; set; }
        public List<BankStatementLineDto> Lines { get; set; } = new();
    }

    public class BankStatementLineDto
    {
        /// <summary>
        /// Each line has its own TransactionDate, separate from the StatementDate of the batch.
        /// </summary>
        public DateTime TransactionDate { get; set; }
        public string Description { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Each line has separate debit and credit columns rather than one signed amount.
        /// </summary>
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public string MatchStatus { get; set; } = string.Empty;
    }

    public class SupplierPaymentRequestDto
    {
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int SupplierId { get; set; }
        public int FinancialAccountId { get; set; }
        public decimal Amount { get; set; }
        public DateTime PaymentDate { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public Guid OperationId { get; set; }
    }

    /// <summary>
    /// A signed amount: negative opening balances are allowed, zero is not.
    /// </summary>
    public class OpeningBalanceRequestDto
    {
        public int? ClientTenantId { get; set; }
        public int FinancialAccountId { get; set; }
        public decimal Amount { get; set; }
        public DateTime AsOfDate { get; set; }
        public Guid OperationId { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    public class FinancialReportDto
    {
        /// <summary>
        /// Every report list starts empty, so a report section with no rows arrives as an empty
        /// list rather than null.
        /// </summary>
        public List<FinancialReportRowDto> TrialBalance { get; set; } = new();
        public List<FinancialReportRowDto> ProfitAndLoss { get; set; } = new();
        public List<FinancialReportRowDto> BalanceSheet { get; set; } = new();
        public List<FinancialReportRowDto> CashFlow { get; set; } = new();
        public List<PartyAgeingRowDto> Receivables { get; set; } = new();
        public List<OutstandingInvoiceDto> OutstandingInvoices { get; set; } = new();
        public List<OutstandingJobsheetDto> OutstandingJobsheets { get; set; } = new();
        public List<PartyAgeingRowDto> Payables { get; set; } = new();
        public List<SupplierAccountDto> SupplierAccounts { get; set; } = new();
        public List<JobsheetProfitabilityDto> JobsheetProfitability { get; set; } = new();
    }

    /// <summary>
    /// AccountId 0 marks a synthetic row such as current earnings.
    /// </summary>
    public class FinancialReportRowDto
    {
        public int AccountId { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        public string OutletName { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal Balance { get; set; }
    }

    /// <summary>
    /// Outstanding amounts of one customer or supplier in 30-day bands by days past due.
    /// </summary>
    public class PartyAgeingRowDto
    {
        /// <summary>
        /// A customer or supplier id, depending on whether the row sits in the Receivables or the
        /// Payables list, since both use this type.
        /// </summary>
        public int PartyId { get; set; }
        public string PartyName { get; set; } = string.Empty;
        /// <summary>
        /// Example: an amount 45 days past due belongs in Days31To60 and one 91 days past due in
        /// Over90Days; one not yet due is Current.
        /// </summary>
        public decimal Current { get; set; }
        public decimal Days1To30 { get; set; }
        public decimal Days31To60 { get; set; }
        public decimal Days61To90 { get; set; }
        public decimal Over90Days { get; set; }
        /// <summary>
        /// Total is a stored value; this type does not sum the bands into it.
        /// </summary>
        public decimal Total { get; set; }
    }

    public class OutstandingInvoiceDto
    {
        public int InvoiceId { get; set; }
        public int PartyId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string OutletName { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; }
        /// <summary>
        /// DueDate, CreditDays and BalanceDue are carried as values; this type derives none of them
        /// from InvoiceDate, InvoiceTotal or PaidAmount.
        /// </summary>
        public DateTime DueDate { get; set; }
        public int CreditDays { get; set; }
        public decimal CreditLimit { get; set; }
        public decimal InvoiceTotal { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal BalanceDue { get; set; }
    }

    public class OutstandingJobsheetDto
    {
        public int JobsheetId { get; set; }
        public string JobsheetNumber { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string OutletName { get; set; } = string.Empty;
        public DateTime DeliveredAt { get; set; }
        public DateTime DueDate { get; set; }
        /// <summary>
        /// RepairTotal, PaidAmount and BalanceDue are three separate values; nothing here computes
        /// one from the others.
        /// </summary>
        public decimal RepairTotal { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal BalanceDue { get; set; }
    }

    /// <summary>
    /// Activities are filled after the query, from a separate activity query.
    /// </summary>
    public class SupplierAccountDto
    {
        public int SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string Gstin { get; set; } = string.Empty;
        public decimal TotalPurchases { get; set; }
        public decimal PaidAtReceipt { get; set; }
        public decimal LaterPayments { get; set; }
        public decimal PurchaseReturns { get; set; }
        public decimal OutstandingBalance { get; set; }
        public DateTime? LastActivityAt { get; set; }
        /// <summary>
        /// Each activity row has its own SupplierId, which ties it to an account in this list.
        /// </summary>
        [NotMapped]
        public List<SupplierAccountActivityDto> Activities { get; set; } = new();
    }

    /// <summary>
    /// ActivityType is PURCHASE, PAYMENT or RETURN.
    /// </summary>
    public class SupplierAccountActivityDto
    {
        public int SupplierId { get; set; }
        public long ActivityId { get; set; }
        public string ActivityType { get; set; } = string.Empty;
        public string DocumentNumber { get; set; } = string.Empty;
        public DateTime ActivityDate { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    public class JobsheetProfitabilityDto
    {
        public int JobsheetId { get; set; }
        public string JobsheetNumber { get; set; } = string.Empty;
        public string OutletName { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public decimal Revenue { get; set; }
        public decimal PartsCost { get; set; }
        public decimal LabourCost { get; set; }
        public decimal GrossProfit { get; set; }
        /// <summary>
        /// MarginPercent and GrossProfit are stored values; this type has no formula linking them
        /// to Revenue or the costs.
        /// </summary>
        public decimal MarginPercent { get; set; }
    }

    /// <summary>
    /// A period can close only when every Critical check is ready; Warning checks do not block.
    /// </summary>
    public class FinancialGovernanceDto
    {
        public List<FinancialReadinessCheckDto> Checks { get; set; } = new();
        public List<OutletFinancialKpiDto> OutletPerformance { get; set; } = new();
        public List<PeriodCloseProgressDto> PeriodClosings { get; set; } = new();
        public int AuditSnapshotCount { get; set; }
        public DateTime? LastAuditSnapshotAt { get; set; }
        /// <summary>
        /// Computed on each read, not stored. A check passes when IsReady is true or its Severity
        /// is anything other than the string Critical, compared exactly. Example: a ready Critical
        /// check and an unready Warning check give true; add one unready Critical check and the
        /// result is false. An empty Checks list gives true, since All is true over no items.
        /// </summary>
        public bool IsReadyToClose => Checks.All(x => x.IsReady || x.Severity != "Critical");
    }

    /// <summary>
    /// Severity is Critical or Warning.
    /// </summary>
    public class FinancialReadinessCheckDto
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsReady { get; set; }
        /// <summary>
        /// Defaults to Critical, so a check created without a severity blocks closing until IsReady
        /// is true.
        /// </summary>
        public string Severity { get; set; } = "Critical";
        public string Detail { get; set; } = string.Empty;
    }

    public class OutletFinancialKpiDto
    {
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public decimal Revenue { get; set; }
        public decimal Expenses { get; set; }
        /// <summary>
        /// A stored value beside Revenue and Expenses, not computed here.
        /// </summary>
        public decimal NetResult { get; set; }
        public decimal CashBalance { get; set; }
        public decimal BankBalance { get; set; }
    }

    /// <summary>
    /// A period in Closing state; it closes once every required hub has acknowledged.
    /// </summary>
    public class PeriodCloseProgressDto
    {
        public string Name { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Example: RequiredHubs 3 and AcknowledgedHubs 2 mean one hub still has to acknowledge
        /// before the period closes.
        /// </summary>
        public int RequiredHubs { get; set; }
        public int AcknowledgedHubs { get; set; }
    }

    public class GovernedPeriodCloseDto
    {
        /// <summary>
        /// Names the period by dates and name rather than by Id, unlike AccountingPeriodUpsertDto.
        /// </summary>
        public int? ClientTenantId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sha256 is the lowercase hex digest of Content; FileName repeats its first 8 characters.
    /// </summary>
    public class FinancialAuditPackageDto
    {
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// A SHA-256 hex digest is 64 characters long, so the file name holds only a short prefix
        /// of it.
        /// </summary>
        public string Sha256 { get; set; } = string.Empty;
        public int RecordCount { get; set; }
        public string Content { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    public class FinancialControlWorkspaceDto
    {
        /// <summary>
        /// Bundles the five control lists into one response, each starting empty.
        /// </summary>
        public List<RecurringExpenseDto> RecurringExpenses { get; set; } = new();
        public List<FinancialBudgetDto> Budgets { get; set; } = new();
        public List<ReceivableAllocationDto> ReceivableAllocations { get; set; } = new();
        public List<AccountantIntegrationDto> AccountantIntegrations { get; set; } = new();
        public List<FinancialApprovalThresholdDto> ApprovalThresholds { get; set; } = new();
    }

    /// <summary>
    /// A scheduled expense rule. Frequency is Weekly, Monthly, Quarterly or Yearly; SyncId is the
    /// rule's identity across outlet and cloud.
    /// </summary>
    public class RecurringExpenseDto
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int PaymentAccountId { get; set; }
        public int ExpenseAccountId { get; set; }
        /// <summary>
        /// Defaults to Monthly when the payload omits it.
        /// </summary>
        public string Frequency { get; set; } = "Monthly";
        public DateTime NextRunDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string PartyName { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public bool AutoPost { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime? LastAttemptAt { get; set; }
        public int FailureCount { get; set; }
        /// <summary>
        /// LastError starts empty rather than null, and FailureCount at 0, until they are set.
        /// </summary>
        public string LastError { get; set; } = string.Empty;
    }

    /// <summary>
    /// ActualAmount is read back with the budget; it is not saved.
    /// </summary>
    public class FinancialBudgetDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        /// <summary>
        /// Each budget targets one account of one outlet for the window from PeriodStart to
        /// PeriodEnd.
        /// </summary>
        public int FinancialAccountId { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public decimal BudgetAmount { get; set; }
        public decimal ActualAmount { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// A customer receipt applied to an outstanding invoice.
    /// </summary>
    public class ReceivableAllocationDto
    {
        public long Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        /// <summary>
        /// InvoiceId is the link; InvoiceNumber is for display.
        /// </summary>
        public int InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int PaymentAccountId { get; set; }
        public DateTime AllocatedAt { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public Guid OperationId { get; set; }
    }

    public class AccountantIntegrationDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public string Provider { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to XML when the payload omits it.
        /// </summary>
        public string ExportFormat { get; set; } = "XML";
        public string ExternalTenantKey { get; set; } = string.Empty;
        public bool AutoExport { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// OutletId null is a tenant-wide rule; an outlet rule wins over it for the same action.
    /// </summary>
    public class FinancialApprovalThresholdDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public string ActionCode { get; set; } = string.Empty;
        /// <summary>
        /// Example: a tenant-wide rule of 10,000 and an outlet rule of 5,000 for the same
        /// ActionCode give that outlet a 5,000 threshold, while other outlets use 10,000.
        /// </summary>
        public decimal ThresholdAmount { get; set; }
        public int? ApproverRoleId { get; set; }
        public bool IsActive { get; set; } = true;
    }
}

/*
 * Declares the finance ledger operations. Most take a tenant id, and many reads also take an
 * optional outlet id. They cover account setup and reads, balances and turnover, and paged journal
 * and operation listings. They also post and reverse operations, transfers, manual journals,
 * supplier payments and opening balances. The rest handle cash and bank reconciliation, period
 * close, budgets, recurring expenses and approval thresholds. GetByIdAsync and GetOutletAsync take
 * only an id. Most writes return only a Task. Update is synchronous.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IFinancialAccountRepository
{
    /// <summary>
    /// Returns nothing, so a caller that needs the accounts afterwards reads them through
    /// GetAccountsAsync.
    /// </summary>
    Task EnsureTenantAccountsAsync(int tenantId, CancellationToken cancellationToken = default);
    Task<List<FinancialAccount>> GetAccountsAsync(int tenantId, int? outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same tenant and optional outlet arguments as GetAccountsAsync, so both can be
    /// called with one filter and matched by the dictionary's int key.
    /// </summary>
    Task<Dictionary<int, decimal>> GetAccountBalancesAsync(int tenantId, int? outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the paged listings below, this takes a take count and returns a plain list with no
    /// total.
    /// </summary>
    Task<List<FinancialJournalDto>> GetRecentAsync(int tenantId, int? outletId, DateTime? fromDate, DateTime? toDate, int take, CancellationToken cancellationToken = default);
    /// <summary>
    /// The account, payment method and date filters are nullable and can be passed as null, while
    /// pageNumber and pageSize are required.
    /// </summary>
    Task<FinancialJournalPageDto> GetJournalPageAsync(int tenantId, int? outletId, int? financialAccountId, string? paymentMethod, DateTime? fromDate, DateTime? toDate, int pageNumber, int pageSize, CancellationToken cancellationToken = default);
    Task<FinancialOperationPageDto> GetOperationPageAsync(int tenantId, int? outletId, string? operationType, DateTime? fromDate, DateTime? toDate, int pageNumber, int pageSize, CancellationToken cancellationToken = default);
    Task<List<FinancialStaffDto>> GetFinancialStaffAsync(int tenantId, int? outletId, CancellationToken cancellationToken = default);
    Task PostStructuredOperationAsync(int tenantId, FinancialOperationCreateDto request, string user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other Post, Save and Set methods here, this returns a result DTO rather than a
    /// bare Task.
    /// </summary>
    Task<CashCountReconciliationResultDto> ReconcileCashCountAsync(int tenantId, CashCountReconciliationRequestDto request, string user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Identifies the operation by a long id rather than an int, with an optional reason.
    /// </summary>
    Task ReverseStructuredOperationAsync(int tenantId, long id, string? reason, string user, CancellationToken cancellationToken = default);
    Task<FinancialAccount?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The range is required and named as UTC with an exclusive end, so a single day D is passed as
    /// D 00:00 for fromUtc and D+1 00:00 for toExclusiveUtc.
    /// </summary>
    Task<decimal> GetAccountTurnoverAsync(int tenantId, int? outletId, string accountCode, DateTime fromUtc, DateTime toExclusiveUtc, CancellationToken cancellationToken = default);
    Task AddAsync(FinancialAccount account, CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, unlike AddAsync, so it returns no task to await.
    /// </summary>
    void Update(FinancialAccount account);
    Task PostTransferAsync(int tenantId, FinancialTransferRequestDto request, string user, CancellationToken cancellationToken = default);
    Task PostManualJournalAsync(int tenantId, ManualJournalRequestDto request, string user, CancellationToken cancellationToken = default);
    Task<List<PaymentAccountMappingDto>> GetMappingsAsync(int tenantId, CancellationToken cancellationToken = default);
    Task SaveMappingAsync(int tenantId, PaymentAccountMappingDto request, string user, CancellationToken cancellationToken = default);
    Task<List<AccountingPeriodDto>> GetPeriodsAsync(int tenantId, CancellationToken cancellationToken = default);
    Task SavePeriodAsync(int tenantId, AccountingPeriodUpsertDto request, string user, CancellationToken cancellationToken = default);
    Task<List<BankReconciliationDto>> GetReconciliationsAsync(int tenantId, CancellationToken cancellationToken = default);
    Task SaveReconciliationAsync(int tenantId, BankReconciliationSaveDto request, string user, CancellationToken cancellationToken = default);
    Task<FinancialReportDto> GetReportsAsync(int tenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    Task PaySupplierAsync(int tenantId, SupplierPaymentRequestDto request, string user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Needs a concrete outlet, supplier and as-of date, and unlike most reads here, outletId is
    /// not nullable.
    /// </summary>
    Task<decimal> GetSupplierOutstandingAsync(int tenantId, int outletId, int supplierId, DateTime asOfDate, CancellationToken cancellationToken = default);
    Task SetOpeningBalanceAsync(int tenantId, OpeningBalanceRequestDto request, string user, CancellationToken cancellationToken = default);
    Task ImportBankStatementAsync(int tenantId, BankStatementImportDto request, CancellationToken cancellationToken = default);
    Task<FinancialGovernanceDto> GetGovernanceAsync(int tenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    Task ClosePeriodGovernedAsync(int tenantId, GovernedPeriodCloseDto request, string user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the export's file name, hash and record count as plain values rather than a DTO, with
    /// the same required date range as GetGovernanceAsync.
    /// </summary>
    Task RecordAuditExportAsync(int tenantId, int? outletId, DateTime fromDate, DateTime toDate, string fileName, string hash, int recordCount, string user, CancellationToken cancellationToken = default);
    Task<FinancialControlWorkspaceDto> GetControlsAsync(int tenantId, int? outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// This method, SaveBudgetAsync, SaveAccountantIntegrationAsync and SaveApprovalThresholdAsync
    /// take no user argument, as ImportBankStatementAsync also does, while AllocateReceivableAsync
    /// takes one.
    /// </summary>
    Task SaveRecurringExpenseAsync(int tenantId, RecurringExpenseDto request, CancellationToken cancellationToken = default);
    Task SaveBudgetAsync(int tenantId, FinancialBudgetDto request, CancellationToken cancellationToken = default);
    Task AllocateReceivableAsync(int tenantId, ReceivableAllocationDto request, string user, CancellationToken cancellationToken = default);
    Task SaveAccountantIntegrationAsync(int tenantId, AccountantIntegrationDto request, CancellationToken cancellationToken = default);
    Task SaveApprovalThresholdAsync(int tenantId, FinancialApprovalThresholdDto request, CancellationToken cancellationToken = default);
}

/*
 * Declares the accounting service. It covers accounts, paged journals and operations, cash count
 * reconciliation, transfers, manual journals, payment mappings, periods, bank reconciliation and
 * statement import. It also handles supplier payments, opening balances, reports, governance with
 * a governed period close, audit packages, and controls such as recurring expenses, budgets,
 * receivable allocation, accountant integration and approval thresholds. Most queries take an
 * optional client tenant and outlet scope.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Services;

public interface IFinancialAccountService
{
    /// <summary>
    /// Tenant, outlet and both dates are nullable here, while GetReportsAsync, GetGovernanceAsync
    /// and CreateAuditPackageAsync require both dates.
    /// </summary>
    Task<FinancialAccountSummaryDto> GetSummaryAsync(int? clientTenantId, int? outletId, DateTime? fromDate, DateTime? toDate, CancellationToken cancellationToken = default);
    Task<FinancialAccountDto> SaveAsync(FinancialAccountUpsertDto request, CancellationToken cancellationToken = default);
    Task<AccountingWorkspaceDto> GetWorkspaceAsync(int? clientTenantId, int? outletId, DateTime? fromDate, DateTime? toDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// pageNumber and pageSize have no defaults, so every caller picks the page; account, payment
    /// method and dates are optional filters.
    /// </summary>
    Task<FinancialJournalPageDto> GetJournalPageAsync(int? clientTenantId, int? outletId, int? financialAccountId, string? paymentMethod, DateTime? fromDate, DateTime? toDate, int pageNumber, int pageSize, CancellationToken cancellationToken = default);
    Task<FinancialOperationPageDto> GetOperationPageAsync(int? clientTenantId, int? outletId, string? operationType, DateTime? fromDate, DateTime? toDate, int pageNumber, int pageSize, CancellationToken cancellationToken = default);
    Task<List<FinancialStaffDto>> GetFinancialStaffAsync(int? clientTenantId, int? outletId, CancellationToken cancellationToken = default);
    Task PostStructuredOperationAsync(FinancialOperationCreateDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a result DTO, unlike most posting methods here, which return a bare Task.
    /// </summary>
    Task<CashCountReconciliationResultDto> ReconcileCashCountAsync(CashCountReconciliationRequestDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Operations are identified by a long id, and a reason string is required; the tenant defaults
    /// to null.
    /// </summary>
    Task ReverseStructuredOperationAsync(long id, string reason, int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task PostTransferAsync(FinancialTransferRequestDto request, CancellationToken cancellationToken = default);
    Task PostManualJournalAsync(ManualJournalRequestDto request, CancellationToken cancellationToken = default);
    Task SaveMappingAsync(PaymentAccountMappingDto request, CancellationToken cancellationToken = default);
    Task SavePeriodAsync(AccountingPeriodUpsertDto request, CancellationToken cancellationToken = default);
    Task SaveReconciliationAsync(BankReconciliationSaveDto request, CancellationToken cancellationToken = default);
    Task<FinancialReportDto> GetReportsAsync(int? clientTenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    Task PaySupplierAsync(SupplierPaymentRequestDto request, CancellationToken cancellationToken = default);
    Task SetOpeningBalanceAsync(OpeningBalanceRequestDto request, CancellationToken cancellationToken = default);
    Task ImportBankStatementAsync(BankStatementImportDto request, CancellationToken cancellationToken = default);
    Task<FinancialGovernanceDto> GetGovernanceAsync(int? clientTenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Closes a period through a request DTO of its own, separate from SavePeriodAsync.
    /// </summary>
    Task ClosePeriodGovernedAsync(GovernedPeriodCloseDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a fixed date range and returns the whole package DTO from one call.
    /// </summary>
    Task<FinancialAuditPackageDto> CreateAuditPackageAsync(int? clientTenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    Task<FinancialControlWorkspaceDto> GetControlsAsync(int? clientTenantId, int? outletId, CancellationToken cancellationToken = default);
    Task SaveRecurringExpenseAsync(RecurringExpenseDto request, CancellationToken cancellationToken = default);
    Task SaveBudgetAsync(FinancialBudgetDto request, CancellationToken cancellationToken = default);
    Task AllocateReceivableAsync(ReceivableAllocationDto request, CancellationToken cancellationToken = default);
    Task SaveAccountantIntegrationAsync(AccountantIntegrationDto request, CancellationToken cancellationToken = default);
    Task SaveApprovalThresholdAsync(FinancialApprovalThresholdDto request, CancellationToken cancellationToken = default);
}

/*
 * Exposes the financial accounts service over HTTP under api/financial-accounts, with each action
 * making exactly one awaited service call and no logic of its own. The read actions and the three
 * POSTs that produce data (accounts, cash-counts and audit-packages) wrap the service result in
 * 200 OK. Every other command returns 204 No Content once its service call completes. The
 * controller holds no state, and each CancellationToken is bound by MVC to the request's abort
 * signal and passed straight to the service.
 */
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

/// <summary>
/// [ApiController] binds complex parameters such as the DTOs below from the JSON body and answers
/// 400 automatically when model binding fails, so the service is never called for a body that
/// cannot be bound.
/// </summary>
[ApiController]
[Route("api/financial-accounts")]
public class FinancialAccountsController(IFinancialAccountService service) : Microsoft.AspNetCore.Mvc.ControllerBase
{
    // Query values and bodies are passed through unchanged; the service checks the accounts
    // permissions and resolves the tenant itself.
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary([FromQuery] int? clientTenantId, [FromQuery] int? outletId,
        [FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null, CancellationToken cancellationToken = default)
        => Ok(await service.GetSummaryAsync(clientTenantId, outletId, fromDate, toDate, cancellationToken));

    /// <summary>
    /// Unlike most POST actions here, this returns the service's save result in the body, so
    /// callers can read back what was stored.
    /// </summary>
    [HttpPost("accounts")]
    public async Task<IActionResult> SaveAccount(FinancialAccountUpsertDto request, CancellationToken cancellationToken)
        => Ok(await service.SaveAsync(request, cancellationToken));

    /// <summary>
    /// As in the summary, both dates are optional, and a missing date reaches the service as null
    /// rather than as a default value.
    /// </summary>
    [HttpGet("workspace")]
    public async Task<IActionResult> GetWorkspace([FromQuery] int? clientTenantId, [FromQuery] int? outletId,
        [FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null, CancellationToken cancellationToken = default)
        => Ok(await service.GetWorkspaceAsync(clientTenantId, outletId, fromDate, toDate, cancellationToken));

    /// <summary>
    /// Paging defaults to page 1 with 10 rows. For example, GET journals?outletId=3 asks the
    /// service for page 1, size 10, with no account, payment method or date filter.
    /// </summary>
    [HttpGet("journals")]
    public async Task<IActionResult> GetJournals([FromQuery] int? clientTenantId, [FromQuery] int? outletId,
        [FromQuery] int? financialAccountId = null, [FromQuery] string? paymentMethod = null, [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null, [FromQuery] int pageNumber = 1, [FromQuery] int pageSize = 10, CancellationToken cancellationToken = default)
        => Ok(await service.GetJournalPageAsync(clientTenantId, outletId, financialAccountId, paymentMethod, fromDate, toDate, pageNumber, pageSize, cancellationToken));

    [HttpPost("journals")]
    public async Task<IActionResult> PostManualJournal(ManualJournalRequestDto request, CancellationToken cancellationToken)
    {
        // An exception from the service propagates out of the action, so 204 is sent only after
        // the journal call has returned normally.
        await service.PostManualJournalAsync(request, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// This uses the same paging defaults as journals, with operationType as the only extra filter.
    /// </summary>
    [HttpGet("operations")]
    public async Task<IActionResult> GetOperations([FromQuery] int? clientTenantId, [FromQuery] int? outletId,
        [FromQuery] string? operationType = null, [FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null,
        [FromQuery] int pageNumber = 1, [FromQuery] int pageSize = 10, CancellationToken cancellationToken = default)
        => Ok(await service.GetOperationPageAsync(clientTenantId, outletId, operationType, fromDate, toDate, pageNumber, pageSize, cancellationToken));

    [HttpPost("operations")]
    public async Task<IActionResult> PostOperation(FinancialOperationCreateDto request, CancellationToken cancellationToken)
    {
        await service.PostStructuredOperationAsync(request, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// The {id:long} constraint stops a non-numeric id from matching this route. The POST has no
    /// body, so reason defaults to an empty string and clientTenantId to null when the query omits
    /// them.
    /// </summary>
    [HttpPost("operations/{id:long}/reverse")]
    public async Task<IActionResult> ReverseOperation(long id, [FromQuery] string reason = "", [FromQuery] int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        await service.ReverseStructuredOperationAsync(id, reason, clientTenantId, cancellationToken);
        return NoContent();
    }

    [HttpGet("staff")]
    public async Task<IActionResult> GetStaff([FromQuery] int? clientTenantId, [FromQuery] int? outletId, CancellationToken cancellationToken)
        => Ok(await service.GetFinancialStaffAsync(clientTenantId, outletId, cancellationToken));

    /// <summary>
    /// The service's reconciliation result is returned in the body, unlike the transfer and mapping
    /// commands around it.
    /// </summary>
    [HttpPost("cash-counts")]
    public async Task<IActionResult> ReconcileCashCount(CashCountReconciliationRequestDto request, CancellationToken cancellationToken)
        => Ok(await service.ReconcileCashCountAsync(request, cancellationToken));

    [HttpPost("transfers")]
    public async Task<IActionResult> PostTransfer(FinancialTransferRequestDto request, CancellationToken cancellationToken)
    {
        await service.PostTransferAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("payment-mappings")]
    public async Task<IActionResult> SaveMapping(PaymentAccountMappingDto request, CancellationToken cancellationToken)
    {
        await service.SaveMappingAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("periods")]
    public async Task<IActionResult> SavePeriod(AccountingPeriodUpsertDto request, CancellationToken cancellationToken)
    {
        await service.SavePeriodAsync(request, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// The governed close is a separate endpoint from periods, and both only report completion.
    /// </summary>
    [HttpPost("periods/close")]
    public async Task<IActionResult> ClosePeriod(GovernedPeriodCloseDto request, CancellationToken cancellationToken)
    {
        await service.ClosePeriodGovernedAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("bank-reconciliations")]
    public async Task<IActionResult> SaveReconciliation(BankReconciliationSaveDto request, CancellationToken cancellationToken)
    {
        await service.SaveReconciliationAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("bank-statements")]
    public async Task<IActionResult> ImportBankStatement(BankStatementImportDto request, CancellationToken cancellationToken)
    {
        await service.ImportBankStatementAsync(request, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Here fromDate and toDate are non-nullable, unlike in summary and workspace, so the service
    /// always gets a concrete DateTime for each end of the range.
    /// </summary>
    [HttpGet("reports")]
    public async Task<IActionResult> GetReports([FromQuery] int? clientTenantId, [FromQuery] int? outletId,
        [FromQuery] DateTime fromDate, [FromQuery] DateTime toDate, CancellationToken cancellationToken)
        => Ok(await service.GetReportsAsync(clientTenantId, outletId, fromDate, toDate, cancellationToken));

    [HttpPost("supplier-payments")]
    public async Task<IActionResult> PaySupplier(SupplierPaymentRequestDto request, CancellationToken cancellationToken)
    {
        await service.PaySupplierAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("opening-balances")]
    public async Task<IActionResult> SetOpeningBalance(OpeningBalanceRequestDto request, CancellationToken cancellationToken)
    {
        await service.SetOpeningBalanceAsync(request, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Governance takes the same non-nullable date range as reports.
    /// </summary>
    [HttpGet("governance")]
    public async Task<IActionResult> GetGovernance([FromQuery] int? clientTenantId, [FromQuery] int? outletId,
        [FromQuery] DateTime fromDate, [FromQuery] DateTime toDate, CancellationToken cancellationToken)
        => Ok(await service.GetGovernanceAsync(clientTenantId, outletId, fromDate, toDate, cancellationToken));

    /// <summary>
    /// This POST takes only query values and no body, and the service's result comes back with 200
    /// rather than 201.
    /// </summary>
    [HttpPost("audit-packages")]
    public async Task<IActionResult> CreateAuditPackage([FromQuery] int? clientTenantId, [FromQuery] int? outletId,
        [FromQuery] DateTime fromDate, [FromQuery] DateTime toDate, CancellationToken cancellationToken)
        => Ok(await service.CreateAuditPackageAsync(clientTenantId, outletId, fromDate, toDate, cancellationToken));

    /// <summary>
    /// Controls are scoped by tenant and outlet only, with no date range.
    /// </summary>
    [HttpGet("controls")]
    public async Task<IActionResult> GetControls([FromQuery] int? clientTenantId, [FromQuery] int? outletId, CancellationToken cancellationToken)
        => Ok(await service.GetControlsAsync(clientTenantId, outletId, cancellationToken));

    [HttpPost("recurring-expenses")]
    public async Task<IActionResult> SaveRecurringExpense(RecurringExpenseDto request, CancellationToken cancellationToken)
    {
        await service.SaveRecurringExpenseAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("budgets")]
    public async Task<IActionResult> SaveBudget(FinancialBudgetDto request, CancellationToken cancellationToken)
    {
        await service.SaveBudgetAsync(request, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// The allocation is delegated whole to the service, and the response carries no allocation
    /// result.
    /// </summary>
    [HttpPost("receivable-allocations")]
    public async Task<IActionResult> AllocateReceivable(ReceivableAllocationDto request, CancellationToken cancellationToken)
    {
        await service.AllocateReceivableAsync(request, cancellationToken);
        return NoContent();
    }

    [HttpPost("integrations")]
    public async Task<IActionResult> SaveIntegration(AccountantIntegrationDto request, CancellationToken cancellationToken)
    {
        await service.SaveAccountantIntegrationAsync(request, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// As with the other settings saves, only completion is reported, and the saved threshold is
    /// not echoed back to the caller.
    /// </summary>
    [HttpPost("approval-thresholds")]
    public async Task<IActionResult> SaveApprovalThreshold(FinancialApprovalThresholdDto request, CancellationToken cancellationToken)
    {
        await service.SaveApprovalThresholdAsync(request, cancellationToken);
        return NoContent();
    }
}

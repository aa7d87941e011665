/*
 * Exposes the financial-ledger operations of the point-of-sale application: account summaries,
 * account upserts, structured money operations, transfers, journals, reconciliations, periods,
 * budgets, thresholds and audit exports. Almost every public method follows the same order: check
 * the caller's permission, validate and normalise the request, resolve the tenant the caller may
 * act for, and then hand off to the repository with the caller's display name. Tenant resolution
 * is shared by ResolveTenant, which needs an explicit client for super admins, and
 * ResolveTenantForOutletAsync, which also lets a super admin name just an outlet. Posting methods
 * also pass through EnsureApprovalAsync, which compares the amount with the configured approval
 * thresholds. Only the account upsert commits through the unit of work itself; every other write
 * is left to the repository.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

/// <summary>
/// The recorder and operational guard are optional; when either is null, the snapshot recording or
/// the outlet write check in SaveCoreAsync is skipped.
/// </summary>
public class FinancialAccountService(
    IFinancialAccountRepository repository,
    ICurrentUserContext currentUser,
    IUnitOfWork unitOfWork,
    IOfflineOperationRecorder? recorder = null,
    IOutletOperationalModeGuard? operationalGuard = null) : IFinancialAccountService
{
    /// <summary>
    /// Builds the dashboard summary for a tenant, optionally narrowed to one outlet. It returns
    /// each account with its balance, totals for well-known account codes, and the eight most
    /// recent transactions in the date range.
    /// </summary>
    public async Task<FinancialAccountSummaryDto> GetSummaryAsync(
        int? clientTenantId, int? outletId,
        DateTime? fromDate, DateTime? toDate,
        CancellationToken token = default)
    {
        Require("accounts.view");
        var tenantId = await ResolveTenantForOutletAsync(clientTenantId, outletId, token);
        // Awaited before any read, in the same order GetJournalPageAsync uses.
        await repository.EnsureTenantAccountsAsync(tenantId, token);
        var accounts = await repository.GetAccountsAsync(tenantId, outletId, token);
        var balances = await repository.GetAccountBalancesAsync(tenantId, outletId, token);
        var result = new FinancialAccountSummaryDto
        {
            RecentTransactions = await repository.GetRecentAsync(tenantId, outletId, fromDate, toDate, 8, token)
        };
        foreach (var account in accounts)
        {
            // An account with no entry in the balance map gets decimal's default of 0, so new or
            // unused accounts still appear with a zero balance.
            var balance = balances.GetValueOrDefault(account.Id);
            result.Accounts.Add(new FinancialAccountDto
            {
                Id = account.Id,
                OutletId = account.OutletId,
                OutletName = account.Outlet?.Name ?? "Business-wide",
                Code = account.Code,
                Name = account.Name,
                AccountType = account.AccountType,
                CurrencyCode = account.CurrencyCode,
                IsSystem = account.IsSystem,
                IsActive = account.IsActive,
                Balance = balance
            });
        }

        // Totals are taken by code over every listed account, so two outlets that each own a CASH
        // account contribute both balances to CashBalance.
        decimal Sum(string code) => result.Accounts.Where(x => x.Code == code).Sum(x => x.Balance);
        result.CashBalance = Sum("CASH");
        result.BankBalance = Sum("BANK");
        result.OutstandingReceivableBalance = Sum("RECEIVABLE");
        result.CustomerAdvanceBalance = Sum("CUSTOMER_ADVANCE");
        result.SalesRevenue = Sum("SALES_REVENUE");
        result.RepairRevenue = Sum("REPAIR_REVENUE");
        // Expense and income totals group by AccountType rather than code. For example, Income
        // balances of 1,000 and 250 with Expense balances of 400 give a NetOperatingResult of 850.
        result.OperatingExpenses = result.Accounts
            .Where(x => x.AccountType == "Expense")
            .Sum(x => x.Balance);
        var revenue = result.Accounts.Where(x => x.AccountType == "Income").Sum(x => x.Balance);
        result.NetOperatingResult = revenue - result.OperatingExpenses;
        return result;
    }

    /// <summary>
    /// All of SaveCoreAsync, including its SaveChangesAsync and snapshot recording, runs inside the
    /// delegate passed to OutletOperationTransaction.RunAsync with this unit of work.
    /// </summary>
    public Task<FinancialAccountDto> SaveAsync(FinancialAccountUpsertDto request, CancellationToken token = default) =>
        OutletOperationTransaction.RunAsync(unitOfWork, () => SaveCoreAsync(request, token), token);

    /// <summary>
    /// Creates an account when request.Id is 0 or less, and updates the stored one otherwise. The
    /// outlet is mandatory because every account saved here is owned by an outlet.
    /// </summary>
    private async Task<FinancialAccountDto> SaveCoreAsync(FinancialAccountUpsertDto request, CancellationToken token)
    {
        Require("accounts.manage");
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new BusinessRuleException("Account name is required.");
        }
        // The "is not > 0" pattern rejects null, zero and negative outlet ids in one test.
        if (request.OutletId is not > 0)
        {
            throw new BusinessRuleException("Select the outlet that owns this account.");
        }

        var outlet = await repository.GetOutletAsync(request.OutletId.Value, token)
            ?? throw new BusinessRuleException("Outlet was not found.");
        // A non-super-admin always resolves to their own tenant, so an outlet from another tenant
        // fails the comparison and is reported as not found. For a super admin the outlet's own
        // tenant id is passed in, and a missing id makes ResolveTenant throw "Select a client."
        var tenantId = ResolveTenant(outlet.ClientTenantId);
        if (outlet.ClientTenantId != tenantId)
        {
            throw new BusinessRuleException("Outlet was not found.");
        }

        FinancialAccount account;
        if (request.Id > 0)
        {
            account = await repository.GetByIdAsync(request.Id, token)
                ?? throw new BusinessRuleException("Account was not found.");
        }
        else
        {
            account = new FinancialAccount
            {
                ClientTenantId = tenantId,
                CreatedAt = DateTime.UtcNow
            };
        }
        // New accounts were just stamped with tenantId and have Id 0, so only loaded accounts can
        // fail. A loaded account is rejected when its tenant differs from the resolved one or when
        // the request names a different outlet.
        if (account.ClientTenantId != tenantId || (account.Id > 0 && account.OutletId != outlet.Id))
        {
            throw new BusinessRuleException("An account cannot move between tenants or outlets.");
        }
        if (operationalGuard is not null)
        {
            // Runs only after the ownership checks, and before any field is changed.
            await operationalGuard.EnsureCloudWriteAllowedAsync(outlet.Id, token);
        }
        // The before-image is copied before any property is overwritten, so the recorded snapshot
        // pairs the old values with the new ones. It is null for a new account.
        var before = account.Id == 0
            ? null
            : OutletSnapshotScalars.Copy(account);
        // Edits must resend the same code, compared case-insensitively after trimming. A null or
        // blank code on an edit is rejected here unless the stored code is also null.
        if (before is not null && !string.Equals(before.Code, request.Code?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new BusinessRuleException("Account codes are permanent ledger identities. Create a new account to use a different code.");
        }
        // Checked after the code comparison, so a system account whose code differs reports the
        // code message first.
        if (account.IsSystem)
        {
            throw new BusinessRuleException("System accounts cannot be edited.");
        }
        account.OutletId = outlet.Id;
        // A blank code on a new account gets a generated one: "BANK-" plus a 32-digit hex GUID is
        // 37 characters, and [..13] keeps "BANK-" and the first 8 hex digits, for example
        // "BANK-3f2a9c1e". Supplied codes are trimmed and upper-cased, so an edit that passes the
        // check above stores the code in upper case.
        account.Code = string.IsNullOrWhiteSpace(request.Code)
            ? $"BANK-{Guid.NewGuid():N}"[..13]
            : request.Code.Trim().ToUpperInvariant();
        account.Name = request.Name.Trim();
        account.AccountType = request.AccountType.Trim();
        account.CurrencyCode = request.CurrencyCode.Trim().ToUpperInvariant();
        account.IsActive = request.IsActive;
        account.UpdatedAt = DateTime.UtcNow;

        if (account.Id == 0)
        {
            await repository.AddAsync(account, token);
        }
        else
        {
            repository.Update(account);
        }
        // Changes are committed before the snapshot is recorded, and the after-image is copied
        // from the saved entity.
        await unitOfWork.SaveChangesAsync(token);
        if (recorder is not null)
        {
            // The snapshot is keyed by the account code and carries the before/after pair; before
            // is null for a creation.
            await recorder.RecordAsync("FinancialAccount", "Snapshot", account.Code, new OutletAccountSnapshotDto(
                before, OutletSnapshotScalars.Copy(account)), token);
        }
        // Built from the saved entity, but without a Balance.
        return new FinancialAccountDto
        {
            Id = account.Id,
            OutletId = account.OutletId,
            OutletName = outlet.Name,
            Code = account.Code,
            Name = account.Name,
            AccountType = account.AccountType,
            CurrencyCode = account.CurrencyCode,
            IsActive = account.IsActive,
            IsSystem = account.IsSystem
        };
    }

    /// <summary>
    /// Combines the summary with the tenant's payment mappings, periods and reconciliations. Those
    /// three lists are loaded by tenant only and are not filtered by outlet or date.
    /// </summary>
    public async Task<AccountingWorkspaceDto> GetWorkspaceAsync(int? clientTenantId, int? outletId, DateTime? fromDate, DateTime? toDate, CancellationToken token = default)
    {
        var tenant = await ResolveTenantForOutletAsync(clientTenantId, outletId, token);
        Require("accounts.view");
        return new AccountingWorkspaceDto
        {
            Summary = await GetSummaryAsync(clientTenantId, outletId, fromDate, toDate, token),
            PaymentMappings = await repository.GetMappingsAsync(tenant, token),
            Periods = await repository.GetPeriodsAsync(tenant, token),
            Reconciliations = await repository.GetReconciliationsAsync(tenant, token)
        };
    }

    /// <summary>
    /// Page numbers and sizes are passed through unchanged; any bounds on them are applied by the
    /// repository.
    /// </summary>
    public async Task<FinancialJournalPageDto> GetJournalPageAsync(int? clientTenantId, int? outletId, int? financialAccountId, string? paymentMethod, DateTime? fromDate, DateTime? toDate, int pageNumber, int pageSize, CancellationToken token = default)
    {
        Require("accounts.view");
        var tenantId = await ResolveTenantForOutletAsync(clientTenantId, outletId, token);
        await repository.EnsureTenantAccountsAsync(tenantId, token);
        return await repository.GetJournalPageAsync(tenantId, outletId, financialAccountId, paymentMethod, fromDate, toDate, pageNumber, pageSize, token);
    }

    public Task<FinancialOperationPageDto> GetOperationPageAsync(int? clientTenantId, int? outletId,
        string? operationType, DateTime? fromDate, DateTime? toDate, int pageNumber, int pageSize, CancellationToken token = default)
    {
        Require("accounts.view");
        // Uses ResolveTenant rather than the outlet-aware variant, so a super admin must name the
        // client explicitly here.
        return repository.GetOperationPageAsync(ResolveTenant(clientTenantId), outletId, operationType,
            fromDate, toDate, pageNumber, pageSize, token);
    }

    public Task<List<FinancialStaffDto>> GetFinancialStaffAsync(int? clientTenantId, int? outletId, CancellationToken token = default)
    {
        Require("accounts.payroll");
        return repository.GetFinancialStaffAsync(ResolveTenant(clientTenantId), outletId, token);
    }

    /// <summary>
    /// Posts money-in, payroll-style and other structured operations. The permission needed depends
    /// on OperationType, and approval thresholds are checked against the gross amount for the
    /// request's outlet.
    /// </summary>
    public async Task PostStructuredOperationAsync(FinancialOperationCreateDto request, CancellationToken token = default)
    {
        // Any OperationType not listed, including null or an unknown value, falls to the pay
        // permission.
        var permission = request.OperationType switch
        {
            "MoneyIn" => "accounts.money.receive",
            "Payroll" or "EmployeeAdvance" or "Reimbursement" => "accounts.payroll",
            _ => "accounts.money.pay"
        };
        Require(permission);
        ValidateAmount(request.GrossAmount);

        // Payroll deductions may be captured as a single amount or as separate
        // statutory components. The total that must be withheld is the larger of
        // the two; components are never double-deducted.
        var componentTotal = request.TdsAmount
            + request.ProfessionalTaxAmount
            + request.EmployeeContributionAmount;
        // For example, TDS 100, professional tax 200 and employee contribution 300 give 600. A
        // DeductionAmount of 500 is raised to 600, and a gross of 600 would then be rejected
        // because deductions must be strictly below gross.
        if (componentTotal > request.DeductionAmount)
        {
            request.DeductionAmount = componentTotal;
        }
        // Employer contribution and GST are checked for sign here but are not part of the withheld
        // total.
        if (new[] { request.DeductionAmount, request.TdsAmount, request.ProfessionalTaxAmount,
            request.EmployeeContributionAmount, request.EmployerContributionAmount, request.GstAmount }
            .Any(x => x < 0) || request.DeductionAmount >= request.GrossAmount)
        {
            throw new BusinessRuleException("Payroll taxes and deductions must be non-negative and less than gross pay.");
        }
        if (request.OutletId <= 0 || request.PaymentAccountId <= 0 || request.CounterAccountId <= 0)
        {
            throw new BusinessRuleException("Select an outlet, payment account and accounting category.");
        }
        if (string.IsNullOrWhiteSpace(request.Category))
        {
            throw new BusinessRuleException("Category is required.");
        }
        // Only the three payroll-style types need an employee; the "is not > 0" pattern rejects a
        // null id as well as zero or negative ones.
        if (request.OperationType is "Payroll" or "EmployeeAdvance" or "Reimbursement" && request.StaffUserId is not > 0)
        {
            throw new BusinessRuleException("Select an employee.");
        }
        var tenant = ResolveTenant(request.ClientTenantId);
        // Outlet-scoped thresholds can apply because the request's outlet is passed, unlike
        // transfers and manual journals.
        await EnsureApprovalAsync(tenant, request.OutletId, permission, request.GrossAmount, token);
        await repository.PostStructuredOperationAsync(tenant, request, currentUser.DisplayName, token);
    }

    /// <summary>
    /// Records a physical cash count against an outlet cash account. It uses its own permission
    /// rule instead of Require, and stores the normalised request through the repository.
    /// </summary>
    public async Task<CashCountReconciliationResultDto> ReconcileCashCountAsync(CashCountReconciliationRequestDto request, CancellationToken token = default)
    {
        RequireCashReconciliation();
        if (request.OutletId <= 0 || request.CashAccountId <= 0)
        {
            throw new BusinessRuleException("Select an outlet cash account.");
        }
        if (request.CountedAmount < 0)
        {
            throw new BusinessRuleException("Physical cash cannot be negative.");
        }
        // Each count must carry a non-empty operation GUID; it is passed to the repository
        // unchanged.
        if (request.OperationId == Guid.Empty)
        {
            throw new BusinessRuleException("A cash-count operation identity is required.");
        }
        // Rounded to cents after the sign check, so 10.005 becomes 10.01 and -10.005 becomes
        // -10.01.
        request.CountedAmount = decimal.Round(request.CountedAmount, 2, MidpointRounding.AwayFromZero);
        // Null reference and reason values become empty strings and are trimmed before the length
        // checks, so a whitespace-only reason counts as length 0.
        request.ReferenceNumber = (request.ReferenceNumber ?? string.Empty).Trim();
        request.Reason = (request.Reason ?? string.Empty).Trim();
        if (request.ReferenceNumber.Length > 120)
        {
            throw new BusinessRuleException("Cash-count reference cannot exceed 120 characters.");
        }
        // A variance is a control event: require a concise, auditable explanation
        // (>= 10 chars) and bound its length.
        if (request.Reason.Length < 10)
        {
            throw new BusinessRuleException("Enter a clear reason of at least 10 characters for the physical cash difference.");
        }
        if (request.Reason.Length > 500)
        {
            throw new BusinessRuleException("Cash-count reason cannot exceed 500 characters.");
        }
        var tenant = ResolveTenant(request.ClientTenantId);
        return await repository.ReconcileCashCountAsync(tenant, request, currentUser.DisplayName, token);
    }

    public async Task ReverseStructuredOperationAsync(long id, string reason, int? clientTenantId = null, CancellationToken token = default)
    {
        Require("accounts.operation.reverse");
        // A non-positive id also produces the reason message, because both conditions share one
        // check.
        if (id <= 0 || string.IsNullOrWhiteSpace(reason))
        {
            throw new BusinessRuleException("A reversal reason is required.");
        }
        await repository.ReverseStructuredOperationAsync(ResolveTenant(clientTenantId), id, reason.Trim(), currentUser.DisplayName, token);
    }
    /// <summary>
    /// Transfers use only tenant-wide approval thresholds, since EnsureApprovalAsync is given no
    /// outlet.
    /// </summary>
    public async Task PostTransferAsync(FinancialTransferRequestDto request, CancellationToken token = default)
    {
        Require("accounts.transfer");
        ValidateAmount(request.Amount);
        var tenant = ResolveTenant(request.ClientTenantId);
        // The approval check runs after the amount check, so a zero or negative amount never
        // reaches the threshold lookup.
        await EnsureApprovalAsync(tenant, null, "accounts.transfer", request.Amount, token);
        await repository.PostTransferAsync(tenant, request, currentUser.DisplayName, token);
    }

    public async Task PostManualJournalAsync(ManualJournalRequestDto request, CancellationToken token = default)
    {
        Require("accounts.journal");
        ValidateAmount(request.Amount);
        if (string.IsNullOrWhiteSpace(request.Description))
        {
            throw new BusinessRuleException("Journal description is required.");
        }
        var tenant = ResolveTenant(request.ClientTenantId);
        // As with transfers, the null outlet means only thresholds without an outlet can match.
        await EnsureApprovalAsync(tenant, null, "accounts.journal", request.Amount, token);
        await repository.PostManualJournalAsync(tenant, request, currentUser.DisplayName, token);
    }

    public async Task SaveMappingAsync(PaymentAccountMappingDto request, CancellationToken token = default)
    {
        Require("accounts.manage");
        var tenant = ResolveTenant(request.ClientTenantId);
        await repository.SaveMappingAsync(tenant, request, currentUser.DisplayName, token);
    }

    public async Task SavePeriodAsync(AccountingPeriodUpsertDto request, CancellationToken token = default)
    {
        Require("accounts.period.close");
        // Only the date parts are compared, so a one-day period with a later start time is still
        // accepted.
        if (request.EndDate.Date < request.StartDate.Date)
        {
            throw new BusinessRuleException("Period end date must be on or after its start date.");
        }
        var tenant = ResolveTenant(request.ClientTenantId);
        await repository.SavePeriodAsync(tenant, request, currentUser.DisplayName, token);
    }

    public async Task SaveReconciliationAsync(BankReconciliationSaveDto request, CancellationToken token = default)
    {
        Require("accounts.reconcile");
        var tenant = ResolveTenant(request.ClientTenantId);
        await repository.SaveReconciliationAsync(tenant, request, currentUser.DisplayName, token);
    }

    public async Task PaySupplierAsync(SupplierPaymentRequestDto request, CancellationToken token = default)
    {
        Require("accounts.supplier.pay");
        ValidateAmount(request.Amount);
        if (request.OutletId <= 0 || request.SupplierId <= 0 || request.FinancialAccountId <= 0)
        {
            throw new BusinessRuleException("Select an outlet, supplier and payment account.");
        }
        var tenant = ResolveTenant(request.ClientTenantId);
        await repository.PaySupplierAsync(tenant, request, currentUser.DisplayName, token);
    }

    /// <summary>
    /// Negative amounts are allowed; only zero is rejected, along with a missing account or note.
    /// </summary>
    public async Task SetOpeningBalanceAsync(OpeningBalanceRequestDto request, CancellationToken token = default)
    {
        Require("accounts.opening");
        if (request.FinancialAccountId <= 0)
        {
            throw new BusinessRuleException("Select the ledger account for this opening balance.");
        }
        if (request.Amount == 0)
        {
            throw new BusinessRuleException("Opening balance cannot be zero.");
        }
        if (string.IsNullOrWhiteSpace(request.Note))
        {
            throw new BusinessRuleException("Enter the source and approval note for this opening balance.");
        }
        // The note is trimmed before the 300-character limit is applied, so surrounding whitespace
        // does not count toward it.
        request.Note = request.Note.Trim();
        if (request.Note.Length > 300)
        {
            throw new BusinessRuleException("Opening balance source and approval note cannot exceed 300 characters.");
        }
        await repository.SetOpeningBalanceAsync(ResolveTenant(request.ClientTenantId), request, currentUser.DisplayName, token);
    }

    public async Task ImportBankStatementAsync(BankStatementImportDto request, CancellationToken token = default)
    {
        Require("accounts.statement.import");
        // A batch must contain between 1 and 5,000 lines.
        if (request.FinancialAccountId <= 0 || request.Lines.Count == 0)
        {
            throw new BusinessRuleException("Select a bank account and provide statement lines.");
        }
        if (request.Lines.Count > 5_000)
        {
            throw new BusinessRuleException("Import a maximum of 5,000 statement lines per batch.");
        }
        await repository.ImportBankStatementAsync(ResolveTenant(request.ClientTenantId), request, token);
    }

    public Task<FinancialReportDto> GetReportsAsync(int? clientTenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken token = default)
    {
        Require("accounts.view");
        return repository.GetReportsAsync(ResolveTenant(clientTenantId), outletId, fromDate, toDate, token);
    }

    public Task<FinancialGovernanceDto> GetGovernanceAsync(int? clientTenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken token = default)
    {
        Require("accounts.governance");
        return repository.GetGovernanceAsync(ResolveTenant(clientTenantId), outletId, fromDate, toDate, token);
    }

    /// <summary>
    /// Closes a period only when the readiness checks pass. The check comes from the same
    /// governance query used by GetGovernanceAsync, run tenant-wide because outletId is null.
    /// </summary>
    public async Task ClosePeriodGovernedAsync(GovernedPeriodCloseDto request, CancellationToken token = default)
    {
        Require("accounts.period.close");
        if (request.EndDate.Date < request.StartDate.Date)
        {
            throw new BusinessRuleException("Period end date must be on or after its start date.");
        }
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new BusinessRuleException("Period name is required.");
        }
        var tenantId = ResolveTenant(request.ClientTenantId);
        // Readiness is evaluated for exactly the requested start and end dates before any closing
        // write.
        var readiness = await repository.GetGovernanceAsync(tenantId, null, request.StartDate, request.EndDate, token);
        if (!readiness.IsReadyToClose)
        {
            throw new BusinessRuleException("Resolve the financial readiness checks before closing this period.");
        }
        await repository.ClosePeriodGovernedAsync(tenantId, request, currentUser.DisplayName, token);
    }

    /// <summary>
    /// Builds a JSON audit package of the period's reports and up to 1,000 recent journal rows. It
    /// fingerprints the content with SHA-256 and records the export before returning it.
    /// </summary>
    public async Task<FinancialAuditPackageDto> CreateAuditPackageAsync(int? clientTenantId, int? outletId, DateTime fromDate, DateTime toDate, CancellationToken token = default)
    {
        Require("accounts.audit.export");
        if (toDate.Date < fromDate.Date)
        {
            throw new BusinessRuleException("Audit end date must be on or after its start date.");
        }
        var tenantId = ResolveTenant(clientTenantId);
        var report = await repository.GetReportsAsync(tenantId, outletId, fromDate, toDate, token);
        var journals = await repository.GetRecentAsync(tenantId, outletId, fromDate, toDate, 1000, token);
        var createdAt = DateTime.UtcNow;
        // The indented JSON text is both the returned content and the input to the hash, so the
        // hash matches the returned content byte for byte.
        var content = System.Text.Json.JsonSerializer.Serialize(new
        {
            schema = "galdano.finance.audit.v2", tenantId, outletId,
            period = new { fromDate = fromDate.Date, toDate = toDate.Date }, createdAt,
            requestedBy = currentUser.DisplayName, report.TrialBalance, report.ProfitAndLoss,
            report.BalanceSheet, report.CashFlow, report.Receivables, report.OutstandingInvoices,
            report.OutstandingJobsheets, report.Payables, report.JobsheetProfitability, journals
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // SHA-256 of the UTF-8 bytes gives 64 lowercase hex characters. The file name uses the
        // first 8, for example finance-audit-7-20240101-20240131-<8 hex>.json.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        var fileName = $"finance-audit-{tenantId}-{fromDate:yyyyMMdd}-{toDate:yyyyMMdd}-{hash[..8]}.json";
        // Counts rows across seven report collections plus the journal list; the profit-and-loss
        // and balance-sheet sections are not counted.
        var recordCount = report.TrialBalance.Count + report.CashFlow.Count + report.Receivables.Count
            + report.OutstandingInvoices.Count + report.OutstandingJobsheets.Count
            + report.Payables.Count + report.JobsheetProfitability.Count + journals.Count;
        // The export is recorded before the package is returned, so a failure in recording means
        // no package is handed back.
        await repository.RecordAuditExportAsync(tenantId, outletId, fromDate, toDate, fileName, hash,
            recordCount, currentUser.DisplayName, token);
        return new FinancialAuditPackageDto { FileName = fileName, Sha256 = hash, RecordCount = recordCount, Content = content, CreatedAt = createdAt };
    }

    public Task<FinancialControlWorkspaceDto> GetControlsAsync(int? clientTenantId, int? outletId,
        CancellationToken token = default)
    {
        Require("accounts.view");
        return repository.GetControlsAsync(ResolveTenant(clientTenantId), outletId, token);
    }

    public async Task SaveRecurringExpenseAsync(RecurringExpenseDto request, CancellationToken token = default)
    {
        Require("accounts.recurring");
        ValidateAmount(request.Amount);
        if (request.OutletId <= 0 || request.PaymentAccountId <= 0 || request.ExpenseAccountId <= 0
            || string.IsNullOrWhiteSpace(request.Name))
        {
            throw new BusinessRuleException("Complete the recurring expense name, outlet and accounts.");
        }
        await repository.SaveRecurringExpenseAsync(ResolveTenant(request.ClientTenantId), request, token);
    }

    public async Task SaveBudgetAsync(FinancialBudgetDto request, CancellationToken token = default)
    {
        Require("accounts.budget");
        // A zero budget is accepted, and a budget period may start and end on the same date.
        if (request.OutletId <= 0 || request.FinancialAccountId <= 0 || request.BudgetAmount < 0
            || request.PeriodEnd.Date < request.PeriodStart.Date)
        {
            throw new BusinessRuleException("Enter a valid budget scope, period and amount.");
        }
        await repository.SaveBudgetAsync(ResolveTenant(request.ClientTenantId), request, token);
    }

    public async Task AllocateReceivableAsync(ReceivableAllocationDto request, CancellationToken token = default)
    {
        Require("accounts.receivable.allocate");
        ValidateAmount(request.Amount);
        if (request.OutletId <= 0 || request.InvoiceId <= 0)
        {
            throw new BusinessRuleException("Select an outlet and invoice.");
        }
        await repository.AllocateReceivableAsync(ResolveTenant(request.ClientTenantId), request,
            currentUser.DisplayName, token);
    }

    public async Task SaveAccountantIntegrationAsync(AccountantIntegrationDto request, CancellationToken token = default)
    {
        Require("accounts.integration");
        if (string.IsNullOrWhiteSpace(request.Provider) || string.IsNullOrWhiteSpace(request.CompanyName))
        {
            throw new BusinessRuleException("Provider and accounting company name are required.");
        }
        await repository.SaveAccountantIntegrationAsync(ResolveTenant(request.ClientTenantId), request, token);
    }

    public async Task SaveApprovalThresholdAsync(FinancialApprovalThresholdDto request, CancellationToken token = default)
    {
        Require("accounts.threshold.manage");
        // A zero threshold is allowed; with it, every positive amount for that action needs
        // approval, because EnsureApprovalAsync blocks amounts strictly greater than the limit.
        if (string.IsNullOrWhiteSpace(request.ActionCode) || request.ThresholdAmount < 0)
        {
            throw new BusinessRuleException("Enter a valid financial action and threshold.");
        }
        await repository.SaveApprovalThresholdAsync(ResolveTenant(request.ClientTenantId), request, token);
    }

    /// <summary>
    /// Shared positive-amount check used by postings, supplier payments, recurring expenses and
    /// receivable allocations.
    /// </summary>
    private static void ValidateAmount(decimal amount)
    {
        if (amount <= 0)
        {
            throw new BusinessRuleException("Amount must be greater than zero.");
        }
    }

    /// <summary>
    /// Super admins, the OWNER role (matched case-insensitively) and holders of the cash-override
    /// permission pass. It throws UnauthorizedAccessException rather than a business-rule error.
    /// </summary>
    private void RequireCashReconciliation()
    {
        if (currentUser.IsSuperAdmin
            || string.Equals(currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase)
            || currentUser.HasPermission("finance.shift.cash_override"))
        {
            return;
        }
        throw new UnauthorizedAccessException("You do not have permission to reconcile physical cash.");
    }

    /// <summary>
    /// Blocks a financial action when it exceeds the tenant's configured approval
    /// limit, unless the actor is a super admin, an owner or holds an explicit
    /// override. The most specific matching threshold (outlet-scoped before
    /// tenant-wide) decides.
    /// </summary>
    private async Task EnsureApprovalAsync(int tenantId, int? outletId, string actionCode, decimal amount, CancellationToken token)
    {
        // The same three-way bypass as Require, but with the dedicated threshold-override
        // permission.
        if (currentUser.IsSuperAdmin
            || string.Equals(currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase)
            || currentUser.HasPermission("accounts.threshold.override"))
        {
            return;
        }
        // Thresholds are read through the same controls query that GetControlsAsync exposes.
        var controls = await repository.GetControlsAsync(tenantId, outletId, token);
        // A rule matches when it is active, has the same action code, and has either the same
        // outlet or no outlet. Sorting by OutletId.HasValue descending puts outlet rules first.
        // With a null outletId, only rules without an outlet match.
        var rule = controls.ApprovalThresholds
            .Where(x => x.IsActive && x.ActionCode == actionCode
                && (x.OutletId == outletId || x.OutletId is null))
            .OrderByDescending(x => x.OutletId.HasValue)
            .FirstOrDefault();
        // The test is strict, so an amount equal to the limit passes; with no matching active rule
        // nothing is blocked.
        if (rule is not null && amount > rule.ThresholdAmount)
        {
            throw new BusinessRuleException(
                $"Approval required: this transaction exceeds the configured {rule.ThresholdAmount:N2} limit.");
        }
    }

    /// <summary>
    /// Super admins must name a positive client id. Everyone else always gets their own tenant and
    /// the requested value is ignored, so a user cannot reach another tenant by passing its id.
    /// </summary>
    private int ResolveTenant(int? requested)
    {
        if (currentUser.IsSuperAdmin)
        {
            if (!requested.HasValue || requested.Value <= 0)
            {
                throw new BusinessRuleException("Select a client.");
            }
            return requested.Value;
        }
        return currentUser.ClientTenantId
            ?? throw new UnauthorizedAccessException("Client context is required.");
    }

    /// <summary>
    /// Like ResolveTenant, but a super admin may name an outlet instead of a client. An explicit
    /// positive client id wins over the outlet.
    /// </summary>
    private async Task<int> ResolveTenantForOutletAsync(int? requested, int? outletId, CancellationToken token)
    {
        if (!currentUser.IsSuperAdmin)
        {
            return currentUser.ClientTenantId
                ?? throw new UnauthorizedAccessException("Client context is required.");
        }
        if (requested is > 0)
        {
            return requested.Value;
        }
        if (outletId is > 0)
        {
            var outlet = await repository.GetOutletAsync(outletId.Value, token)
                ?? throw new BusinessRuleException("The selected outlet was not found.");
            // An outlet without a positive tenant id falls through to the "Select a client or
            // outlet." error.
            if (outlet.ClientTenantId is > 0)
            {
                return outlet.ClientTenantId.Value;
            }
        }
        throw new BusinessRuleException("Select a client or outlet.");
    }

    /// <summary>
    /// Super admins and the OWNER role (case-insensitive) bypass every permission code. Other users
    /// need the exact code, and every failure produces the same generic message whatever the code
    /// was.
    /// </summary>
    private void Require(string code)
    {
        if (!currentUser.IsSuperAdmin
            && !string.Equals(currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase)
            && !currentUser.HasPermission(code))
        {
            throw new UnauthorizedAccessException("You do not have permission to manage financial accounts.");
        }
    }
}

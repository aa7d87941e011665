/*
 * Tests the financial account service: summaries, transfer and payroll approval limits, opening
 * balances, journals, saving accounts, cash counts, reversals and the governed period close.
 * GetControlsAsync returns the shared _controls object. Thresholds added through Threshold
 * therefore apply to every service built later in the same test. Outlet lookups return a tenant 1
 * outlet with the requested id. Owner builds a tenant 1 owner, and Manager builds a tenant 1
 * manager who holds only the listed permissions.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Finance;

public class FinancialAccountServiceTests
{
    private readonly Fake<IFinancialAccountRepository> _repository = Fake<IFinancialAccountRepository>.Create();
    private readonly TestWork _work = new();
    /// <summary>
    /// Collects the approval thresholds for one test. xUnit builds a new class instance per test,
    /// so each test starts with no thresholds.
    /// </summary>
    private readonly FinancialControlWorkspaceDto _controls = new();

    public FinancialAccountServiceTests()
    {
        _repository.On["GetControlsAsync"] = _ => _controls;
        _repository.On["GetOutletAsync"] = args => new Outlet { Id = (int)args[0]!, ClientTenantId = 1, Name = "Main" };
    }

    private FinancialAccountService Service(TestUser user) =>
        new(_repository.Object, user, _work.UnitOfWork.Object, _work.Recorder.Object, _work.Guard.Object);

    private static TestUser Owner() => new() { RoleCode = "OWNER", DisplayName = "Owner", ClientTenantId = 1 };

    private static TestUser Manager(params string[] permissions) =>
        new() { RoleCode = "MANAGER", DisplayName = "Mira", ClientTenantId = 1, Permissions = [.. permissions] };

    /// <summary>
    /// Leaving out outletId makes the threshold tenant-wide. Every threshold added here is active.
    /// </summary>
    private void Threshold(string action, decimal amount, int? outletId = null) =>
        _controls.ApprovalThresholds.Add(new FinancialApprovalThresholdDto { ActionCode = action, ThresholdAmount = amount, OutletId = outletId, IsActive = true });

    [Fact]
    public async Task Summary_adds_balances_per_account_code_and_nets_income_against_expense()
    {
        _repository.On["GetAccountsAsync"] = _ => new List<FinancialAccount>
        {
            new() { Id = 1, OutletId = 3, Code = "CASH", AccountType = "Asset" },
            new() { Id = 2, OutletId = 4, Code = "CASH", AccountType = "Asset" },
            new() { Id = 3, Code = "SALES_REVENUE", AccountType = "Income" },
            new() { Id = 4, Code = "REPAIR_REVENUE", AccountType = "Income" },
            new() { Id = 5, Code = "OPERATING_EXPENSE", AccountType = "Expense" },
            new() { Id = 6, Code = "BANK", AccountType = "Asset" }
        };
        // Account 6 (BANK) has no balance entry, so it counts as zero.
        _repository.On["GetAccountBalancesAsync"] = _ => new Dictionary<int, decimal> { [1] = 100m, [2] = 50m, [3] = 12000m, [4] = 300m, [5] = 4500m };

        // The first argument, 99, is not the tenant: accounts are still ensured for the user's
        // tenant 1.
        var summary = await Service(Manager("accounts.view")).GetSummaryAsync(99, null, null, null);

        Assert.Equal(1, (int)_repository.CallsTo("EnsureTenantAccountsAsync").Single()[0]!);
        // The two CASH accounts add up across outlets: 100 + 50 = 150.
        Assert.Equal(150m, summary.CashBalance);
        Assert.Equal(0m, summary.BankBalance);
        Assert.Equal(4500m, summary.OperatingExpenses);
        // Income of 12000 + 300, less the expense of 4500, gives 7800.
        Assert.Equal(7800m, summary.NetOperatingResult);
        // An account with no outlet is labelled Business-wide.
        Assert.Equal("Business-wide", summary.Accounts.Single(x => x.Id == 3).OutletName);
    }

    [Fact]
    public async Task Transfers_are_blocked_above_the_tenant_wide_limit_unless_the_actor_may_bypass_it()
    {
        Threshold("accounts.transfer", 1000m);
        Threshold("accounts.transfer", 100m, outletId: 3);
        // The request names no outlet, and the test expects the tenant-wide limit of 1000, not
        // outlet 3's limit of 100, to govern it.
        var transfer = new FinancialTransferRequestDto { FromAccountId = 1, ToAccountId = 2, Amount = 1000m };

        // Exactly 1000 is allowed. 1000.01 is over the limit, and the error message shows the
        // limit as 1,000.00.
        await Service(Manager("accounts.transfer")).PostTransferAsync(transfer);
        transfer.Amount = 1000.01m;
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service(Manager("accounts.transfer")).PostTransferAsync(transfer));
        Assert.Contains("1,000.00", error.Message);
        // The threshold override permission lets the same over-limit transfer through, and so does
        // being the owner. Together with the first transfer, that makes three posts.
        await Service(Manager("accounts.transfer", "accounts.threshold.override")).PostTransferAsync(transfer);
        await Service(Owner()).PostTransferAsync(transfer);

        Assert.Equal(3, _repository.CallsTo("PostTransferAsync").Count());
        // A zero amount is refused even for the owner.
        transfer.Amount = 0m;
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service(Owner()).PostTransferAsync(transfer));
    }

    [Fact]
    public async Task Payroll_withholds_the_larger_deduction_and_the_outlet_limit_wins_over_the_tenant_limit()
    {
        Threshold("accounts.payroll", 1000m);
        Threshold("accounts.payroll", 5000m, outletId: 3);
        // At outlet 3, the outlet limit of 5000 takes the place of the tenant limit of 1000, so a
        // gross of 3000 passes.
        var payroll = new FinancialOperationCreateDto
        {
            OperationType = "Payroll", OutletId = 3, PaymentAccountId = 1, CounterAccountId = 2, Category = "SALARY",
            StaffUserId = 7, GrossAmount = 3000m, DeductionAmount = 500m, TdsAmount = 300m, ProfessionalTaxAmount = 200m, EmployeeContributionAmount = 100m
        };
        var service = Service(Manager("accounts.payroll"));

        await service.PostStructuredOperationAsync(payroll);
        // The statutory parts add up to 300 + 200 + 100 = 600, which exceeds the stated 500, so
        // 600 is withheld.
        Assert.Equal(600m, ((FinancialOperationCreateDto)_repository.CallsTo("PostStructuredOperationAsync").Single()[1]!).DeductionAmount);

        // At outlet 4 only the tenant-wide limit of 1000 applies, and 3000 is over it.
        payroll.OutletId = 4;
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.PostStructuredOperationAsync(payroll));
        // A gross of 600 with 600 withheld is refused.
        payroll.OutletId = 3; payroll.GrossAmount = 600m;
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.PostStructuredOperationAsync(payroll));
        // Without an employee, the payroll is refused with this exact message. Only the first
        // payroll was ever posted.
        payroll.GrossAmount = 3000m; payroll.StaffUserId = null;
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => service.PostStructuredOperationAsync(payroll));
        Assert.Equal("Select an employee.", error.Message);
        Assert.Single(_repository.CallsTo("PostStructuredOperationAsync"));

        // A manager who holds only the payroll permission may not post a MoneyIn operation.
        payroll.OperationType = "MoneyIn";
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.PostStructuredOperationAsync(payroll));
    }

    [Fact]
    public async Task Opening_balances_and_manual_journals_need_an_amount_and_an_explanation()
    {
        var service = Service(Manager("accounts.opening", "accounts.journal"));
        var opening = new OpeningBalanceRequestDto { FinancialAccountId = 5, Amount = 0m, Note = "Migrated from ledger book" };

        // A zero amount is refused, while the negative amount below is accepted.
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.SetOpeningBalanceAsync(opening));
        opening.Amount = -250m;
        // The note is 300 characters plus padding. The service trims the request's note in place,
        // so the request itself ends at 300. One more character is then refused.
        opening.Note = "  " + new string('n', 300) + "  ";
        await service.SetOpeningBalanceAsync(opening);
        Assert.Equal(300, opening.Note.Length);
        opening.Note += "n";
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.SetOpeningBalanceAsync(opening));
        Assert.Single(_repository.CallsTo("SetOpeningBalanceAsync"));

        // A blank description is refused before anything is posted.
        var journal = new ManualJournalRequestDto { DebitAccountId = 1, CreditAccountId = 2, Amount = 10m, Description = " " };
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.PostManualJournalAsync(journal));
        Assert.Empty(_repository.CallsTo("PostManualJournalAsync"));
    }

    [Fact]
    public async Task Saving_an_account_keeps_its_code_and_never_edits_a_system_account()
    {
        var petty = new FinancialAccount { Id = 4, ClientTenantId = 1, OutletId = 3, Code = "PETTY", Name = "Petty cash", AccountType = "Asset" };
        _repository.On["GetByIdAsync"] = _ => petty;
        var service = Service(Manager("accounts.manage"));
        // The request tries to change the stored code PETTY to OTHER, which is refused.
        var request = new FinancialAccountUpsertDto { Id = 4, OutletId = 3, Code = "OTHER", Name = "Petty", AccountType = "Asset", CurrencyCode = "inr" };

        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => service.SaveAsync(request));
        Assert.Contains("permanent", error.Message);

        // The same code with different case and padding is accepted and normalised to PETTY. The
        // currency is upper-cased.
        request.Code = " petty ";
        var saved = await service.SaveAsync(request);
        Assert.Equal(("PETTY", "INR"), (saved.Code, saved.CurrencyCode));
        // The stored entity itself is the one updated.
        Assert.Same(petty, _repository.CallsTo("Update").Single()[0]);

        // A system account cannot be saved at all.
        petty.IsSystem = true;
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.SaveAsync(request));

        // A new Asset account saved without a code gets BANK- followed by eight hex digits. Its
        // audit snapshot has no before state.
        var created = await service.SaveAsync(new FinancialAccountUpsertDto { OutletId = 3, Name = "HDFC", AccountType = "Asset", CurrencyCode = "INR" });
        Assert.Matches("^BANK-[0-9a-f]{8}$", created.Code);
        var snapshot = (OutletAccountSnapshotDto)_work.Recorder.CallsTo("RecordAsync").Last()[3]!;
        Assert.Null(snapshot.Before);
        // Each of the two refused saves on the existing account rolls back.
        Assert.Equal(2, _work.UnitOfWork.CallsTo("RollbackTransactionAsync").Count());
    }

    [Fact]
    public async Task Cash_count_needs_the_override_permission_a_reason_and_rounds_the_count()
    {
        // The count of 10.005 is posted as 10.01, so the midpoint rounds up rather than to the
        // even 10.00.
        var count = new CashCountReconciliationRequestDto { OutletId = 3, CashAccountId = 1, CountedAmount = 10.005m, Reason = "short", OperationId = Guid.NewGuid() };

        // accounts.manage is not enough: the cash override permission is required.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Service(Manager("accounts.manage")).ReconcileCashCountAsync(count));
        var service = Service(Manager("finance.shift.cash_override"));
        // The reason "short" is refused. The padded reason below is accepted and trimmed.
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.ReconcileCashCountAsync(count));

        count.Reason = "  Counted after close  ";
        await service.ReconcileCashCountAsync(count);
        var posted = (CashCountReconciliationRequestDto)_repository.CallsTo("ReconcileCashCountAsync").Single()[1]!;
        // A missing reference number is posted as an empty string.
        Assert.Equal((10.01m, "Counted after close", string.Empty), (posted.CountedAmount, posted.Reason, posted.ReferenceNumber));
    }

    [Fact]
    public async Task A_super_admin_reverses_an_operation_in_the_client_named_and_others_in_their_own()
    {
        // A super admin with no tenant of their own.
        var admin = new TestUser { IsSuperAdmin = true, DisplayName = "Admin" };

        // The admin acts in tenant 7 as named. The manager's tenant 7 is ignored in favour of
        // their own tenant 1. The reason is trimmed in both calls.
        await Service(admin).ReverseStructuredOperationAsync(5, " Posted twice ", clientTenantId: 7);
        await Service(Manager("accounts.operation.reverse")).ReverseStructuredOperationAsync(6, "Wrong outlet", clientTenantId: 7);

        Assert.Equal([(7, 5L, "Posted twice"), (1, 6L, "Wrong outlet")],
            _repository.CallsTo("ReverseStructuredOperationAsync").Select(call => ((int)call[0]!, (long)call[1]!, (string)call[2]!)));
    }

    [Fact]
    public async Task Governed_close_is_blocked_only_by_critical_readiness_checks()
    {
        // A failing Warning check does not block the close; only the failing Critical check does.
        var governance = new FinancialGovernanceDto
        {
            Checks = [new() { Code = "digital-routing", IsReady = false, Severity = "Warning" }, new() { Code = "balanced-ledger", IsReady = false, Severity = "Critical" }]
        };
        _repository.On["GetGovernanceAsync"] = _ => governance;
        var close = new GovernedPeriodCloseDto { Name = "March", StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 3, 31) };
        var service = Service(Owner());

        await Assert.ThrowsAsync<BusinessRuleException>(() => service.ClosePeriodGovernedAsync(close));
        Assert.Empty(_repository.CallsTo("ClosePeriodGovernedAsync"));

        governance.Checks[1].IsReady = true;
        await service.ClosePeriodGovernedAsync(close);
        // Governance is read with a null second argument, and the very same close request object
        // reaches the repository.
        Assert.Null(_repository.CallsTo("GetGovernanceAsync").Last()[1]);
        Assert.Same(close, _repository.CallsTo("ClosePeriodGovernedAsync").Single()[1]);
    }
}

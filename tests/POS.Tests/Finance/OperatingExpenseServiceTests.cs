/*
 * Tests OperatingExpenseService with two outlets of tenant 1, a cash account 11 at outlet 3, and
 * expense 20, which has no financial operation id. New expenses are posted through the account
 * repository as money-out operations and read back by operation key. Expenses that have no
 * financial operation are edited or soft-deleted directly, and each change is recorded as a
 * before/after snapshot.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Finance;

public class OperatingExpenseServiceTests
{
    private readonly Fake<IOperatingExpenseRepository> _repository = Fake<IOperatingExpenseRepository>.Create();
    private readonly Fake<IFinancialAccountRepository> _accounts = Fake<IFinancialAccountRepository>.Create();
    private readonly TestWork _work = new();
    /// <summary>
    /// Two outlets let the tests check moves between outlets and the joined outlet names of a
    /// shared expense.
    /// </summary>
    private readonly List<Outlet> _outlets = [new() { Id = 3, ClientTenantId = 1, Name = "Main" }, new() { Id = 7, ClientTenantId = 1, Name = "Mall" }];
    /// <summary>
    /// Tests change Code to check which account kinds can pay an expense.
    /// </summary>
    private readonly FinancialAccount _cash = new() { Id = 11, ClientTenantId = 1, OutletId = 3, Code = "CASH", AccountType = "Asset", IsActive = true };
    /// <summary>
    /// No FinancialOperationId, so the service edits this expense itself. OutletIdsCsv wraps the
    /// outlet ids in commas.
    /// </summary>
    private readonly OperatingExpense _legacy = new()
    {
        Id = 20, ClientTenantId = 1, OutletId = 3, OutletIdsCsv = ",3,", Category = "Rent", Description = "May rent", Amount = 900m, PaymentMethod = "Cash"
    };

    public OperatingExpenseServiceTests()
    {
        _repository.On["GetOutletsAsync"] = _ => _outlets;
        // Looks the outlet up by its first argument and gives null for an unknown id.
        _repository.On["GetOutletAsync"] = args => _outlets.SingleOrDefault(x => x.Id == (int)args[0]!);
        _repository.On["GetByIdAsync"] = _ => _legacy;
        _accounts.On["GetByIdAsync"] = _ => _cash;
    }

    private OperatingExpenseService Service() => new(_repository.Object, _accounts.Object,
        new TestUser { RoleCode = "OWNER", DisplayName = "Owner", ClientTenantId = 1 }, _work.UnitOfWork.Object, _work.Recorder.Object, _work.Guard.Object);

    /// <summary>
    /// Amount 1000 plus tax 180, a lower-case category, and a padded description and vendor let the
    /// tests see trimming and the purpose code.
    /// </summary>
    private static OperatingExpenseUpsertDto NewExpense() => new()
    {
        OperationId = Guid.NewGuid(), OutletId = 3, PaymentAccountId = 11, Category = "rent", Description = " June rent ",
        Notes = "paid early", VendorName = " Landlord ", Amount = 1000m, TaxAmount = 180m, ExpenseDate = new DateTime(2026, 6, 1)
    };

    [Fact]
    public async Task New_expense_is_posted_as_a_money_out_operation_under_its_purpose_code()
    {
        var request = NewExpense();
        // Stands for the expense that the posting creates. The service reads it back by key
        // instead of calling AddAsync.
        _repository.On["GetByFinancialOperationKeyAsync"] = _ => new OperatingExpense { Id = 31, OutletId = 3, Category = "Rent", FinancialOperationId = 8 };

        var dto = await Service().SaveAsync(request);

        var call = _accounts.CallsTo("PostStructuredOperationAsync").Single();
        var operation = (FinancialOperationCreateDto)call[1]!;
        Assert.Equal(1, (int)call[0]!);
        // Gross is 1000 + 180 = 1180, and the category "rent" becomes the purpose code RENT.
        Assert.Equal(("MoneyOut", "RENT", 1180m, 180m, "InputGST"), (operation.OperationType, operation.Category, operation.GrossAmount, operation.GstAmount, operation.TaxTreatment));
        // The note joins the trimmed description and the notes with " | ".
        Assert.Equal((11, request.OperationId, "Landlord", "June rent | paid early"), (operation.PaymentAccountId, operation.OperationId, operation.PartyName, operation.Note));
        Assert.Equal(request.OperationId, (Guid)_repository.CallsTo("GetByFinancialOperationKeyAsync").Single()[0]!);
        Assert.Equal((31, "Main", false), (dto.Id, dto.OutletName, dto.IsShared));
        Assert.Empty(_repository.CallsTo("AddAsync"));
    }

    [Fact]
    public async Task New_expense_needs_one_outlet_its_cash_or_bank_account_and_a_known_purpose()
    {
        var request = NewExpense();
        request.OutletIds = [3, 7];
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveAsync(request));
        Assert.Contains("one outlet", error.Message);

        request.OutletIds = [3];
        // A RECEIVABLE account is refused, while BANK gets past this check and fails only on the
        // unsupported category.
        _cash.Code = "RECEIVABLE";
        error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveAsync(request));
        Assert.Contains("cash or bank account", error.Message);

        _cash.Code = "BANK";
        request.Category = "Gifts";
        error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveAsync(request));
        Assert.Contains("not supported", error.Message);
        Assert.Empty(_accounts.CallsTo("PostStructuredOperationAsync"));
    }

    [Fact]
    public async Task Editing_a_report_expense_keeps_it_to_one_outlet_and_leaves_accounts_expenses_alone()
    {
        var edit = NewExpense();
        // With OutletId null, the outlet comes from OutletIds.
        edit.Id = 20; edit.OutletId = null; edit.OutletIds = [7];

        var dto = await Service().SaveAsync(edit);
        // The expense moves to outlet 7, its CSV is rebuilt and it takes the amount from the
        // request.
        Assert.Equal((7, ",7,", 1000m, "Mall"), (_legacy.OutletId, _legacy.OutletIdsCsv, _legacy.Amount, dto.OutletName));
        var snapshot = (OutletLegacyExpenseSnapshotDto)_work.Recorder.CallsTo("RecordAsync").Single()[3]!;
        Assert.Equal((3, 7), (snapshot.Before.OutletId, snapshot.After.OutletId));

        edit.OutletIds = [3, 7];
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveAsync(edit));
        Assert.Contains("Shared expense corrections", error.Message);

        // This expense has FinancialOperationId 8, so both edit and delete are refused.
        _repository.On["GetByIdAsync"] = _ => new OperatingExpense { Id = 21, ClientTenantId = 1, OutletId = 3, OutletIdsCsv = ",3,", FinancialOperationId = 8 };
        error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveAsync(edit));
        Assert.Contains("managed by Accounts", error.Message);
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().DeleteAsync(21));
        // Only the first, accepted edit reached Update.
        Assert.Single(_repository.CallsTo("Update"));
    }

    [Fact]
    public async Task Delete_marks_the_expense_deleted_and_records_the_change()
    {
        await Service().DeleteAsync(20);

        Assert.True(_legacy.IsDeleted);
        Assert.Same(_legacy, _repository.CallsTo("Update").Single()[0]);
        var snapshot = (OutletLegacyExpenseSnapshotDto)_work.Recorder.CallsTo("RecordAsync").Single()[3]!;
        Assert.Equal((false, true), (snapshot.Before.IsDeleted, snapshot.After.IsDeleted));
    }

    [Fact]
    public async Task List_clamps_paging_to_the_last_page_and_summarises_every_filtered_expense()
    {
        // Id and Amount both equal i, and each expense carries 1 in tax. Even ids are Rent and odd
        // ids are Utilities, and only id 1 is shared by outlets 3 and 7.
        var expenses = Enumerable.Range(1, 23).Select(i => new OperatingExpense
        {
            Id = i, OutletIdsCsv = i == 1 ? ",3,7," : ",3,", Category = i % 2 == 0 ? "Rent" : "Utilities", Amount = i, TaxAmount = 1m
        }).ToList();
        _repository.On["GetAsync"] = _ => expenses;
        _repository.On["PendingSharedCorrectionsAsync"] = _ => 2;

        // A page size of 0 becomes 10. Page 9 is then clamped to page 3, the last page for 23
        // items.
        var result = await Service().GetAsync(new OperatingExpenseFilterDto { PageNumber = 9, PageSize = 0 });

        Assert.Equal((10, 3, 3, 23, 2), (result.PageSize, result.PageNumber, result.TotalPages, result.TotalCount, result.PendingSharedCorrections));
        Assert.Equal(new[] { 21, 22, 23 }, result.Expenses.Select(x => x.Id));
        // Amounts 1 to 23 sum to 276, and 23 × 1 gives the tax, making 299 in all.
        Assert.Equal((276m, 23m, 299m), (result.Summary.Amount, result.Summary.TaxAmount, result.Summary.TotalAmount));
        // Utilities, at 144 from the twelve odd ids, comes before Rent at 132.
        Assert.Equal(new[] { "Utilities", "Rent" }, result.Summary.Categories.Select(x => x.Category));
        Assert.Equal(144m, result.Summary.Categories[0].Amount);

        var first = await Service().GetAsync(new OperatingExpenseFilterDto { PageNumber = 1, PageSize = 5 });
        Assert.True(first.Expenses[0].IsShared);
        // A shared expense shows the names of all its outlets, joined with ", ".
        Assert.Equal("Main, Mall", first.Expenses[0].OutletName);
    }
}

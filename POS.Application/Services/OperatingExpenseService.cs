/*
 * Reads, creates, edits and soft-deletes operating expenses, and returns them with outlet names
 * resolved from the repository's outlet list. A new expense (Id 0) is not inserted here: it is
 * posted as a MoneyOut financial operation, and the reporting row for it is then loaded by
 * operation id. Existing rows tied to a financial operation are refused for edit and delete. Other
 * rows are changed in place, and a before/after scalar snapshot goes to the optional recorder
 * after saving. Both write paths run through OutletOperationTransaction.RunAsync and pass
 * EnsureExpenseAuthorityAsync. Outlet membership is kept as a comma-wrapped CSV, plus OutletId
 * when exactly one outlet is set.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Constants;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class OperatingExpenseService : IOperatingExpenseService
{
    private readonly IOperatingExpenseRepository _repository;
    private readonly IFinancialAccountRepository _financialAccounts;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Optional: when null, edits and deletes save without recording a snapshot.
    /// </summary>
    private readonly IOfflineOperationRecorder? _recorder;
    /// <summary>
    /// Optional: when null, EnsureExpenseAuthorityAsync stops after its shared-expense check and
    /// asks no per-outlet question.
    /// </summary>
    private readonly IOutletOperationalModeGuard? _operationalGuard;

    public OperatingExpenseService(
        IOperatingExpenseRepository repository,
        IFinancialAccountRepository financialAccounts,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork,
        IOfflineOperationRecorder? recorder = null,
        IOutletOperationalModeGuard? operationalGuard = null)
    {
        _repository = repository;
        _financialAccounts = financialAccounts;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
        _recorder = recorder;
        _operationalGuard = operationalGuard;
    }

    public async Task<OperatingExpenseListResultDto> GetAsync(
        OperatingExpenseFilterDto filter,
        CancellationToken cancellationToken = default)
    {
        // Every filtered expense is loaded, so paging happens in memory below and the summary
        // covers all matches, not just the returned page.
        var expenses = await _repository.GetAsync(filter, cancellationToken);
        var outlets = await _repository.GetOutletsAsync(cancellationToken);
        // ToDictionary throws if two outlets share an Id.
        var outletLookup = outlets.ToDictionary(outlet => outlet.Id, outlet => outlet.Name);

        // A page size of 0 or less becomes 10, then the result is clamped to 5..5000. For example,
        // 3 becomes 5 and 10000 becomes 5000.
        var pageSize = Math.Clamp(filter.PageSize <= 0 ? 10 : filter.PageSize, 5, 5000);
        var totalCount = expenses.Count;
        // For 23 rows at size 10, this gives 3 pages. An empty result still reports 1 page, so the
        // page clamp below has a valid upper bound.
        var totalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (decimal)pageSize));
        // An out-of-range page is pulled back instead of failing. Asking for page 7 of 3 returns
        // page 3, which skips 20 rows and yields the last 3.
        var pageNumber = Math.Clamp(filter.PageNumber <= 0 ? 1 : filter.PageNumber, 1, totalPages);

        return new OperatingExpenseListResultDto
        {
            Expenses = expenses
                .Skip((pageNumber - 1) * pageSize)
                .Take(pageSize)
                .Select(expense => ToDto(expense, outletLookup))
                .ToList(),
            Summary = BuildSummary(expenses),
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalPages = totalPages,
            PendingSharedCorrections = await _repository.PendingSharedCorrectionsAsync(cancellationToken)
        };
    }

    public async Task<OperatingExpenseDto?> GetByIdAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        var expense = await _repository.GetByIdAsync(id, cancellationToken);
        if (expense is null)
        {
            return null;
        }

        var outlets = await _repository.GetOutletsAsync(cancellationToken);
        var outletLookup = outlets.ToDictionary(outlet => outlet.Id, outlet => outlet.Name);
        return ToDto(expense, outletLookup);
    }

    public Task<OperatingExpenseDto> SaveAsync(
        OperatingExpenseUpsertDto request,
        CancellationToken cancellationToken = default) =>
        OutletOperationTransaction.RunAsync(_unitOfWork,
            () => SaveCoreAsync(request, cancellationToken), cancellationToken);

    /// <summary>
    /// Id 0 means create, which takes the account-managed path. Any other Id edits an existing
    /// legacy row.
    /// </summary>
    private async Task<OperatingExpenseDto> SaveCoreAsync(OperatingExpenseUpsertDto request, CancellationToken cancellationToken)
    {
        Validate(request);

        if (request.Id == 0)
        {
            return await PostAccountManagedExpenseAsync(request, cancellationToken);
        }

        var now = DateTime.UtcNow;

        var expense = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new BusinessRuleException("Operating expense was not found.");

        // The snapshot is taken before any field changes. Authority is checked here against the
        // stored outlets and again after the update against the new ones, so both the old and the
        // new outlets must allow the write.
        var before = OutletSnapshotScalars.Copy(expense);
        await EnsureExpenseAuthorityAsync(before, cancellationToken);

        if (expense.FinancialOperationId is not null)
        {
            throw new BusinessRuleException("This expense is managed by Accounts. Reverse or correct it from the Accounts operation history.");
        }

        // This merges the list with the single OutletId, drops non-positive ids, and removes
        // duplicates in ascending order. For example, OutletIds [5,3] plus OutletId 3 gives [3,5].
        var requestedOutletIds = request.OutletIds
            .Concat(request.OutletId is > 0 ? [request.OutletId.Value] : Array.Empty<int>())
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

        if (requestedOutletIds.Count > 0)
        {
            foreach (var id in requestedOutletIds)
            {
                var outlet = await _repository.GetOutletAsync(id, cancellationToken)
                    ?? throw new BusinessRuleException("One of the selected outlets was not found.");
                // The tenant match is enforced only for non-super-admins who have a tenant id. A
                // user without one skips this check.
                if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId.HasValue &&
                    outlet.ClientTenantId != _currentUser.ClientTenantId)
                {
                    throw new BusinessRuleException("One of the selected outlets does not belong to your client account.");
                }
                // This fills the tenant only when the expense has none, taking it from the lowest
                // selected outlet id.
                expense.ClientTenantId ??= outlet.ClientTenantId;
            }

            // With more than one outlet, OutletId becomes null and the CSV holds several ids. The
            // second authority check then treats the row as shared and rejects the save.
            expense.OutletId = requestedOutletIds.Count == 1 ? requestedOutletIds[0] : null;
            expense.OutletIdsCsv = ToOutletCsv(requestedOutletIds);
        }
        else
        {
            expense.OutletId = null;
            expense.OutletIdsCsv = string.Empty;
        }

        // A default date falls back to the current UTC time. The create path uses DateTime.Today
        // instead.
        expense.ExpenseDate = request.ExpenseDate == default
            ? DateTime.UtcNow
            : request.ExpenseDate;
        expense.Category = NormalizeCategory(request.Category);
        expense.Description = request.Description.Trim();
        expense.VendorName = request.VendorName.Trim();
        expense.PaymentMethod = string.IsNullOrWhiteSpace(request.PaymentMethod)
            ? "Cash"
            : request.PaymentMethod.Trim();
        // decimal Math.Round uses banker's rounding, so 1.005 becomes 1.00 and 1.015 becomes 1.02.
        expense.Amount = Math.Round(request.Amount, 2);
        expense.TaxAmount = Math.Round(request.TaxAmount, 2);
        expense.ReferenceNumber = request.ReferenceNumber.Trim();
        expense.Notes = request.Notes.Trim();
        expense.IsRecurring = request.IsRecurring;
        expense.UpdatedAt = now;

        await EnsureExpenseAuthorityAsync(expense, cancellationToken);
        _repository.Update(expense);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // The snapshot is recorded only after SaveChangesAsync succeeds, keyed by the expense's
        // SyncId.
        if (_recorder is not null)
        {
            await _recorder.RecordAsync("LegacyExpense", "Snapshot", expense.SyncId.ToString(),
                new OutletLegacyExpenseSnapshotDto
                {
                    Before = before,
                    After = OutletSnapshotScalars.Copy(expense)
                }, cancellationToken);
        }

        var outlets = await _repository.GetOutletsAsync(cancellationToken);
        var outletLookup = outlets.ToDictionary(outlet => outlet.Id, outlet => outlet.Name);
        return ToDto(expense, outletLookup);
    }

    private async Task<OperatingExpenseDto> PostAccountManagedExpenseAsync(
        OperatingExpenseUpsertDto request,
        CancellationToken cancellationToken)
    {
        // Unlike the edit path, the ids are not sorted, because exactly one must remain.
        var outletIds = request.OutletIds
            .Concat(request.OutletId is > 0 ? [request.OutletId.Value] : Array.Empty<int>())
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (outletIds.Count != 1)
        {
            throw new BusinessRuleException("Select one outlet for an account-managed expense.");
        }
        var outlet = await _repository.GetOutletAsync(outletIds[0], cancellationToken)
            ?? throw new BusinessRuleException("The selected outlet was not found.");
        if (outlet.ClientTenantId is null)
        {
            throw new BusinessRuleException("The selected outlet is not linked to a client account.");
        }
        var tenantId = outlet.ClientTenantId.Value;
        // Here a non-super-admin with no tenant id always fails, because null never equals
        // tenantId.
        if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId != tenantId)
        {
            throw new BusinessRuleException("The selected outlet does not belong to your client account.");
        }

        // This runs before the account lookup, for the outlet's tenant.
        await _financialAccounts.EnsureTenantAccountsAsync(tenantId, cancellationToken);
        var paymentAccount = await _financialAccounts.GetByIdAsync(request.PaymentAccountId, cancellationToken);
        // The payment account must belong to this tenant and outlet, be active, be an Asset
        // account, and have code CASH or BANK.
        if (paymentAccount is null || paymentAccount.ClientTenantId != tenantId ||
            paymentAccount.OutletId != outlet.Id || !paymentAccount.IsActive ||
            paymentAccount.AccountType != "Asset" ||
            paymentAccount.Code is not ("CASH" or "BANK"))
        {
            throw new BusinessRuleException("Select an active cash or bank account belonging to the selected outlet.");
        }

        // Validate has already checked the category against the same catalog's codes and report
        // categories. The stored category is the purpose's Code, even when the request named its
        // ReportCategory.
        var purpose = ExpensePurposeCatalog.All.FirstOrDefault(x =>
            x.Code.Equals(request.Category.Trim(), StringComparison.OrdinalIgnoreCase) ||
            x.ReportCategory.Equals(request.Category.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new BusinessRuleException("Selected expense purpose is not supported.");
        var operationId = request.OperationId;
        // Blank parts are skipped. "Fuel" with empty notes gives "Fuel", and "Fuel" with "paid
        // late" gives "Fuel | paid late".
        var note = string.Join(" | ", new[] { request.Description.Trim(), request.Notes.Trim() }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        var occurredAt = request.ExpenseDate == default ? DateTime.Today : request.ExpenseDate;
        // Amount 100 with tax 15 posts gross 115, GST 15 and treatment InputGST. Zero tax posts
        // treatment None.
        await _financialAccounts.PostStructuredOperationAsync(tenantId, new FinancialOperationCreateDto
        {
            ClientTenantId = tenantId,
            OutletId = outlet.Id,
            OperationType = "MoneyOut",
            Category = purpose.Code,
            PartyName = request.VendorName.Trim(),
            GrossAmount = Math.Round(request.Amount + request.TaxAmount, 2),
            GstAmount = Math.Round(request.TaxAmount, 2),
            TaxTreatment = request.TaxAmount > 0 ? "InputGST" : "None",
            PaymentAccountId = paymentAccount.Id,
            OccurredAt = occurredAt,
            ReferenceNumber = request.ReferenceNumber.Trim(),
            Note = note,
            OperationId = operationId
        }, _currentUser.DisplayName, cancellationToken);

        // The reporting row is looked up by the caller-supplied OperationId passed into the
        // posting above.
        var expense = await _repository.GetByFinancialOperationKeyAsync(operationId, cancellationToken)
            ?? throw new BusinessRuleException(
                "The expense posted successfully but its reporting record could not be loaded. Refresh the page to see it.");
        var outlets = await _repository.GetOutletsAsync(cancellationToken);
        return ToDto(expense, outlets.ToDictionary(x => x.Id, x => x.Name));
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default) =>
        OutletOperationTransaction.RunAsync(_unitOfWork,
            () => DeleteCoreAsync(id, cancellationToken), cancellationToken);

    /// <summary>
    /// Deletion is a soft delete: the row stays, flagged IsDeleted, with a before/after snapshot
    /// like an edit.
    /// </summary>
    private async Task DeleteCoreAsync(int id, CancellationToken cancellationToken)
    {
        var expense = await _repository.GetByIdAsync(id, cancellationToken)
            ?? throw new BusinessRuleException("Operating expense was not found.");
        var before = OutletSnapshotScalars.Copy(expense);
        await EnsureExpenseAuthorityAsync(before, cancellationToken);
        if (expense.FinancialOperationId is not null)
        {
            throw new BusinessRuleException("This expense is managed by Accounts. Reverse it from the Accounts operation history.");
        }

        expense.IsDeleted = true;
        expense.UpdatedAt = DateTime.UtcNow;

        _repository.Update(expense);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        if (_recorder is not null)
        {
            await _recorder.RecordAsync("LegacyExpense", "Snapshot", expense.SyncId.ToString(),
                new OutletLegacyExpenseSnapshotDto
                {
                    Before = before,
                    After = OutletSnapshotScalars.Copy(expense)
                }, cancellationToken);
        }
    }

    /// <summary>
    /// This is called with either the pre-change snapshot or the modified entity. It throws on the
    /// first outlet the guard refuses.
    /// </summary>
    private async Task EnsureExpenseAuthorityAsync(OperatingExpense expense, CancellationToken ct)
    {
        // A row with no single outlet and several CSV outlets counts as shared and is always
        // refused here, whether or not a guard exists.
        if (expense.OutletId is null && ParseOutletIds(expense).Count > 1)
        {
            throw new BusinessRuleException(
                "Use Shared expense corrections online. Each outlet must accept its own ledger adjustment.");
        }
        if (_operationalGuard is null)
        {
            return;
        }

        // This collects CSV ids and OutletId together, ignoring unparsable or non-positive
        // entries.
        var outletIds = expense.OutletIdsCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out var value) ? value : 0)
            .Append(expense.OutletId.GetValueOrDefault())
            .Where(x => x > 0)
            .Distinct()
            .ToList();
        // A business-wide row with no outlets is checked against every outlet of its tenant, or
        // against every outlet when the tenant is null.
        if (outletIds.Count == 0)
        {
            outletIds = (await _repository.GetOutletsAsync(ct))
                .Where(x => expense.ClientTenantId is null || x.ClientTenantId == expense.ClientTenantId)
                .Select(x => x.Id)
                .ToList();
        }
        foreach (var id in outletIds)
        {
            await _operationalGuard.EnsureCloudWriteAllowedAsync(id, ct);
        }
    }

    /// <summary>
    /// Checks run in order and the first failure throws. A payment account is required only for new
    /// expenses.
    /// </summary>
    private static void Validate(OperatingExpenseUpsertDto request)
    {
        if (string.IsNullOrWhiteSpace(request.Category))
        {
            throw new BusinessRuleException("Select an expense category.");
        }

        // Membership is case-insensitive, but the trimmed text keeps its original casing when
        // stored.
        if (!AllowedCategories.Contains(NormalizeCategory(request.Category)))
        {
            throw new BusinessRuleException("Selected expense category is not supported.");
        }

        if (string.IsNullOrWhiteSpace(request.Description))
        {
            throw new BusinessRuleException("Enter a short expense description.");
        }

        if (request.Amount <= 0)
        {
            throw new BusinessRuleException("Expense amount must be greater than zero.");
        }

        if (request.TaxAmount < 0)
        {
            throw new BusinessRuleException("Expense tax cannot be negative.");
        }
        if (request.Id == 0 && request.PaymentAccountId <= 0)
        {
            throw new BusinessRuleException("Select the outlet cash or bank account used to pay this expense.");
        }
    }

    private static string NormalizeCategory(string category) =>
        category.Trim();

    /// <summary>
    /// Both the Code and the ReportCategory of each catalog purpose are accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedCategories =
        ExpensePurposeCatalog.All
            .SelectMany(x => new[] { x.Code, x.ReportCategory })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Totals include tax per row. Categories are grouped by their exact stored string and listed
    /// by descending total.
    /// </summary>
    private static OperatingExpenseSummaryDto BuildSummary(IReadOnlyCollection<OperatingExpense> expenses) =>
        new()
        {
            Amount = expenses.Sum(x => x.Amount),
            TaxAmount = expenses.Sum(x => x.TaxAmount),
            TotalAmount = expenses.Sum(x => x.Amount + x.TaxAmount),
            Count = expenses.Count,
            Categories = expenses
                .GroupBy(x => x.Category)
                .Select(group => new OperatingExpenseCategorySummaryDto
                {
                    Category = group.Key,
                    Amount = group.Sum(x => x.Amount),
                    TaxAmount = group.Sum(x => x.TaxAmount),
                    TotalAmount = group.Sum(x => x.Amount + x.TaxAmount),
                    Count = group.Count()
                })
                .OrderByDescending(x => x.TotalAmount)
                .ToList()
        };

    private static OperatingExpenseDto ToDto(
        OperatingExpense expense,
        IReadOnlyDictionary<int, string> outletLookup)
    {
        var outletIds = ParseOutletIds(expense);
        var outletNames = outletIds
            .Select(id => outletLookup.TryGetValue(id, out var name) ? name : string.Empty)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        // Negative ids are always reported as shared, as are rows with no OutletId and more than
        // one parsed outlet.
        return new OperatingExpenseDto
        {
            IsShared = expense.Id < 0 || (expense.OutletId is null && outletIds.Count > 1),
            Id = expense.Id,
            FinancialOperationId = expense.FinancialOperationId,
            OutletId = expense.OutletId,
            OutletIds = outletIds,
            OutletName = outletNames.Count > 0
                ? string.Join(", ", outletNames)
                : expense.Outlet?.Name ?? "Business-wide",
            ExpenseDate = expense.ExpenseDate,
            Category = expense.Category,
            Description = expense.Description,
            VendorName = expense.VendorName,
            PaymentMethod = expense.PaymentMethod,
            Amount = expense.Amount,
            TaxAmount = expense.TaxAmount,
            ReferenceNumber = expense.ReferenceNumber,
            Notes = expense.Notes,
            IsRecurring = expense.IsRecurring
        };
    }

    /// <summary>
    /// For example, ",5,3,5," gives [3,5]. An empty or unparsable CSV falls back to a positive
    /// OutletId. Otherwise the list is empty.
    /// </summary>
    private static List<int> ParseOutletIds(OperatingExpense expense)
    {
        var fromCsv = (expense.OutletIdsCsv ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => int.TryParse(value, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

        if (fromCsv.Count == 0 && expense.OutletId is > 0)
        {
            fromCsv.Add(expense.OutletId.Value);
        }

        return fromCsv;
    }

    /// <summary>
    /// [5,3,5] gives ",3,5,". No positive ids gives an empty string.
    /// </summary>
    private static string ToOutletCsv(IEnumerable<int> outletIds)
    {
        var normalized = outletIds
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();
        return normalized.Count == 0 ? string.Empty : $",{string.Join(',', normalized)},";
    }
}

/*
 * Declares the data-access contract for operating expenses. It covers filtered listing, lookup by
 * integer id or by a financial-operation Guid, a count of pending shared corrections, outlet
 * lookups, and adding or updating an expense. AddAsync is asynchronous, while Update is a
 * synchronous void member.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IOperatingExpenseRepository
{
    Task<List<OperatingExpense>> GetAsync(OperatingExpenseFilterDto filter, CancellationToken cancellationToken = default);
    Task<int> PendingSharedCorrectionsAsync(CancellationToken cancellationToken = default);
    Task<OperatingExpense?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<OperatingExpense?> GetByFinancialOperationKeyAsync(Guid operationId, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default);
    Task<List<Outlet>> GetOutletsAsync(CancellationToken cancellationToken = default);
    Task AddAsync(OperatingExpense expense, CancellationToken cancellationToken = default);
    void Update(OperatingExpense expense);
}

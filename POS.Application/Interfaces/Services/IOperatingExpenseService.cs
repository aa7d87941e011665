using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IOperatingExpenseService
{
    /// <summary>Filtered list of operating expenses.</summary>
    Task<OperatingExpenseListResultDto> GetAsync(OperatingExpenseFilterDto filter, CancellationToken cancellationToken = default);

    /// <summary>Detail for one expense, or null if not found.</summary>
    Task<OperatingExpenseDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>Creates or updates an expense.</summary>
    Task<OperatingExpenseDto> SaveAsync(OperatingExpenseUpsertDto request, CancellationToken cancellationToken = default);

    /// <summary>Deletes an expense.</summary>
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}

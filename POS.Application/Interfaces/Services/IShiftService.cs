/*
 * Declares the contract for opening, closing and querying shifts per outlet, with every result
 * given as a ShiftSummaryDto.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IShiftService
{
    Task<ShiftSummaryDto> GetCurrentAsync(int outletId, CancellationToken cancellationToken = default);
    Task<List<ShiftSummaryDto>> GetHistoryAsync(int outletId, int take = 50, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only this lookup declares a nullable result; GetCurrentAsync and RequireUsableOpenShiftAsync
    /// declare non-nullable ones.
    /// </summary>
    Task<ShiftSummaryDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<ShiftSummaryDto> OpenAsync(OpenShiftDto request, CancellationToken cancellationToken = default);
    Task<ShiftSummaryDto> CloseAsync(CloseShiftDto request, CancellationToken cancellationToken = default);
    Task<ShiftSummaryDto> RequireUsableOpenShiftAsync(int outletId, CancellationToken cancellationToken = default);
}

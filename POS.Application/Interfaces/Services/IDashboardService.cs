/*
 * Produces the dashboard summary and takes no input besides a cancellation token.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IDashboardService
{
    Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken cancellationToken = default);
}

/*
 * Passes the dashboard summary request straight to the dashboard repository, adding no logic or
 * mapping of its own.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Application.Services;

public class DashboardService(IDashboardRepository dashboardRepository) : IDashboardService
{
    public Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken cancellationToken = default) =>
        dashboardRepository.GetSummaryAsync(cancellationToken);
}

/*
 * Declares one query that returns the dashboard summary as a single DTO.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Repositories;

public interface IDashboardRepository
{
    Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken cancellationToken = default);
}

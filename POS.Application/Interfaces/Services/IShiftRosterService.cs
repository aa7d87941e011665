/*
 * Declares the contract for a weekly staff roster per outlet. It covers reading a week,
 * maintaining shift templates and staff assignments (one at a time or in bulk), publishing a week,
 * cancelling with a reason, and enforcement settings.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Services;

public interface IShiftRosterService
{
    Task<ShiftRosterDto> GetWeekAsync(int outletId, DateTime weekStart, CancellationToken cancellationToken = default);
    Task<ShiftTemplateDto> SaveTemplateAsync(ShiftTemplateDto request, CancellationToken cancellationToken = default);
    Task DeleteTemplateAsync(int templateId, CancellationToken cancellationToken = default);
    Task<ShiftAssignmentDto> SaveAssignmentAsync(ShiftAssignmentUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<ShiftAssignmentDto>> SaveAssignmentsAsync(ShiftAssignmentBulkUpsertDto request, CancellationToken cancellationToken = default);
    Task PublishWeekAsync(ShiftRosterPublishDto request, CancellationToken cancellationToken = default);
    Task CancelAssignmentAsync(int assignmentId, string reason, CancellationToken cancellationToken = default);
    Task SaveEnforcementAsync(ShiftRosterEnforcementDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other members, it returns the entity type rather than a DTO, and the result may
    /// be null. The caller supplies the current UTC time instead of the method reading a clock, and
    /// assignmentId is optional.
    /// </summary>
    Task<EmployeeShiftAssignment?> ResolveForOpenAsync(int outletId, int staffUserId, int? assignmentId, DateTime nowUtc, CancellationToken cancellationToken = default);
}

/*
 * Declares storage for outlet shift rosters. It covers shift templates per outlet, employee
 * assignments to a template on a work date, the audit log of assignment changes and the staff
 * eligible for rostering. Assignments can be read by date range, by id, by exact key, as published
 * at a UTC moment, or as nearest to a moment. The Add methods are asynchronous, while update and
 * remove are synchronous.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IShiftRosterRepository
{
    Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default);
    Task<List<OutletShiftTemplate>> GetTemplatesAsync(int outletId, CancellationToken cancellationToken = default);
    Task<OutletShiftTemplate?> GetTemplateAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reports whether a template is still referenced, which a caller can check before calling
    /// RemoveTemplate.
    /// </summary>
    Task<bool> IsTemplateInUseAsync(int id, CancellationToken cancellationToken = default);
    Task<List<EmployeeShiftAssignment>> GetAssignmentsAsync(int outletId, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    Task<EmployeeShiftAssignment?> GetAssignmentAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Matches outlet, staff member, template and work date together, so a caller can find an
    /// existing assignment for that exact slot before adding another.
    /// </summary>
    Task<EmployeeShiftAssignment?> FindAssignmentAsync(int outletId, int staffUserId, int templateId, DateTime workDate, CancellationToken cancellationToken = default);
    Task<EmployeeShiftAssignment?> FindPublishedAssignmentAsync(int outletId, int staffUserId, DateTime atUtc, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same outlet, staff and UTC moment as FindPublishedAssignmentAsync, and likewise
    /// returns null when no assignment is found.
    /// </summary>
    Task<EmployeeShiftAssignment?> FindNearestAssignmentAsync(int outletId, int staffUserId, DateTime atUtc, CancellationToken cancellationToken = default);
    Task<List<StaffUserDto>> GetEligibleStaffAsync(int outletId, CancellationToken cancellationToken = default);
    Task AddTemplateAsync(OutletShiftTemplate template, CancellationToken cancellationToken = default);
    Task AddAssignmentAsync(EmployeeShiftAssignment assignment, CancellationToken cancellationToken = default);
    Task AddAuditAsync(EmployeeShiftAssignmentAuditLog audit, CancellationToken cancellationToken = default);
    void UpdateTemplate(OutletShiftTemplate template);
    void RemoveTemplate(OutletShiftTemplate template);
    void UpdateAssignment(EmployeeShiftAssignment assignment);
    /// <summary>
    /// Lets roster changes write back to the outlet record through this same repository.
    /// </summary>
    void UpdateOutlet(Outlet outlet);
}

/*
 * Tests ShiftRosterService, which turns shift templates into dated assignments and decides whether
 * a staff member may open a shift now. The constructor's handlers return one outlet and one
 * eligible staff member, Asha with id 7. Tests add handlers for the lookup each case needs. The
 * Assignment helper gives assignment 5 a window that opens 15 minutes early and closes 30 minutes
 * late. The With extension lets a test tweak a built entity inline.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Tests.Admin;

public class ShiftRosterServiceTests
{
    private readonly Fake<IShiftRosterRepository> _repository = Fake<IShiftRosterRepository>.Create();
    private readonly TestWork _work = new();
    /// <summary>
    /// The outlet's time zone is UTC, so template clock times appear unchanged in the UTC schedule
    /// assertions.
    /// </summary>
    private readonly Outlet _outlet = new() { Id = 3, ClientTenantId = 1, Name = "Main", TimeZoneId = "UTC" };
    private readonly TestUser _owner = new() { UserId = 1, RoleCode = "OWNER", DisplayName = "Owner", ClientTenantId = 1 };

    public ShiftRosterServiceTests()
    {
        _repository.On["GetOutletAsync"] = _ => _outlet;
        _repository.On["GetEligibleStaffAsync"] = _ => new List<StaffUserDto> { new() { Id = 7, FullName = "Asha", RoleName = "Cashier" } };
    }

    /// <summary>
    /// Uses the owner as the current user. Each call builds a new service over the same fakes.
    /// </summary>
    private ShiftRosterService Service() => new(_repository.Object, _owner, _work.UnitOfWork.Object);

    /// <summary>
    /// Every assignment built here belongs to outlet 3 and staff 7, with a 15-minute early window
    /// and a 30-minute late window.
    /// </summary>
    private static EmployeeShiftAssignment Assignment(string status, DateTime start, DateTime end) => new()
    {
        Id = 5, OutletId = 3, StaffUserId = 7, Status = status, ScheduledStartAtUtc = start, ScheduledEndAtUtc = end,
        ShiftTemplate = new OutletShiftTemplate { EarlyOpenMinutes = 15, LateCloseMinutes = 30 }
    };

    [Fact]
    public async Task Overnight_template_assignment_ends_next_day_and_starts_as_an_audited_draft()
    {
        _repository.On["GetTemplateAsync"] = _ => new OutletShiftTemplate
        {
            Id = 4, OutletId = 3, Name = "Night", StartTime = new TimeSpan(22, 0, 0), EndTime = new TimeSpan(6, 0, 0), ColorCode = "#123456"
        };

        // WorkDate includes 14:30, but only its date is used; the template supplies the times.
        var saved = await Service().SaveAssignmentAsync(new ShiftAssignmentUpsertDto
        {
            OutletId = 3, ShiftTemplateId = 4, StaffUserId = 7, WorkDate = new DateTime(2026, 3, 5, 14, 30, 0), Notes = " cover "
        });

        Assert.Equal(new DateTime(2026, 3, 5, 22, 0, 0), saved.ScheduledStartAtUtc);
        // An end time earlier than the start time (06:00 against 22:00) rolls the end to the next
        // day.
        Assert.Equal(new DateTime(2026, 3, 6, 6, 0, 0), saved.ScheduledEndAtUtc);
        // A new assignment starts as Draft, its notes are trimmed, and the staff name comes from
        // the eligible-staff list.
        Assert.Equal(("Draft", "cover", "Asha"), (saved.Status, saved.Notes, saved.StaffName));
        var audit = (EmployeeShiftAssignmentAuditLog)_repository.CallsTo("AddAuditAsync").Single()[0]!;
        Assert.Equal(("Created", "Draft"), (audit.ActionCode, audit.ToStatus));
    }

    [Fact]
    public async Task Published_assignment_opens_only_inside_its_early_and_late_window()
    {
        var start = new DateTime(2026, 3, 5, 9, 0, 0, DateTimeKind.Utc);
        var assignment = Assignment("Published", start, start.AddHours(8));
        _repository.On["FindPublishedAssignmentAsync"] = _ => assignment;

        // For a 09:00 to 17:00 shift, opening is allowed from 08:45 through 17:30, and both ends
        // of that range are allowed.
        Assert.Same(assignment, await Service().ResolveForOpenAsync(3, 7, null, start.AddMinutes(-15)));
        Assert.Same(assignment, await Service().ResolveForOpenAsync(3, 7, null, start.AddHours(8).AddMinutes(30)));
        // At 08:44, one minute before the early window, opening is refused.
        var early = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().ResolveForOpenAsync(3, 7, null, start.AddMinutes(-16)));
        Assert.Contains("can be opened from", early.Message);

        // Assignment 5 is looked up directly by id but belongs to staff 8, so staff 7 cannot open
        // it.
        _repository.On["GetAssignmentAsync"] = _ => Assignment("Published", start, start.AddHours(8)).With(x => x.StaffUserId = 8);
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().ResolveForOpenAsync(3, 7, 5, start));
    }

    [Fact]
    public async Task Missing_published_assignment_explains_drafts_and_follows_outlet_enforcement()
    {
        var start = DateTime.UtcNow;
        _repository.On["FindNearestAssignmentAsync"] = _ => Assignment("Draft", start, start.AddHours(8));
        // When no published assignment exists, the nearest draft is reported so the user knows
        // publishing is still pending.
        var draft = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().ResolveForOpenAsync(3, 7, null, start));
        Assert.Contains("still in Draft", draft.Message);

        _repository.On["FindNearestAssignmentAsync"] = _ => null;
        // With no assignment at all, and the outlet not requiring one, the shift opens without an
        // assignment.
        Assert.Null(await Service().ResolveForOpenAsync(3, 7, null, start));

        _outlet.RequirePublishedShiftAssignment = true;
        // After the outlet requires a published assignment, the same empty lookup is refused.
        var required = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().ResolveForOpenAsync(3, 7, null, start));
        Assert.Contains("No published shift", required.Message);
    }

    [Fact]
    public async Task Publishing_a_week_publishes_drafts_only_and_bulk_assignment_checks_its_range()
    {
        var start = new DateTime(2026, 3, 2, 9, 0, 0);
        var draft = Assignment("Draft", start, start.AddHours(8));
        var cancelled = Assignment("Cancelled", start, start.AddHours(8));
        _repository.On["GetAssignmentsAsync"] = _ => new List<EmployeeShiftAssignment> { draft, cancelled };

        await Service().PublishWeekAsync(new ShiftRosterPublishDto { OutletId = 3, WeekStart = start });

        // Only the draft is published and stamped with the publisher's display name.
        Assert.Equal(("Published", "Owner"), (draft.Status, draft.PublishedByName));
        Assert.Equal("Cancelled", cancelled.Status);
        // Only the status change is audited; the cancelled assignment gets no audit row.
        Assert.Single(_repository.CallsTo("AddAuditAsync"));

        var noStaff = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveAssignmentsAsync(
            new ShiftAssignmentBulkUpsertDto { OutletId = 3, StaffUserIds = [0, -1], FromDate = start, ToDate = start }));
        Assert.Contains("at least one employee", noStaff.Message);
        var tooLong = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveAssignmentsAsync(
            new ShiftAssignmentBulkUpsertDto { OutletId = 3, StaffUserIds = [7], FromDate = start, ToDate = start.AddDays(63) }));
        Assert.Contains("at most 63 days", tooLong.Message);
    }
}

/// <summary>
/// With runs the change on the same instance and returns it, so a built entity can be adjusted
/// inside an expression.
/// </summary>
internal static class TestObjectExtensions
{
    public static T With<T>(this T value, Action<T> change)
    {
        change(value);
        return value;
    }
}

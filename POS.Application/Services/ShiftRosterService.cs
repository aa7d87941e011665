/*
 * Manages outlet shift rosters: reusable shift templates with start and end times and open/close
 * grace windows, dated per-employee assignments that move from Draft to Published or Cancelled,
 * outlet-level enforcement settings, and the check made when an employee opens a shift. Every
 * public method except ResolveForOpenAsync first checks the caller's permission with EnsureView or
 * EnsureManage. Each one then loads the outlet through Outlet, which applies tenant and outlet
 * access rules, works through the repository, and commits with unitOfWork.SaveChangesAsync.
 * Assignment changes also write audit rows through Audit. Scheduled times are stored in UTC,
 * converted from template wall-clock times in the outlet's time zone.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class ShiftRosterService(
    IShiftRosterRepository repository,
    ICurrentUserContext currentUser,
    IUnitOfWork unitOfWork) : IShiftRosterService
{
    /// <summary>
    /// Loads the staff list once and reuses it to put names on every assignment. Assignments for
    /// employees missing from that list still appear, named "Employee #id".
    /// </summary>
    public async Task<ShiftRosterDto> GetWeekAsync(int outletId, DateTime weekStart, CancellationToken token = default)
    {
        EnsureView();
        Outlet outlet = await Outlet(outletId, token);
        // Only the time part is dropped; the week is not snapped to any weekday, so the caller
        // decides which day starts it.
        DateTime start = weekStart.Date;
        List<EmployeeShiftAssignment> assignments = await repository.GetAssignmentsAsync(
            outletId,
            start,
            start.AddDays(7),
            token);
        List<StaffUserDto> staff = await repository.GetEligibleStaffAsync(outletId, token);
        return new ShiftRosterDto
        {
            OutletId = outlet.Id,
            OutletName = outlet.Name,
            TimeZoneId = outlet.TimeZoneId,
            WeekStart = start,
            RequirePublishedAssignment = outlet.RequirePublishedShiftAssignment,
            TimeDisplayFormat = outlet.ShiftRosterTimeFormat,
            Templates = (await repository.GetTemplatesAsync(outletId, token))
                .Select(Map)
                .ToList(),
            EligibleStaff = staff,
            Assignments = assignments
                .Select(x => Map(x, staff))
                .ToList()
        };
    }

    /// <summary>
    /// An Id above zero edits the stored template; any other Id builds a new one tied to the outlet
    /// and its tenant.
    /// </summary>
    public async Task<ShiftTemplateDto> SaveTemplateAsync(
        ShiftTemplateDto request,
        CancellationToken token = default)
    {
        EnsureManage();
        Outlet outlet = await Outlet(request.OutletId, token);
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new BusinessRuleException("Enter a shift template name.");
        }

        // Times are parsed with the invariant culture, e.g. "22:00" becomes 22 hours. An end
        // earlier than the start is allowed here, because SaveAssignmentAsync rolls it over to the
        // next day.
        if (!TimeSpan.TryParse(
                request.StartTime,
                System.Globalization.CultureInfo.InvariantCulture,
                out TimeSpan start)
            || !TimeSpan.TryParse(
                request.EndTime,
                System.Globalization.CultureInfo.InvariantCulture,
                out TimeSpan end))
        {
            throw new BusinessRuleException("Enter valid start and end times.");
        }

        OutletShiftTemplate template = request.Id > 0
            ? await repository.GetTemplateAsync(request.Id, token)
              ?? throw new BusinessRuleException("Shift template not found.")
            : new OutletShiftTemplate
            {
                OutletId = outlet.Id,
                ClientTenantId = outlet.ClientTenantId,
                CreatedAt = DateTime.UtcNow
            };
        // This only fails for a loaded template; it stops an Id from another outlet being edited
        // under this outlet's access check.
        if (template.OutletId != outlet.Id)
        {
            throw new BusinessRuleException("Shift template does not belong to this outlet.");
        }

        template.Name = request.Name.Trim();
        // A blank code is derived from the name, e.g. "Night shift" gives "NIGHT_SHIFT".
        template.Code = string.IsNullOrWhiteSpace(request.Code)
            ? Slug(request.Name)
            : Slug(request.Code);
        template.StartTime = start;
        template.EndTime = end;
        // Out-of-range values are pulled to the nearest bound, e.g. 300 early minutes becomes 240
        // and -5 becomes 0.
        template.EarlyOpenMinutes = Math.Clamp(request.EarlyOpenMinutes, 0, 240);
        template.LateCloseMinutes = Math.Clamp(request.LateCloseMinutes, 0, 720);
        template.ColorCode = ValidColor(request.ColorCode) ? request.ColorCode : "#0f8f79";
        template.IsActive = request.IsActive;
        template.UpdatedAt = DateTime.UtcNow;
        // Id 0 marks a template not yet stored, so it is added rather than updated.
        if (template.Id == 0)
        {
            await repository.AddTemplateAsync(template, token);
        }
        else
        {
            repository.UpdateTemplate(template);
        }

        await unitOfWork.SaveChangesAsync(token);
        return Map(template);
    }

    /// <summary>
    /// The template is loaded first so that the outlet access check can run against the outlet that
    /// owns it.
    /// </summary>
    public async Task DeleteTemplateAsync(int templateId, CancellationToken token = default)
    {
        EnsureManage();
        OutletShiftTemplate template = await repository.GetTemplateAsync(templateId, token)
                                       ?? throw new BusinessRuleException("Shift template not found.");
        await Outlet(template.OutletId, token);
        // Templates referenced by assignments or shifts are kept, so their history still resolves.
        if (await repository.IsTemplateInUseAsync(templateId, token))
        {
            throw new BusinessRuleException(
                "This shift template is already used by an employee assignment or shift and cannot be deleted. Keep it for history and create a new template instead.");
        }

        repository.RemoveTemplate(template);
        await unitOfWork.SaveChangesAsync(token);
    }

    /// <summary>
    /// Creates or updates one employee's assignment to a template on one work date and records a
    /// Created or Updated audit row.
    /// </summary>
    public async Task<ShiftAssignmentDto> SaveAssignmentAsync(
        ShiftAssignmentUpsertDto request,
        CancellationToken token = default)
    {
        EnsureManage();
        Outlet outlet = await Outlet(request.OutletId, token);
        OutletShiftTemplate template = await repository.GetTemplateAsync(request.ShiftTemplateId, token)
                                       ?? throw new BusinessRuleException("Choose a valid shift template.");
        // The template must belong to the outlet and be active, even when an existing assignment
        // is only being edited.
        if (template.OutletId != outlet.Id || !template.IsActive)
        {
            throw new BusinessRuleException("This shift template is not active for the selected outlet.");
        }

        // The employee must be in the outlet's eligible staff list, otherwise the assignment is
        // rejected.
        List<StaffUserDto> eligible = await repository.GetEligibleStaffAsync(outlet.Id, token);
        StaffUserDto staff = eligible.FirstOrDefault(x => x.Id == request.StaffUserId)
                             ?? throw new BusinessRuleException("Employee is not assigned to this outlet.");

        TimeZoneInfo zone = ResolveZone(outlet.TimeZoneId);
        DateTime work = request.WorkDate.Date;
        // Example: a 22:00–06:00 template gives a local start at 22:00 on the work date and an end
        // at 06:00 on the same date. Because that end is not after the start, it moves to 06:00
        // the next day.
        DateTime localStart = work + template.StartTime;
        DateTime localEnd = work + template.EndTime;
        // Equal start and end times also roll over, giving a 24-hour shift.
        if (localEnd <= localStart)
        {
            localEnd = localEnd.AddDays(1);
        }

        // Without an Id, the same outlet, employee, template and date is looked up, so saving
        // twice updates one row instead of duplicating it. An Id that is not found falls through
        // to a new assignment.
        EmployeeShiftAssignment? existing = request.Id > 0
            ? await repository.GetAssignmentAsync(request.Id, token)
            : await repository.FindAssignmentAsync(outlet.Id, staff.Id, template.Id, work, token);
        bool isNew = existing == null;
        EmployeeShiftAssignment assignment = existing ?? new EmployeeShiftAssignment
        {
            OutletId = outlet.Id,
            ClientTenantId = outlet.ClientTenantId,
            CreatedAt = DateTime.UtcNow
        };
        if (assignment.OutletId != outlet.Id)
        {
            throw new BusinessRuleException("Shift assignment does not belong to this outlet.");
        }

        // The status is captured before any change so the audit row can show the transition.
        string from = assignment.Status;
        assignment.ShiftTemplateId = template.Id;
        assignment.StaffUserId = staff.Id;
        assignment.WorkDate = work;
        // The kind is reset to Unspecified because ConvertTimeToUtc with a source zone throws when
        // a Utc or Local kind does not match that zone. It also throws for a wall-clock time
        // skipped by a daylight-saving change.
        assignment.ScheduledStartAtUtc = TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(localStart, DateTimeKind.Unspecified),
            zone);
        assignment.ScheduledEndAtUtc = TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(localEnd, DateTimeKind.Unspecified),
            zone);
        assignment.Notes = request.Notes?.Trim() ?? string.Empty;
        // New assignments start as Draft, while existing ones keep their status, so editing a
        // Published assignment leaves it Published.
        assignment.Status = assignment.Id == 0 ? "Draft" : assignment.Status;
        assignment.UpdatedAt = DateTime.UtcNow;
        if (isNew)
        {
            await repository.AddAssignmentAsync(assignment, token);
        }
        else
        {
            repository.UpdateAssignment(assignment);
        }

        // The assignment is saved before the audit row, which copies assignment.Id, is built. The
        // second save commits that audit row.
        await unitOfWork.SaveChangesAsync(token);
        await Audit(
            assignment,
            isNew ? "Created" : "Updated",
            from,
            assignment.Status,
            string.Empty,
            token);
        await unitOfWork.SaveChangesAsync(token);
        return Map(assignment, [staff]);
    }

    /// <summary>
    /// Expands a date range and a set of employees into one SaveAssignmentAsync call per date and
    /// employee. Each call commits on its own, so an exception on a later item leaves the earlier
    /// ones saved.
    /// </summary>
    public async Task<List<ShiftAssignmentDto>> SaveAssignmentsAsync(
        ShiftAssignmentBulkUpsertDto request,
        CancellationToken token = default)
    {
        EnsureManage();
        // Non-positive ids and duplicates are dropped before the empty check.
        List<int> staffIds = request.StaffUserIds.Where(x => x > 0).Distinct().ToList();
        if (staffIds.Count == 0)
        {
            throw new BusinessRuleException("Select at least one employee.");
        }

        DateTime from = request.FromDate.Date;
        DateTime to = request.ToDate.Date;
        if (to < from)
        {
            throw new BusinessRuleException("The assignment end date cannot be before its start date.");
        }

        // The limit counts days between the dates, so a difference of 62 covers 63 dates
        // inclusive, e.g. the 1st to the 3rd is 2 days and 3 dates.
        if ((to - from).TotalDays > 62)
        {
            throw new BusinessRuleException("Assign at most 63 days in one operation.");
        }

        var result = new List<ShiftAssignmentDto>();
        // Dates form the outer loop, so results are grouped by date, then by employee in request
        // order.
        for (DateTime date = from; date <= to; date = date.AddDays(1))
        {
            foreach (int staffId in staffIds)
            {
                result.Add(await SaveAssignmentAsync(new ShiftAssignmentUpsertDto
                {
                    OutletId = request.OutletId,
                    ShiftTemplateId = request.ShiftTemplateId,
                    StaffUserId = staffId,
                    WorkDate = date,
                    Notes = request.Notes
                }, token));
            }
        }

        return result;
    }

    /// <summary>
    /// Only Draft assignments change. Published and Cancelled ones are untouched, and a week with
    /// no Drafts still passes the empty check and saves nothing new.
    /// </summary>
    public async Task PublishWeekAsync(
        ShiftRosterPublishDto request,
        CancellationToken token = default)
    {
        EnsureManage();
        await Outlet(request.OutletId, token);
        List<EmployeeShiftAssignment> assignments = await repository.GetAssignmentsAsync(
            request.OutletId,
            request.WeekStart.Date,
            request.WeekStart.Date.AddDays(7),
            token);
        if (assignments.Count == 0)
        {
            throw new BusinessRuleException("Add at least one employee assignment before publishing this week.");
        }

        foreach (EmployeeShiftAssignment assignment in assignments.Where(x => x.Status == "Draft"))
        {
            assignment.Status = "Published";
            assignment.PublishedAt = DateTime.UtcNow;
            assignment.PublishedByUserId = currentUser.UserId;
            assignment.PublishedByName = currentUser.DisplayName;
            assignment.UpdatedAt = DateTime.UtcNow;
            repository.UpdateAssignment(assignment);
            // Audit rows are only added inside the loop, and the single save below commits them
            // together with the status changes.
            await Audit(assignment, "Published", "Draft", "Published", string.Empty, token);
        }

        await unitOfWork.SaveChangesAsync(token);
    }

    /// <summary>
    /// No status check is made, so an assignment in any status, even one already Cancelled, is set
    /// to Cancelled and gets a new audit row.
    /// </summary>
    public async Task CancelAssignmentAsync(
        int id,
        string? reason,
        CancellationToken token = default)
    {
        EnsureManage();
        EmployeeShiftAssignment assignment = await repository.GetAssignmentAsync(id, token)
                                             ?? throw new BusinessRuleException("Shift assignment not found.");
        await Outlet(assignment.OutletId, token);
        string from = assignment.Status;
        assignment.Status = "Cancelled";
        assignment.UpdatedAt = DateTime.UtcNow;
        repository.UpdateAssignment(assignment);
        // A null reason is stored as an empty string by Audit.
        await Audit(assignment, "Cancelled", from, assignment.Status, reason, token);
        await unitOfWork.SaveChangesAsync(token);
    }

    public async Task SaveEnforcementAsync(
        ShiftRosterEnforcementDto request,
        CancellationToken token = default)
    {
        EnsureManage();
        Outlet outlet = await Outlet(request.OutletId, token);
        outlet.RequirePublishedShiftAssignment = request.RequirePublishedAssignment;
        // Any value other than "24" is stored as "12".
        outlet.ShiftRosterTimeFormat = request.TimeDisplayFormat == "24"
            ? "24"
            : "12";
        outlet.UpdatedAt = DateTime.UtcNow;
        repository.UpdateOutlet(outlet);
        await unitOfWork.SaveChangesAsync(token);
    }

    /// <summary>
    /// Decides which published assignment, if any, an employee may open a shift against at nowUtc.
    /// No roster permission is checked here, but the outlet access check still applies.
    /// </summary>
    public async Task<EmployeeShiftAssignment?> ResolveForOpenAsync(
        int outletId,
        int staffUserId,
        int? assignmentId,
        DateTime nowUtc,
        CancellationToken token = default)
    {
        Outlet outlet = await Outlet(outletId, token);
        // An explicit assignment id is loaded directly. Otherwise a published assignment is looked
        // up for the employee, outlet and time.
        EmployeeShiftAssignment? assignment = assignmentId.HasValue
            ? await repository.GetAssignmentAsync(assignmentId.Value, token)
            : await repository.FindPublishedAssignmentAsync(outletId, staffUserId, nowUtc, token);

        // When nothing is found, the nearest assignment is checked so an unpublished Draft gets a
        // specific message instead of the generic one.
        if (assignment == null)
        {
            EmployeeShiftAssignment? unpublished = await repository.FindNearestAssignmentAsync(
                outletId,
                staffUserId,
                nowUtc,
                token);
            if (unpublished?.Status == "Draft")
            {
                throw new BusinessRuleException(
                    "Your employee shift is assigned but still in Draft. Ask Owner Admin or a roster manager to click 'Publish this week' before opening the shift.");
            }
        }
        if (assignment != null)
        {
            // Both an explicitly chosen assignment and a looked-up one must match the outlet and
            // employee and be Published.
            if (assignment.OutletId != outletId
                || assignment.StaffUserId != staffUserId
                || assignment.Status != "Published")
            {
                throw new BusinessRuleException(
                    "The selected assignment is not available for this employee and outlet.");
            }

            // The window uses the template's grace minutes, or 15 and 30 when ShiftTemplate is not
            // loaded. Example: a 09:00–17:00 UTC shift with those defaults can be opened from
            // 08:45 until 17:30 UTC.
            if (nowUtc < assignment.ScheduledStartAtUtc.AddMinutes(-(assignment.ShiftTemplate?.EarlyOpenMinutes ?? 15))
                || nowUtc > assignment.ScheduledEndAtUtc.AddMinutes(assignment.ShiftTemplate?.LateCloseMinutes ?? 30))
            {
                // The times are converted to the outlet's zone only to build the error message.
                TimeZoneInfo zone = ResolveZone(outlet.TimeZoneId);
                DateTime allowedStart = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(
                        assignment.ScheduledStartAtUtc.AddMinutes(-(assignment.ShiftTemplate?.EarlyOpenMinutes ?? 15)),
                        DateTimeKind.Utc),
                    zone);
                DateTime allowedEnd = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(
                        assignment.ScheduledEndAtUtc.AddMinutes(assignment.ShiftTemplate?.LateCloseMinutes ?? 30),
                        DateTimeKind.Utc),
                    zone);
                DateTime outletNow = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc),
                    zone);
                throw new BusinessRuleException(
                    $"Your published roster shift can be opened from {allowedStart:dd MMM yyyy hh:mm tt} until {allowedEnd:dd MMM yyyy hh:mm tt} ({zone.Id}). Current outlet time is {outletNow:dd MMM yyyy hh:mm tt}. Ask a manager to adjust and republish the assignment if needed.");
            }
        }

        // With enforcement off, a missing assignment returns null and the caller proceeds without
        // one.
        if (assignment == null && outlet.RequirePublishedShiftAssignment)
        {
            throw new BusinessRuleException(
                "No published shift is assigned to this employee now. Ask a manager to publish the roster or use an authorized emergency override.");
        }

        return assignment;
    }

    /// <summary>
    /// Loads the outlet and enforces access. The tenant check is skipped for super admins and for
    /// users without a tenant id. The outlet-list check is skipped for super admins, owners and
    /// users whose outlet list is empty.
    /// </summary>
    private async Task<Outlet> Outlet(int id, CancellationToken token)
    {
        Outlet outlet = await repository.GetOutletAsync(id, token)
                        ?? throw new BusinessRuleException("Outlet not found.");
        if (!currentUser.IsSuperAdmin
            && currentUser.ClientTenantId is { } tenantId
            && outlet.ClientTenantId != tenantId)
        {
            throw new BusinessRuleException("Outlet is outside your tenant.");
        }

        if (!currentUser.IsSuperAdmin
            && !IsOwner()
            && currentUser.OutletIds.Count > 0
            && !currentUser.OutletIds.Contains(id))
        {
            throw new BusinessRuleException("You do not have access to this outlet.");
        }

        return outlet;
    }

    private void EnsureView()
    {
        // Viewing accepts either the view or the manage permission.
        if (!currentUser.IsSuperAdmin
            && !IsOwner()
            && !currentUser.HasPermission("finance.shift.roster.view")
            && !currentUser.HasPermission("finance.shift.roster.manage"))
        {
            throw new UnauthorizedAccessException("Shift roster permission is required.");
        }
    }

    private void EnsureManage()
    {
        if (!currentUser.IsSuperAdmin
            && !IsOwner()
            && !currentUser.HasPermission("finance.shift.roster.manage"))
        {
            throw new UnauthorizedAccessException("Manage shift roster permission is required.");
        }
    }

    /// <summary>
    /// The role code is compared case-insensitively, so "owner" also counts.
    /// </summary>
    private bool IsOwner() => currentUser.RoleCode.Equals("OWNER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only adds the audit row; the caller must call SaveChangesAsync to commit it.
    /// </summary>
    private Task Audit(
        EmployeeShiftAssignment assignment,
        string action,
        string? from,
        string? to,
        string? reason,
        CancellationToken token)
    {
        return repository.AddAuditAsync(new EmployeeShiftAssignmentAuditLog
        {
            ClientTenantId = assignment.ClientTenantId,
            OutletId = assignment.OutletId,
            EmployeeShiftAssignmentId = assignment.Id,
            ActionCode = action,
            FromStatus = from,
            ToStatus = to,
            ActorUserId = currentUser.UserId,
            ActorStaffUserId = currentUser.StaffUserId,
            ActorName = currentUser.DisplayName,
            Reason = reason ?? string.Empty,
            CreatedAt = DateTime.UtcNow
        }, token);
    }

    /// <summary>
    /// On a TimeSpan, "hh" is the hours part from 0 to 23, so 22:00 maps to "22:00" rather than a
    /// 12-hour value.
    /// </summary>
    private static ShiftTemplateDto Map(OutletShiftTemplate x) => new()
    {
        Id = x.Id,
        OutletId = x.OutletId,
        Name = x.Name,
        Code = x.Code,
        StartTime = x.StartTime.ToString(@"hh\:mm"),
        EndTime = x.EndTime.ToString(@"hh\:mm"),
        EarlyOpenMinutes = x.EarlyOpenMinutes,
        LateCloseMinutes = x.LateCloseMinutes,
        ColorCode = x.ColorCode,
        IsActive = x.IsActive
    };

    private static ShiftAssignmentDto Map(
        EmployeeShiftAssignment x,
        IEnumerable<StaffUserDto> staff)
    {
        StaffUserDto? actor = staff.FirstOrDefault(y => y.Id == x.StaffUserId);
        return new ShiftAssignmentDto
        {
            Id = x.Id,
            OutletId = x.OutletId,
            ShiftTemplateId = x.ShiftTemplateId,
            TemplateName = x.ShiftTemplate?.Name ?? string.Empty,
            TemplateColor = x.ShiftTemplate?.ColorCode ?? "#0f8f79",
            StaffUserId = x.StaffUserId,
            StaffName = actor?.FullName ?? $"Employee #{x.StaffUserId}",
            RoleName = actor?.RoleName ?? string.Empty,
            WorkDate = x.WorkDate,
            ScheduledStartAtUtc = x.ScheduledStartAtUtc,
            ScheduledEndAtUtc = x.ScheduledEndAtUtc,
            Status = x.Status,
            Notes = x.Notes
        };
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes its own underscore, with no
    /// collapsing, e.g. "Night - A" gives "NIGHT___A".
    /// </summary>
    private static string Slug(string value) => new(value
        .Trim()
        .ToUpperInvariant()
        .Select(c => char.IsLetterOrDigit(c) ? c : '_')
        .ToArray());

    /// <summary>
    /// Accepts exactly "#" followed by six hex digits in either case, e.g. "#0F8f79", and rejects
    /// "0f8f79".
    /// </summary>
    private static bool ValidColor(string? value) =>
        value?.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);

    /// <summary>
    /// A blank id means UTC, and any id the system cannot resolve also falls back to UTC instead of
    /// failing.
    /// </summary>
    private static TimeZoneInfo ResolveZone(string? id)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(id) ? "UTC" : id);
        }
        catch
        {
            return TimeZoneInfo.Utc;
        }
    }
}

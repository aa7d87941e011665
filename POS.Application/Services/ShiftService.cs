/*
 * Manages point-of-sale shift sessions for an outlet. It opens and closes shifts, reports the
 * current shift and shift history, and refuses billing unless the caller holds a usable open
 * shift. OpenAsync and CloseAsync share one pattern: check the operational-mode guard, validate
 * outlet access, settle permissions and cash amounts, then save the shift, any cash-override audit
 * log and an offline operation record inside one unit-of-work transaction. Open shifts are
 * totalled live from invoices by BuildSummaryAsync, while closed shifts are read from the totals
 * stored at close by ToDto. A replay context supplies the operation time, operation ID and
 * reserved shift number, so replayed operations are stamped with their original time and do not
 * repeat work already applied. All window, overdue and "today" checks run in the outlet's own time
 * zone.
 */
using System.Globalization;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class ShiftService : IShiftService
{
    private readonly IShiftRepository _repository;
    private readonly IShiftRosterService _shiftRosterService;
    private readonly ICurrentUserContext _currentUser;
    private readonly IOfflineOperationRecorder _offlineOperationRecorder;
    /// <summary>
    /// Supplies the replay flag, the operation ID, the occurrence time and the reserved document
    /// number used by OpenAsync, CloseAsync and OperationTimeUtc.
    /// </summary>
    private readonly IOutletReplayContext _replayContext;
    private readonly IOutletOperationalModeGuard _operationalModeGuard;
    private readonly IUnitOfWork _unitOfWork;

    public ShiftService(

        IShiftRepository repository,

        IShiftRosterService shiftRosterService,

        ICurrentUserContext currentUser,

        IOfflineOperationRecorder offlineOperationRecorder,

        IOutletReplayContext replayContext,

        IOutletOperationalModeGuard operationalModeGuard,

        IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _shiftRosterService = shiftRosterService;
        _currentUser = currentUser;
        _offlineOperationRecorder = offlineOperationRecorder;
        _replayContext = replayContext;
        _operationalModeGuard = operationalModeGuard;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// The identity a new shift is recorded under. OpenedByDelegate is true only when a supervisor
    /// opens the shift for another employee; that case sets both IDs to the employee's staff ID and
    /// adds an emergency note.
    /// </summary>
    private sealed record OpenShiftTarget(int? UserId, int? StaffUserId, string Name, bool OpenedByDelegate);

    /// <summary>
    /// Result of EvaluateShiftPolicy. It carries the display label and message, whether a shift may
    /// be opened now, whether that open is a manual override, and, for an open shift, the expected
    /// close time and whether the late-close allowance has passed.
    /// </summary>
    private sealed record ShiftPolicyState(string WindowLabel, bool CanOpenShift, string Message,

        bool IsCloseOverdue,

        bool IsWithinWindow,

        bool UsesManualOverride,

        DateTime? ExpectedCloseAtUtc);
    /// <summary>
    /// Every timestamp, policy check and invoice cutoff reads this value, so a replayed operation
    /// is judged at its original time rather than the replay time. Outside replay, each read takes
    /// a fresh clock value, which is why OpenAsync and CloseAsync copy it into a local `now` for
    /// the fields they store.
    /// </summary>
    private DateTime OperationTimeUtc => _replayContext.OccurredAtUtc ?? DateTime.UtcNow;
    /// <summary>
    /// Returns a live summary of the caller's own open shift. If the caller has none, it returns a
    /// placeholder that suggests an opening cash amount and says whether the caller opened a shift
    /// today. For example, if the last closed shift counted 1500, SuggestedOpeningCash is 1500;
    /// with no closed shift it falls back to the outlet's DefaultCashFloat.
    /// </summary>
    public async Task<ShiftSummaryDto> GetCurrentAsync(int outletId, CancellationToken cancellationToken = default)
    {
        var outlet = await ValidateOutletAsync(outletId, cancellationToken);
        var nowUtc = OperationTimeUtc;
        var policy = EvaluateShiftPolicy(outlet, nowUtc);
        var canOpenCurrentUser = CanOpenShiftForCurrentUser(policy);
        // The lookup is keyed on the caller's user and staff IDs, so another employee's open shift
        // at the same outlet is not returned here and produces the placeholder branch instead.
        var current = await _repository.GetOpenShiftAsync(outletId, _currentUser.UserId, _currentUser.StaffUserId, cancellationToken);
        if (current is null)
        {
            var last = await _repository.GetLastClosedShiftAsync(outletId, cancellationToken);

            // Only the first 10 history rows the repository returns for the outlet are examined,
            // and they are cut down to the caller's own shifts before the today check.
            var todayShifts = (await _repository.GetHistoryAsync(outletId, 10, cancellationToken))
                .Where(OwnsShift)
                .ToList();

            var localNow = ToOutletLocal(outlet, nowUtc);

            // Dates are compared in outlet local time. For an outlet five and a half hours ahead
            // of UTC, a shift opened at 20:00 UTC falls at 01:30 local on the next day, so it
            // counts toward that next day.
            var hasOpenedToday = todayShifts.Any(shift => ToOutletLocal(outlet, shift.OpenedAt).Date == localNow.Date);

            return new ShiftSummaryDto
            {
                OutletId = outlet.Id,
                OutletName = outlet.Name,
                SuggestedOpeningCash = last?.CountedCash ?? outlet.DefaultCashFloat,
                OpenParkedBills = 0,

                ShiftWindowLabel = policy.WindowLabel,
                ShiftPolicyMessage = BuildShiftOpenMessage(policy, canOpenCurrentUser),
                CanOpenCurrentUser = canOpenCurrentUser,
                CanEditOpeningCash = CanEditOpeningCash(),
                CanEditClosingSettlement = CanEditClosingSettlement(),

                HasShiftOpenedToday = hasOpenedToday,
                ShiftReminderTitle = hasOpenedToday ? string.Empty : "No shift opened yet for today",
                ShiftReminderMessage = hasOpenedToday
                    ? string.Empty
                    : hasScheduleDescription(outlet, policy.WindowLabel, canOpenCurrentUser)
            };
        }

        // An open shift is summarised live from invoices up to the current operation time.
        return await BuildSummaryAsync(current, nowUtc, cancellationToken);
    }

    /// <summary>
    /// Gate used before billing. The checks run in order, and each failure throws
    /// BusinessRuleException: cloud-write mode, outlet validity and access, an open shift for the
    /// caller, ownership of that shift, and finally the policy that blocks sales once the shift is
    /// overdue to close.
    /// </summary>
    public async Task<ShiftSummaryDto> RequireUsableOpenShiftAsync(int outletId, CancellationToken cancellationToken = default)
    {
        await _operationalModeGuard.EnsureCloudWriteAllowedAsync(outletId, cancellationToken);
        await ValidateOutletAsync(outletId, cancellationToken);

        var current = await _repository.GetOpenShiftAsync(outletId, _currentUser.UserId, _currentUser.StaffUserId, cancellationToken);

        if (current is null)
        {
            throw new BusinessRuleException("Open your shift for this outlet before billing.");
        }

        // The repository result is checked again with OwnsShift. That check compares staff IDs
        // when the caller has a staff ID and user IDs otherwise, so only the opener may bill on
        // the shift.
        if (!CanUseShiftForBilling(current))
        {

            var ownerName = string.IsNullOrWhiteSpace(current.OpenedByName) ? "another user" : current.OpenedByName;

            throw new BusinessRuleException($"This outlet has an open shift under {ownerName}. Open your own shift, or ask Owner Admin/Manager to close or recover that shift.");
        }

        var summary = await BuildSummaryAsync(current, OperationTimeUtc, cancellationToken);

        // This flag is true only when the outlet has BlockSalesAfterShiftGrace set and the shift
        // is past its expected close plus the grace minutes.
        if (summary.IsSalesBlockedByPolicy)
        {
            throw new BusinessRuleException(

                $"Shift {summary.ShiftNumber} is past its late-close allowance. Billing is paused until the shift owner or an authorized manager reconciles and closes it.");

        }

        return summary;
    }

    /// <summary>
    /// Lists shifts for an outlet, filtered by role. Super admins and owner admins see every row.
    /// Supervisors (managers, or holders of the close_other permission) see only rows that pass
    /// VisibleToManager. Everyone else sees only their own shifts. Rows go through ToDto, so totals
    /// are the stored fields and are not recomputed from invoices.
    /// </summary>
    public async Task<List<ShiftSummaryDto>> GetHistoryAsync(int outletId, int take = 50, CancellationToken cancellationToken = default)

    {

        await ValidateOutletAsync(outletId, cancellationToken);

        var shifts = await _repository.GetHistoryAsync(outletId, take, cancellationToken);

        // The two conditions are mutually exclusive and leave super admins and owner admins
        // unfiltered.
        if (CanSuperviseEmployeeShifts() && !_currentUser.IsSuperAdmin && !IsOwnerAdmin())
        {
            shifts = shifts.Where(VisibleToManager).ToList();
        }

        else if (!_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !CanSuperviseEmployeeShifts())
        {
            shifts = shifts.Where(OwnsShift).ToList();
        }

        return shifts
            .Select(shift => ToDto(shift, shift.Outlet?.Name ?? string.Empty))
            .ToList();

    }

    /// <summary>
    /// Returns null both when the shift does not exist and when the caller may not see it, so
    /// callers cannot tell the two cases apart. Outlet access is waived for the caller's own shift.
    /// A non-owner must also be an owner admin or a supervisor. Unlike GetHistoryAsync, no
    /// VisibleToManager filter applies here.
    /// </summary>
    public async Task<ShiftSummaryDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var shift = await _repository.GetByIdAsync(id, cancellationToken);

        if (shift is null)
        {
            return null;
        }

        // The Outlet navigation may not be loaded, so the outlet is fetched by ID. If it cannot be
        // found, a non-owner is refused.
        var shiftOutlet = shift.Outlet ?? await _repository.GetOutletAsync(shift.OutletId, cancellationToken);
        if (!_currentUser.IsSuperAdmin && !OwnsShift(shift) && (shiftOutlet is null || !CanAccessOutlet(shiftOutlet)))
        {
            return null;
        }

        if (!_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !CanSuperviseEmployeeShifts() && !OwnsShift(shift))
        {
            return null;
        }

        // Open shifts are recomputed live, while closed shifts return the snapshot stored when
        // they were closed.
        return shift.ClosedAt.HasValue
            ? ToDto(shift, shift.Outlet?.Name ?? string.Empty)
            : await BuildSummaryAsync(shift, OperationTimeUtc, cancellationToken);
    }

    /// <summary>
    /// Opens a shift for the caller or, as a delegate, for another employee. During replay, an
    /// operation that already produced a shift returns that shift and writes nothing, which keeps a
    /// repeated replay from creating a duplicate. This replay short-circuit runs before the
    /// operational-mode guard.
    /// </summary>
    public async Task<ShiftSummaryDto> OpenAsync(OpenShiftDto request, CancellationToken cancellationToken = default)
    {
        if (_replayContext.IsReplay && _replayContext.OperationId is { } opId)
        {
            var replayedShift = await _repository.GetBySourceOperationIdAsync(opId, cancellationToken);
            if (replayedShift is not null)
            {
                return replayedShift.ClosedAt.HasValue
                    ? ToDto(replayedShift, replayedShift.Outlet?.Name ?? string.Empty)
                    : await BuildSummaryAsync(replayedShift, OperationTimeUtc, cancellationToken);
            }
        }

        await _operationalModeGuard.EnsureCloudWriteAllowedAsync(request.OutletId, cancellationToken);

        var outlet = await ValidateOutletAsync(request.OutletId, cancellationToken);
        var target = await ResolveOpenTargetAsync(request, outlet, cancellationToken);

        EmployeeShiftAssignment? resolvedAssignment = null;
        // Roster resolution runs only when the target has a staff ID. A supervisor who gives an
        // override reason may open despite a roster rule failure. The exception is swallowed,
        // resolvedAssignment stays null, and the outlet-window policy further down decides
        // instead.
        if (target.StaffUserId is { } targetStaffUserId)
        {
            try
            {
                resolvedAssignment = await _shiftRosterService.ResolveForOpenAsync(

                    outlet.Id,

                    targetStaffUserId,

                    request.EmployeeShiftAssignmentId,

                    OperationTimeUtc,

                    cancellationToken);

            }
            catch (BusinessRuleException) when (CanSuperviseEmployeeShifts() && !string.IsNullOrWhiteSpace(request.AssignmentOverrideReason))
            {
            }
        }

        // Duplicates are checked per target person, so several employees can each hold one open
        // shift at the same outlet.
        var existing = await _repository.GetOpenShiftAsync(request.OutletId, target.UserId, target.StaffUserId, cancellationToken);
        if (existing is not null)

        {
            throw new BusinessRuleException($"{(string.IsNullOrWhiteSpace(existing.OpenedByName) ? "another user" : existing.OpenedByName)} already has an open shift at this outlet.");
        }

        // The outlet's window and manual-open policy applies only when no roster assignment was
        // resolved. A resolved assignment skips this check entirely.
        ShiftPolicyState? fallbackPolicy = null;
        if (resolvedAssignment is null)
        {
            fallbackPolicy = EvaluateShiftPolicy(outlet, OperationTimeUtc);
            if (!fallbackPolicy.CanOpenShift)
            {
                throw new BusinessRuleException(fallbackPolicy.Message);
            }

            if (!CanOpenShiftForCurrentUser(fallbackPolicy))
            {
                throw new BusinessRuleException(BuildShiftOpenMessage(fallbackPolicy, false));
            }
        }

        // The system opening cash is the last closed shift's counted cash, or the outlet default
        // float if there is none. A caller who may not edit opening cash is forced to the system
        // value. The request is updated too, so the offline payload recorded below carries the
        // amount actually used.
        var lastClosedShift = await _repository.GetLastClosedShiftAsync(request.OutletId, cancellationToken);
        var systemOpeningCash = lastClosedShift?.CountedCash ?? outlet.DefaultCashFloat;
        var effectiveOpeningCash = request.OpeningCash;
        if (!CanEditOpeningCash())
        {
            effectiveOpeningCash = systemOpeningCash;
            request.OpeningCash = effectiveOpeningCash;
        }

        // An override counts only for callers allowed to edit. For example, if the system value is
        // 2000 and an owner enters 2500, a reason in Notes is required and the audit log records a
        // difference of 500.
        var openingCashOverridden = CanEditOpeningCash() && effectiveOpeningCash != systemOpeningCash;
        if (openingCashOverridden && string.IsNullOrWhiteSpace(request.Notes))
        {
            throw new BusinessRuleException("Enter an opening cash override reason. The manager action will be recorded in the shift audit trail.");
        }

        var now = OperationTimeUtc;
        // Joins the free-text notes with a prefixed roster override reason and drops blank parts.
        // For example, "Late start" and " swap " become "Late start | Roster override: swap".
        var assignmentOverrideReason = new[] { request.Notes, string.IsNullOrWhiteSpace(request.AssignmentOverrideReason) ? string.Empty : "Roster override: " + request.AssignmentOverrideReason.Trim() }
            .Where(x => !string.IsNullOrWhiteSpace(x));
        // During replay, the shift number is the reserved number. Otherwise it is "SHIFT-", a
        // 14-digit UTC timestamp, "-" and a 32-character GUID, cut to 31 characters, which keeps
        // 10 hex digits of the GUID.
        var shift = new ShiftSession
        {
            ClientTenantId = ResolveTenantId(outlet),
            OutletId = outlet.Id,
            EmployeeShiftAssignmentId = resolvedAssignment?.Id,
            ShiftTemplateId = resolvedAssignment?.ShiftTemplateId,
            ScheduledStartAtUtc = resolvedAssignment?.ScheduledStartAtUtc,
            ScheduledEndAtUtc = resolvedAssignment?.ScheduledEndAtUtc,
            OpenedByUserId = target.UserId,
            OpenedByStaffUserId = target.StaffUserId,
            OpenedByName = target.Name,
            ShiftNumber = _replayContext.IsReplay && !string.IsNullOrWhiteSpace(_replayContext.ReservedDocumentNumber)
                ? _replayContext.ReservedDocumentNumber.Trim()
                : $"SHIFT-{now:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..31],
            SourceOperationId = _replayContext.OperationId,
            OpeningCash = effectiveOpeningCash,
            Notes = BuildOpenShiftNotes(string.Join(" | ", assignmentOverrideReason), target, outlet),
            OpenedAt = now,
            UpdatedAt = now,
            Status = "Open"
        };

        // The shift is saved before the audit log and offline record are built, because both read
        // shift.Id. Each of the up to three saves is inside one transaction, so a failure in any
        // of them undoes the new shift as well.
        await _unitOfWork.BeginTransactionAsync(cancellationToken);

        try
        {
            await _repository.AddAsync(shift, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            if (openingCashOverridden)
            {
                await _repository.AddCashAuditAsync(
                    BuildCashAudit(shift, "OPENING_CASH_OVERRIDE", systemOpeningCash, effectiveOpeningCash, request.Notes, now),
                    cancellationToken);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }

            var operationId = await _offlineOperationRecorder.RecordAsync(
                entityType: "Shift",
                action: "Open",
                entityKey: shift.ShiftNumber,
                payload: new OutletOfflineShiftOpenOperationDto
                {
                    Request = request,
                    LocalShiftId = shift.Id,
                    LocalShiftNumber = shift.ShiftNumber,
                    OccurredAtUtc = now
                },
                cancellationToken: cancellationToken);

            // When the recorder returns an ID, it is stamped onto the shift so a later replay of
            // that operation finds this shift through GetBySourceOperationIdAsync.
            if (operationId.HasValue)
            {
                shift.SourceOperationId = operationId;
                _repository.Update(shift);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }

            await _unitOfWork.CommitTransactionAsync(cancellationToken);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }

        // The summary uses the same `now` stamped on the shift, so its invoice window starts and
        // ends at the opening instant.
        return await BuildSummaryAsync(shift, now, cancellationToken);
    }

    /// <summary>
    /// Closes a shift. It loads the shift and checks write mode, treats an already-closed shift as
    /// a no-op during replay, and checks who may close. It computes live totals at `now` and
    /// refuses while parked bills remain. It then fixes the cash settlement, copies the totals onto
    /// the entity, rebuilds the reconciliation lines, stamps the closer, and saves everything
    /// together with any audit log and an offline record in one transaction.
    /// </summary>
    public async Task<ShiftSummaryDto> CloseAsync(CloseShiftDto request, CancellationToken cancellationToken = default)
    {
        var shift = await _repository.GetByIdAsync(request.ShiftId, cancellationToken)
            ?? throw new BusinessRuleException("Shift not found.");
        await _operationalModeGuard.EnsureCloudWriteAllowedAsync(shift.OutletId, cancellationToken);

        // During replay, an already-closed shift returns its stored snapshot instead of failing,
        // so the replayed close stays idempotent.
        if (shift.ClosedAt.HasValue)
        {
            if (_replayContext.IsReplay)
            {
                return ToDto(shift, shift.Outlet?.Name ?? string.Empty);
            }

            throw new BusinessRuleException("Shift is already closed.");
        }

        // ValidateOutletAsync runs only when the Outlet navigation is not loaded. For a loaded
        // outlet, access is decided inside CanCloseShiftAsync.
        var outlet = shift.Outlet ?? await ValidateOutletAsync(shift.OutletId, cancellationToken);

        if (!await CanCloseShiftAsync(shift, outlet, cancellationToken))
        {
            var ownerName = string.IsNullOrWhiteSpace(shift.OpenedByName) ? "another user" : shift.OpenedByName;

            throw new BusinessRuleException($"You cannot close {ownerName}'s shift. Owner Admin may close any employee shift. A Manager needs the 'Close another employee's shift' permission, access to this outlet, and manager recovery enabled in the outlet shift policy.");
        }

        var now = OperationTimeUtc;

        var summary = await BuildSummaryAsync(shift, now, cancellationToken);

        // Parked bills are counted for the shift opener's IDs at the outlet, not for the caller.
        if (summary.OpenParkedBills > 0)
        {
            throw new BusinessRuleException($"Resolve {summary.OpenParkedBills} parked bill(s) before closing this shift.");
        }

        // Without settlement rights, counted cash is forced to the expected cash and the lines are
        // replaced by the four system lines, so closingCashOverridden below is always false for
        // such callers.
        var canEditSettlement = CanEditClosingSettlement();
        if (!canEditSettlement)
        {
            request.CountedCash = summary.ExpectedCash;
            request.ReconciliationLines = BuildSystemControlledReconciliation(summary);
        }

        // For example, with expected cash 3200 and counted cash 3150, the variance is -50 (a
        // shortage). A reason is then required, and the audit log records a difference of -50.
        var closingCashOverridden = canEditSettlement && request.CountedCash != summary.ExpectedCash;
        if (closingCashOverridden && string.IsNullOrWhiteSpace(request.Notes))
        {
            throw new BusinessRuleException("Enter a closing cash override reason. The manager action will be recorded in the shift audit trail.");
        }

        shift.CountedCash = request.CountedCash;
        shift.ExpectedCash = summary.ExpectedCash;
        shift.CashVariance = request.CountedCash - summary.ExpectedCash;
        shift.TotalSales = summary.TotalSales;
        shift.CashSales = summary.CashSales;
        shift.CardSales = summary.CardSales;
        shift.UpiSales = summary.UpiSales;
        shift.CreditSales = summary.CreditSales;
        shift.InvoiceCount = summary.InvoiceCount;
        shift.OpenParkedBills = summary.OpenParkedBills;
        // Editors keep their own note. For other callers, the system note is appended after any
        // note they gave.
        shift.Notes = canEditSettlement ? request.Notes.Trim() : AppendAuditNote(request.Notes, "Closing settlement was system-controlled because the user did not have cash override permission.");
        // Previous reconciliation lines are discarded, so lines from the request replace them
        // completely.
        shift.ReconciliationLines.Clear();

        var lineOrder = 0;

        // Lines with a blank payment mode are skipped and do not advance the counter. A positive
        // DisplayOrder is kept; otherwise the line's position among kept lines is used. For
        // example, orders 0, 0, 5 become 1, 2, 5.
        foreach (var line in request.ReconciliationLines.Where(line => !string.IsNullOrWhiteSpace(line.PaymentMode)))
        {

            lineOrder++;

            shift.ReconciliationLines.Add(new ShiftReconciliationLine
            {
                ClientTenantId = shift.ClientTenantId,
                OutletId = shift.OutletId,
                PaymentMode = line.PaymentMode.Trim(),

                PaymentLabel = string.IsNullOrWhiteSpace(line.PaymentLabel) ? line.PaymentMode.Trim() : line.PaymentLabel.Trim(),

                SystemAmount = line.SystemAmount,
                ManualAmount = line.ManualAmount,
                Difference = line.Difference,

                Note = line.Note.Trim(),
                DisplayOrder = line.DisplayOrder > 0 ? line.DisplayOrder : lineOrder,
                CreatedAt = now
            });
        }

        // The closer is the current caller, which can be a different person from the opener.
        shift.ClosedAt = now;
        shift.ClosedByUserId = _currentUser.UserId;
        shift.ClosedByStaffUserId = _currentUser.StaffUserId;
        shift.ClosedByName = ResolveCurrentUserName();
        shift.UpdatedAt = now;
        shift.Status = "Closed";

        // The entity is already populated, so a single save writes the shift, its new lines and
        // any audit log together.
        await _unitOfWork.BeginTransactionAsync(cancellationToken);

        try
        {
            _repository.Update(shift);
            if (closingCashOverridden)
            {
                await _repository.AddCashAuditAsync(
                    BuildCashAudit(shift, "CLOSING_CASH_OVERRIDE", summary.ExpectedCash, request.CountedCash, request.Notes, now),
                    cancellationToken);
            }
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Unlike the open path, the operation ID returned here is not written back to the
            // shift.
            await _offlineOperationRecorder.RecordAsync(
                entityType: "Shift",
                action: "Close",
                entityKey: shift.ShiftNumber,
                payload: new OutletOfflineShiftCloseOperationDto
                {
                    Request = request,
                    OutletId = shift.OutletId,
                    LocalShiftId = shift.Id,
                    LocalShiftNumber = shift.ShiftNumber,
                    OccurredAtUtc = now
                },
                cancellationToken: cancellationToken);

            await _unitOfWork.CommitTransactionAsync(cancellationToken);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }

        // Built from the stored snapshot just written, so the figures match what was persisted.
        return ToDto(shift, shift.Outlet?.Name ?? string.Empty);
    }

    /// <summary>
    /// Computes live totals for a shift from its invoices, up to toUtc, together with policy flags,
    /// reminders and permission flags for the caller. Sales returns count negatively in every
    /// total. InvoiceCount counts only non-return invoices.
    /// </summary>
    private async Task<ShiftSummaryDto> BuildSummaryAsync(ShiftSession shift, DateTime toUtc, CancellationToken cancellationToken)

    {
        var outlet = shift.Outlet ?? await _repository.GetOutletAsync(shift.OutletId, cancellationToken)
            ?? throw new BusinessRuleException("Selected outlet was not found.");

        var policy = EvaluateShiftPolicy(outlet, toUtc, shift);
        var canOpenCurrentUser = CanOpenShiftForCurrentUser(policy);

        // Invoices are limited by shift, outlet and the range from OpenedAt to toUtc.
        var invoices = await _repository.GetInvoicesAsync(shift.Id, shift.OutletId, shift.OpenedAt, toUtc, cancellationToken);

        // Sums one payment method across invoices, with returns negated. For example, an invoice
        // paid 600 in cash plus a return refunded 200 in cash gives cash sales of 400.
        decimal Sum(PaymentMethod method) => invoices
            .Sum(invoice =>
                (invoice.IsSalesReturn ? -1m : 1m) *
                invoice.Payments.Where(payment => payment.Method == method).Sum(payment => payment.Amount));

        var cashSales = Sum(PaymentMethod.Cash);
        var cardSales = Sum(PaymentMethod.Card);
        var upiSales = Sum(PaymentMethod.UPI);

        // Credit is the part of each invoice's grand total not covered by cash, card or UPI,
        // floored at zero for each invoice. For example, a total of 1000 paid with 600 cash and
        // 100 card adds 300. Payments by any other method also end up counted here, and
        // overpayment never lowers credit.
        var creditSales = invoices.Sum(invoice =>
            (invoice.IsSalesReturn ? -1m : 1m) *
            Math.Max(
                0,
                invoice.GrandTotal - invoice.Payments
                    .Where(payment => payment.Method is PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.UPI)
                    .Sum(payment => payment.Amount)));

        // Gross sales are net of returns because return invoices are subtracted.
        var grossSales = invoices.Sum(invoice =>
            (invoice.IsSalesReturn ? -1m : 1m) * invoice.GrandTotal);

        var localNow = ToOutletLocal(outlet, toUtc);
        var localOpenedAt = ToOutletLocal(outlet, shift.OpenedAt);
        // A shift is stale when it is still open and was opened on an earlier outlet-local date
        // than toUtc.
        var isStaleOpenShift = !shift.ClosedAt.HasValue && localOpenedAt.Date < localNow.Date;

        var reminderTitle = string.Empty;
        var reminderMessage = string.Empty;

        // The stale reminder takes precedence, so an overdue message appears only for a shift
        // opened on the current local day.
        if (isStaleOpenShift)
        {
            reminderTitle = "Open shift from previous business day";
            reminderMessage =
                $"Shift {shift.ShiftNumber} was opened on {localOpenedAt:dd MMM yyyy hh:mm tt} and is still open. Close or recover it before starting another session.";
        }
        else if (policy.IsCloseOverdue)
        {
            reminderTitle = "Shift overdue to close";
            reminderMessage = policy.Message;
        }

        // HasShiftOpenedToday is always true here. ExpectedCash is the opening cash plus net cash
        // sales. CashVariance shows 0 whenever CountedCash is 0, which covers a shift that has not
        // been counted yet.
        return new ShiftSummaryDto
        {
            Id = shift.Id,
            OutletId = shift.OutletId,
            OutletName = shift.Outlet?.Name ?? string.Empty,
            OpenedByUserId = shift.OpenedByUserId,
            OpenedByStaffUserId = shift.OpenedByStaffUserId,
            OpenedByName = shift.OpenedByName,
            ClosedByUserId = shift.ClosedByUserId,
            ClosedByStaffUserId = shift.ClosedByStaffUserId,
            ClosedByName = shift.ClosedByName,
            ShiftNumber = shift.ShiftNumber,
            OpenedAt = shift.OpenedAt,
            ClosedAt = shift.ClosedAt,
            OpeningCash = shift.OpeningCash,
            SuggestedOpeningCash = shift.OpeningCash,
            CountedCash = shift.CountedCash,
            CashSales = cashSales,
            CardSales = cardSales,
            UpiSales = upiSales,
            CreditSales = creditSales,
            TotalSales = grossSales,
            InvoiceCount = invoices.Count(x => !x.IsSalesReturn),

            OpenParkedBills = await _repository.GetOpenParkedBillCountAsync(shift.OutletId, shift.OpenedByUserId, shift.OpenedByStaffUserId, cancellationToken),

            ExpectedCash = shift.OpeningCash + cashSales,
            CashVariance = shift.CountedCash == 0 ? 0 : shift.CountedCash - (shift.OpeningCash + cashSales),
            Notes = shift.Notes,
            Status = shift.Status,
            IsOwnedByCurrentUser = OwnsShift(shift),
            CanCloseCurrentUser = CanManageShift(shift, outlet),
            ShiftWindowLabel = policy.WindowLabel,
            ShiftPolicyMessage = policy.Message,
            CanOpenCurrentUser = canOpenCurrentUser,
            IsCloseOverdue = policy.IsCloseOverdue,
            IsSalesBlockedByPolicy = outlet.BlockSalesAfterShiftGrace && policy.IsCloseOverdue,
            OutletTimeZoneId = ResolveOutletTimeZone(outlet).Id,
            ExpectedCloseAtUtc = policy.ExpectedCloseAtUtc,

            IsStaleOpenShift = isStaleOpenShift,
            HasShiftOpenedToday = true,
            ShiftReminderTitle = reminderTitle,

            ShiftReminderMessage = reminderMessage,
            ManagerOverrideAllowed = !OwnsShift(shift) &&

                outlet.AllowManagerCloseOtherUsersShift &&
                (IsManager() || _currentUser.HasPermission("finance.shift.close_other")),
            CanEditOpeningCash = CanEditOpeningCash(),
            CanEditClosingSettlement = CanEditClosingSettlement(),
            ReconciliationLines = shift.ReconciliationLines
                .OrderBy(line => line.DisplayOrder)
                .ThenBy(line => line.Id)
                .Select(ToReconciliationDto)
                .ToList()
        };
    }

    /// <summary>
    /// Checks run in order: the outlet exists, then it is active, then the caller may access it.
    /// Each check throws BusinessRuleException, and super admins skip only the access check.
    /// </summary>
    private async Task<Outlet> ValidateOutletAsync(int outletId, CancellationToken cancellationToken)
    {
        var outlet = await _repository.GetOutletAsync(outletId, cancellationToken)
            ?? throw new BusinessRuleException("Selected outlet was not found.");

        if (!outlet.IsActive)
        {
            throw new BusinessRuleException("Selected outlet is inactive.");
        }

        if (!_currentUser.IsSuperAdmin && !CanAccessOutlet(outlet))
        {

            throw new BusinessRuleException("Selected outlet does not belong to your client account.");
        }

        return outlet;
    }

    /// <summary>
    /// A caller with a tenant is refused any outlet of another tenant. A caller without a tenant
    /// skips that comparison. Owner admins may then access any outlet; other users need the outlet
    /// in their assigned OutletIds.
    /// </summary>
    private bool CanAccessOutlet(Outlet outlet)
    {
        if (_currentUser.IsSuperAdmin)

        {
            return true;
        }

        if (_currentUser.ClientTenantId is not null && outlet.ClientTenantId != _currentUser.ClientTenantId)

        {
            return false;
        }

        return IsOwnerAdmin() || _currentUser.OutletIds.Contains(outlet.Id);
    }

    /// <summary>
    /// Super admins record the outlet's tenant. Other callers record their own tenant, falling back
    /// to the outlet's tenant when they have none.
    /// </summary>
    private int? ResolveTenantId(Outlet outlet)
    {
        if (_currentUser.IsSuperAdmin)

        {
            return outlet.ClientTenantId;
        }

        return _currentUser.ClientTenantId ?? outlet.ClientTenantId;

    }

    /// <summary>
    /// Maps the stored snapshot without reading invoices. Window label and message are evaluated at
    /// the close time, or the open time for an open shift. Overdue, expected-close and can-open
    /// flags use the current operation time. When Outlet is not loaded, the label is "Any time",
    /// CanOpenCurrentUser is true, overdue is false, and the date comparisons fall back to UTC
    /// through ResolveOutletTimeZone.
    /// </summary>
    private ShiftSummaryDto ToDto(ShiftSession shift, string outletName) => new()
    {
        Id = shift.Id,
        OutletId = shift.OutletId,
        OutletName = outletName,
        OpenedByUserId = shift.OpenedByUserId,
        OpenedByStaffUserId = shift.OpenedByStaffUserId,
        OpenedByName = shift.OpenedByName,
        ClosedByUserId = shift.ClosedByUserId,
        ClosedByStaffUserId = shift.ClosedByStaffUserId,
        ClosedByName = shift.ClosedByName,
        ShiftNumber = shift.ShiftNumber,
        OpenedAt = shift.OpenedAt,
        ClosedAt = shift.ClosedAt,
        OpeningCash = shift.OpeningCash,
        SuggestedOpeningCash = shift.OpeningCash,
        CountedCash = shift.CountedCash,
        ExpectedCash = shift.ExpectedCash,
        CashVariance = shift.CashVariance,
        TotalSales = shift.TotalSales,
        CashSales = shift.CashSales,
        CardSales = shift.CardSales,
        UpiSales = shift.UpiSales,
        CreditSales = shift.CreditSales,
        InvoiceCount = shift.InvoiceCount,
        OpenParkedBills = shift.OpenParkedBills,
        Notes = shift.Notes,
        Status = shift.Status,
        IsOwnedByCurrentUser = OwnsShift(shift),
        CanCloseCurrentUser = CanManageShift(shift, shift.Outlet),
        ShiftWindowLabel = shift.Outlet is null ? "Any time" : EvaluateShiftPolicy(shift.Outlet, shift.ClosedAt ?? shift.OpenedAt, shift).WindowLabel,
        ShiftPolicyMessage = shift.Outlet is null ? string.Empty : EvaluateShiftPolicy(shift.Outlet, shift.ClosedAt ?? shift.OpenedAt, shift).Message,
        CanOpenCurrentUser = shift.Outlet is null || CanOpenShiftForCurrentUser(EvaluateShiftPolicy(shift.Outlet, OperationTimeUtc, shift)),
        IsCloseOverdue = shift.Outlet is not null && shift.ClosedAt is null && EvaluateShiftPolicy(shift.Outlet, OperationTimeUtc, shift).IsCloseOverdue,
        IsStaleOpenShift = shift.ClosedAt is null && ToOutletLocal(shift.Outlet, shift.OpenedAt).Date < ToOutletLocal(shift.Outlet, OperationTimeUtc).Date,

        HasShiftOpenedToday = ToOutletLocal(shift.Outlet, shift.OpenedAt).Date == ToOutletLocal(shift.Outlet, OperationTimeUtc).Date,

        ShiftReminderTitle = shift.ClosedAt is null && ToOutletLocal(shift.Outlet, shift.OpenedAt).Date < ToOutletLocal(shift.Outlet, OperationTimeUtc).Date
            ? "Open shift from previous business day"
            : string.Empty,
        ShiftReminderMessage = shift.ClosedAt is null && ToOutletLocal(shift.Outlet, shift.OpenedAt).Date < ToOutletLocal(shift.Outlet, OperationTimeUtc).Date
            ? $"Shift {shift.ShiftNumber} was opened on {ToOutletLocal(shift.Outlet, shift.OpenedAt):dd MMM yyyy hh:mm tt} and is still open."
            : string.Empty,
        IsSalesBlockedByPolicy = shift.Outlet?.BlockSalesAfterShiftGrace == true && shift.ClosedAt is null && EvaluateShiftPolicy(shift.Outlet, OperationTimeUtc, shift).IsCloseOverdue,
        OutletTimeZoneId = ResolveOutletTimeZone(shift.Outlet).Id,
        ExpectedCloseAtUtc = shift.Outlet is null ? null : EvaluateShiftPolicy(shift.Outlet, OperationTimeUtc, shift).ExpectedCloseAtUtc,
        ManagerOverrideAllowed = !OwnsShift(shift) && shift.Outlet?.AllowManagerCloseOtherUsersShift == true && (IsManager() || _currentUser.HasPermission("finance.shift.close_other")),
        CanEditOpeningCash = CanEditOpeningCash(),
        CanEditClosingSettlement = CanEditClosingSettlement(),
        ReconciliationLines = shift.ReconciliationLines
            .OrderBy(line => line.DisplayOrder)
            .ThenBy(line => line.Id)
            .Select(ToReconciliationDto)
            .ToList()
    };

    /// <summary>
    /// Allowed for super admins, owner admins, and managers who hold the cash_override permission.
    /// A non-manager with that permission is not allowed.
    /// </summary>
    private bool CanEditOpeningCash()
    {
        return _currentUser.IsSuperAdmin ||
               IsOwnerAdmin() ||
               (IsManager() && _currentUser.HasPermission("finance.shift.cash_override"));
    }

    /// <summary>
    /// Uses the same rule as CanEditOpeningCash, applied to the counted cash and reconciliation
    /// lines at close.
    /// </summary>
    private bool CanEditClosingSettlement()
    {
        return _currentUser.IsSuperAdmin ||
               IsOwnerAdmin() ||
               (IsManager() && _currentUser.HasPermission("finance.shift.cash_override"));
    }

    /// <summary>
    /// Difference is override minus system, so a positive value means more cash than the system
    /// computed. The reason is trimmed; both callers reach this only after rejecting a blank
    /// reason. Super admins are recorded with the role code "SUPERADMIN".
    /// </summary>
    private ShiftCashAuditLog BuildCashAudit(
        ShiftSession shift,
        string actionCode,
        decimal systemAmount,
        decimal overrideAmount,
        string reason,
        DateTime createdAt)
    {
        return new ShiftCashAuditLog
        {
            ClientTenantId = shift.ClientTenantId,
            OutletId = shift.OutletId,
            ShiftSessionId = shift.Id,
            ShiftNumber = shift.ShiftNumber,
            ActionCode = actionCode,
            SystemAmount = systemAmount,
            OverrideAmount = overrideAmount,
            Difference = overrideAmount - systemAmount,
            Reason = reason.Trim(),
            ActorUserId = _currentUser.UserId,
            ActorStaffUserId = _currentUser.StaffUserId,
            ActorName = ResolveCurrentUserName(),
            ActorRoleCode = _currentUser.IsSuperAdmin ? "SUPERADMIN" : _currentUser.RoleCode,
            CreatedAt = createdAt
        };
    }

    /// <summary>
    /// For example, the note " short by 10 " becomes "short by 10" followed by a newline and the
    /// audit text. A blank note yields only the audit text.
    /// </summary>
    private static string? AppendAuditNote(string? note, string auditNote)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return auditNote;
        }

        return note.Trim() + Environment.NewLine + auditNote;
    }

    /// <summary>
    /// Builds the fixed four-line settlement used when the caller may not edit the close. Every
    /// line's manual amount equals its system amount, so each difference is zero.
    /// </summary>
    private static List<ShiftReconciliationLineDto> BuildSystemControlledReconciliation(ShiftSummaryDto summary)
    {
        return
        [
            new ShiftReconciliationLineDto
            {
                // The cash line holds expected cash, which is opening float plus net cash sales,
                // not cash sales alone, so it matches the counted cash forced in CloseAsync.
                PaymentMode = "cash",
                PaymentLabel = "Cash",
                SystemAmount = summary.ExpectedCash,
                ManualAmount = summary.ExpectedCash,
                Difference = 0,
                Note = "System-controlled settlement",
                DisplayOrder = 1
            },
            new ShiftReconciliationLineDto
            {
                PaymentMode = "card",
                PaymentLabel = "Card",
                SystemAmount = summary.CardSales,
                ManualAmount = summary.CardSales,
                Difference = 0,
                Note = "System-controlled settlement",
                DisplayOrder = 2
            },
            new ShiftReconciliationLineDto
            {
                PaymentMode = "upi",
                PaymentLabel = "UPI",
                SystemAmount = summary.UpiSales,
                ManualAmount = summary.UpiSales,
                Difference = 0,
                Note = "System-controlled settlement",
                DisplayOrder = 3
            },
            new ShiftReconciliationLineDto
            {
                PaymentMode = "credit",
                PaymentLabel = "Credit / Due",
                SystemAmount = summary.CreditSales,
                ManualAmount = summary.CreditSales,
                Difference = 0,
                Note = "System-controlled settlement",
                DisplayOrder = 4
            }
        ];
    }

    /// <summary>
    /// When the caller has a staff ID, ownership matches only on OpenedByStaffUserId. Otherwise it
    /// matches on OpenedByUserId. A caller with neither ID owns nothing.
    /// </summary>
    private bool OwnsShift(ShiftSession shift)
    {
        var currentStaffUserId = _currentUser.StaffUserId ?? _currentUser.UserId;

        return currentStaffUserId.HasValue &&
               ((_currentUser.StaffUserId.HasValue && shift.OpenedByStaffUserId == _currentUser.StaffUserId)
                || (!_currentUser.StaffUserId.HasValue && _currentUser.UserId.HasValue && shift.OpenedByUserId == _currentUser.UserId));
    }

    private static bool OpenedByStaffUser(ShiftSession shift)
    {
        return shift.OpenedByStaffUserId.HasValue;
    }

    /// <summary>
    /// Hides shifts with no staff ID, shifts whose user and staff IDs differ, and shifts whose
    /// opener name is "Super Admin" or "Owner Admin", the fallback names ResolveCurrentUserName
    /// produces. Delegate-opened shifts store the same ID in both fields, so they pass the ID
    /// check.
    /// </summary>
    private static bool VisibleToManager(ShiftSession shift)
    {
        if (!shift.OpenedByStaffUserId.HasValue ||
            shift.OpenedByUserId != shift.OpenedByStaffUserId ||
            string.Equals(shift.OpenedByName, "Super Admin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(shift.OpenedByName, "Owner Admin", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Feeds the CanCloseCurrentUser display flag. The actual close is decided by
    /// CanCloseShiftAsync, which also checks outlet access and the opener's role.
    /// </summary>
    private bool CanManageShift(ShiftSession shift, Outlet? outlet = null)
    {
        if (OwnsShift(shift))
        {
            return true;
        }

        if (_currentUser.IsSuperAdmin || IsOwnerAdmin())
        {
            return true;
        }
        return outlet?.AllowManagerCloseOtherUsersShift == true &&
               OpenedByStaffUser(shift) &&
               (IsManager() || _currentUser.HasPermission("finance.shift.close_other"));
    }

    /// <summary>
    /// Owners of the shift and super admins may always close it, and owner admins may when they can
    /// access the outlet. Any other caller needs the outlet's manager-close setting, outlet access,
    /// the manager role or the close_other permission, and an opener with a staff ID whose role
    /// passes CanManagerOpenForRole. An unknown or blank role refuses.
    /// </summary>
    private async Task<bool> CanCloseShiftAsync(ShiftSession shift, Outlet outlet, CancellationToken cancellationToken)
    {
        if (OwnsShift(shift) || _currentUser.IsSuperAdmin)
        {
            return true;
        }

        if (IsOwnerAdmin())
        {
            return CanAccessOutlet(outlet);
        }

        if (!outlet.AllowManagerCloseOtherUsersShift ||
            !CanAccessOutlet(outlet) ||
            (!IsManager() && !_currentUser.HasPermission("finance.shift.close_other")) ||
            shift.OpenedByStaffUserId is not { } staffUserId)
        {
            return false;
        }

        var roleCode = await _repository.GetStaffRoleCodeAsync(staffUserId, cancellationToken);
        return !string.IsNullOrWhiteSpace(roleCode) && CanManagerOpenForRole(roleCode);
    }
    private bool CanUseShiftForBilling(ShiftSession shift)
    {

        return OwnsShift(shift);

    }

    /// <summary>
    /// Returns false when the policy blocks opening, and true when opening needs no manual
    /// override. A manual override is limited to super admins, owner admins and managers.
    /// </summary>
    private bool CanOpenShiftForCurrentUser(ShiftPolicyState policy)
    {
        if (!policy.CanOpenShift)
        {
            return false;
        }

        if (!policy.UsesManualOverride)
        {
            return true;
        }

        return _currentUser.IsSuperAdmin || IsOwnerAdmin() || IsManager();
    }

    /// <summary>
    /// Self-open applies when no positive target ID is given or the target is the caller's own
    /// staff ID. A caller without a staff ID who is not a super admin or owner admin is matched to
    /// a staff record with their user ID at this outlet, and that record is adopted only if its
    /// role code equals the caller's. Delegate opens are limited to super admins, owner admins and
    /// managers, and the target must resolve for this outlet.
    /// </summary>
    private async Task<OpenShiftTarget> ResolveOpenTargetAsync(OpenShiftDto request, Outlet outlet, CancellationToken cancellationToken)
    {
        if (!request.OpenForStaffUserId.HasValue || request.OpenForStaffUserId <= 0 || request.OpenForStaffUserId == _currentUser.StaffUserId)
        {
            int? currentDelegateStaffUserId = _currentUser.StaffUserId;
            if (currentDelegateStaffUserId is null && !_currentUser.IsSuperAdmin && !IsOwnerAdmin() && _currentUser.UserId is { } currentDelegateUserId)
            {
                var currentDelegate = await _repository.GetStaffOpenTargetAsync(outlet.Id, currentDelegateUserId, cancellationToken);
                if (currentDelegate is not null && string.Equals(currentDelegate.RoleCode, _currentUser.RoleCode, StringComparison.OrdinalIgnoreCase))
                {
                    currentDelegateStaffUserId = currentDelegate.Id;
                }
            }

            return new OpenShiftTarget(_currentUser.UserId, currentDelegateStaffUserId, ResolveOpenedByName(), false);
        }

        if (!_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !IsManager())
        {
            throw new BusinessRuleException("Only Super Admin, Owner Admin, or Manager can open a shift for another employee.");
        }

        var delegateTarget = await _repository.GetStaffOpenTargetAsync(outlet.Id, request.OpenForStaffUserId.Value, cancellationToken)
                             ?? throw new BusinessRuleException("Selected employee is inactive or does not have access to this outlet.");

        if (IsManager() && !_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !CanManagerOpenForRole(delegateTarget.RoleCode))
        {
            throw new BusinessRuleException("Managers can open emergency shifts only for cashier, kitchen, delivery, or inventory staff.");
        }

        // The staff ID fills both user and staff slots. This is why VisibleToManager and OwnsShift
        // treat the opened shift as the employee's own.
        return new OpenShiftTarget(delegateTarget.Id, delegateTarget.Id, delegateTarget.FullName, true);
    }

    /// <summary>
    /// Case-insensitive. Only OWNER, MANAGER and SUPERADMIN are excluded; any other role code,
    /// including one not listed in the manager error message, is accepted.
    /// </summary>
    private static bool CanManagerOpenForRole(string roleCode)
    {
        return !string.Equals(roleCode, "OWNER", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(roleCode, "MANAGER", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(roleCode, "SUPERADMIN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For a delegate open, it appends an emergency line naming the employee, the caller and the
    /// outlet-local time. For example, a blank note plus a delegate open gives only the emergency
    /// line.
    /// </summary>
    private string BuildOpenShiftNotes(string? notes, OpenShiftTarget target, Outlet outlet)
    {
        var baseNotes = (notes ?? string.Empty).Trim();
        if (!target.OpenedByDelegate)
        {
            return baseNotes;
        }

        var delegateNote = $"Emergency shift opened for {target.Name} by {ResolveCurrentUserName()} at {ToOutletLocal(outlet, OperationTimeUtc):dd MMM yyyy hh:mm tt}.";
        return string.IsNullOrWhiteSpace(baseNotes) ? delegateNote : baseNotes + Environment.NewLine + delegateNote;
    }

    /// <summary>
    /// The manual-open wording replaces the policy message only when the window needs an override
    /// that this caller cannot use.
    /// </summary>
    private string BuildShiftOpenMessage(ShiftPolicyState policy, bool canOpenCurrentUser)

    {

        if (canOpenCurrentUser || !policy.UsesManualOverride)
        {
            return policy.Message;
        }

        return $"Outside the scheduled shift window ({policy.WindowLabel}). Manual open is allowed only for Super Admin, Owner Admin, or Manager.";

    }

    /// <summary>
    /// Falls back to "Super Admin", then "Staff User" for a positive staff ID, and otherwise "Owner
    /// Admin". VisibleToManager compares opener names against two of these.
    /// </summary>
    private string ResolveCurrentUserName()
    {
        if (!string.IsNullOrWhiteSpace(_currentUser.DisplayName))
        {
            return _currentUser.DisplayName;
        }

        return _currentUser.IsSuperAdmin ? "Super Admin" :
            _currentUser.StaffUserId is > 0 ? "Staff User" : "Owner Admin";
    }

    private string ResolveOpenedByName()
    {
        return ResolveCurrentUserName();
    }

    /// <summary>
    /// Role codes are compared case-insensitively throughout, so "owner" and "OWNER" both qualify.
    /// </summary>
    private bool IsOwnerAdmin()
    {
        return string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsManager()
    {
        return string.Equals(_currentUser.RoleCode, "MANAGER", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A caller counts as a supervisor when they are a manager or hold close_other, and either one
    /// is enough.
    /// </summary>
    private bool CanSuperviseEmployeeShifts()
    {
        return IsManager() || _currentUser.HasPermission("finance.shift.close_other");
    }

    /// <summary>
    /// Opening is allowed at any time unless both start and end parse. With a window set, opening
    /// outside it needs AllowManualShiftOpen and is flagged as a manual override. Negative grace
    /// minutes count as zero. For an open shift, the expected close is derived from its open time.
    /// For example, a window of 09:00 to 17:00 gives the label "09:00 AM - 05:00 PM".
    /// </summary>
    private static ShiftPolicyState EvaluateShiftPolicy(Outlet outlet, DateTime utcNow, ShiftSession? activeShift = null)
    {
        var timeZone = ResolveOutletTimeZone(outlet);
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), timeZone);
        var hasStart = TryParseTime(outlet.ShiftStartTime, out var startTime);
        var hasEnd = TryParseTime(outlet.ShiftEndTime, out var endTime);
        var hasConfiguredWindow = hasStart && hasEnd;
        var windowLabel = hasConfiguredWindow ? $"{FormatLocalTime(startTime)} - {FormatLocalTime(endTime)}" : "Any time";
        var canOpenShift = true;
        var message = hasConfiguredWindow
            ? $"Shift window: {windowLabel} (grace {Math.Max(outlet.ShiftGraceMinutes, 0)} min)."
            : "No shift timing is configured for this outlet. Manual open is allowed.";

        var isCloseOverdue = false;
        var isWithinWindow = true;
        var usesManualOverride = false;
        DateTime? expectedCloseAtUtc = null;

        if (hasConfiguredWindow)

        {
            isWithinWindow = IsWithinWindow(localNow.TimeOfDay, startTime, endTime, outlet.AllowOvernightShift);
            canOpenShift = isWithinWindow || outlet.AllowManualShiftOpen;
            usesManualOverride = !isWithinWindow && outlet.AllowManualShiftOpen;

            if (!canOpenShift)
            {
                message = $"This outlet allows shift opening only during {windowLabel}. Ask Owner Admin to allow manual open or change shift timing.";
            }
            else if (usesManualOverride)
            {
                message = $"Outside the scheduled shift window ({windowLabel}). Manual open override is available for Super Admin, Owner Admin, or Manager.";
            }

            if (activeShift is not null && activeShift.ClosedAt is null)
            {
                // The open time is converted to outlet local time, so the expected close is found
                // on the business day the shift started.
                var openedLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(activeShift.OpenedAt, DateTimeKind.Utc), timeZone);
                var expectedCloseLocal = BuildExpectedCloseDate(
                    openedLocal,
                    startTime,
                    endTime,
                    outlet.AllowOvernightShift);
                // The local expected close is marked Unspecified, so the conversion reads it as
                // wall-clock time in the outlet's zone.
                expectedCloseAtUtc = TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(expectedCloseLocal, DateTimeKind.Unspecified),
                    timeZone);

                // For example, with window 09:00 to 17:00, 30 grace minutes, a shift opened at
                // 09:05, and local time now 17:31, the limit is 17:30, so the shift is overdue.
                if (localNow > expectedCloseLocal.AddMinutes(Math.Max(outlet.ShiftGraceMinutes, 0)))
                {
                    isCloseOverdue = true;
                    message = $"This shift is overdue to close. Scheduled window was {windowLabel} with {Math.Max(outlet.ShiftGraceMinutes, 0)} minute late-close allowance ({timeZone.Id}).";
                }
                else
                {
                    message = $"Current shift follows {windowLabel}. Close it on time to avoid stale day-end sessions.";
                }
            }
        }

        return new ShiftPolicyState(windowLabel, canOpenShift, message, isCloseOverdue, isWithinWindow, usesManualOverride, expectedCloseAtUtc);
    }

    /// <summary>
    /// For an overnight window of 22:00 to 06:00, a shift opened at 23:00 closes at 06:00 the next
    /// day, while one opened at 02:00 closes at 06:00 the same day. For a day window of 09:00 to
    /// 17:00, a shift opened at 18:00 rolls forward to 17:00 the next day.
    /// </summary>
    internal static DateTime BuildExpectedCloseDate(DateTime openedLocal, TimeSpan startTime, TimeSpan endTime, bool allowOvernightShift)
    {
        var openedBusinessDate = openedLocal.Date;
        if (allowOvernightShift && endTime <= startTime && openedLocal.TimeOfDay >= startTime)
        {
            return openedBusinessDate.AddDays(1).Add(endTime);
        }

        var sameDayClose = openedBusinessDate.Add(endTime);
        return sameDayClose < openedLocal ? sameDayClose.AddDays(1) : sameDayClose;
    }

    /// <summary>
    /// Both bounds are inclusive. An overnight window wraps past midnight. If end is not after
    /// start and overnight is off, no time qualifies unless start equals end and current equals
    /// both.
    /// </summary>
    private static bool IsWithinWindow(TimeSpan current, TimeSpan start, TimeSpan end, bool allowOvernightShift)
    {
        if (allowOvernightShift && end <= start)
        {
            return current >= start || current <= end;
        }

        return current >= start && current <= end;
    }

    /// <summary>
    /// A missing value, or one that fails the exact hours:minutes format, counts as not configured.
    /// </summary>
    private static bool TryParseTime(string? value, out TimeSpan time)
    {
        return TimeSpan.TryParseExact(value, @"hh\:mm", CultureInfo.InvariantCulture, out time);
    }

    /// <summary>
    /// Today's date only carries the time for formatting, giving 12-hour invariant text. For
    /// example, 13:30 gives "01:30 PM".
    /// </summary>
    private static string FormatLocalTime(TimeSpan time)
    {
        return DateTime.Today.Add(time).ToString("hh:mm tt", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stored times are treated as UTC whatever their DateTimeKind, then moved into the outlet's
    /// zone.
    /// </summary>
    private static DateTime ToOutletLocal(Outlet outlet, DateTime utcDateTime)
    {
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc), ResolveOutletTimeZone(outlet));
    }

    /// <summary>
    /// The caller passes whether this user may open a shift, and that picks the blocked or plain
    /// wording.
    /// </summary>
    private static string hasScheduleDescription(Outlet outlet, string windowLabel, bool canOpenShift)
    {
        if (!string.IsNullOrWhiteSpace(outlet.ShiftStartTime) && !string.IsNullOrWhiteSpace(outlet.ShiftEndTime))

        {
            if (!canOpenShift)
            {
                return $"No shift has been opened yet for today. Planned window is {windowLabel}, and manual open is currently blocked.";
            }

            return $"No shift has been opened yet for today. Planned window is {windowLabel}.";
        }

        return "No shift timing is configured yet. The first cashier should open the day shift before billing begins.";
    }

    /// <summary>
    /// A null outlet or a blank zone ID uses "UTC". An unknown ID also falls back to UTC instead of
    /// throwing.
    /// </summary>
    private static TimeZoneInfo ResolveOutletTimeZone(Outlet outlet)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(outlet?.TimeZoneId) ? "UTC" : outlet.TimeZoneId);
        }
        catch
        {
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// A blank label falls back to the payment mode.
    /// </summary>
    private static ShiftReconciliationLineDto ToReconciliationDto(ShiftReconciliationLine line)
    {
        return new ShiftReconciliationLineDto
        {
            PaymentMode = line.PaymentMode,
            PaymentLabel = string.IsNullOrWhiteSpace(line.PaymentLabel) ? line.PaymentMode : line.PaymentLabel,
            SystemAmount = line.SystemAmount,
            ManualAmount = line.ManualAmount,
            Difference = line.Difference,
            Note = line.Note,
            DisplayOrder = line.DisplayOrder
        };
    }
}

/*
 * Defines request and view shapes for cash shifts and staff rostering at an outlet. Shifts are
 * opened and closed through OpenShiftDto and CloseShiftDto. For offline replay, each request is
 * wrapped in an operation payload together with the local shift id, the local shift number and the
 * time it happened. ShiftSummaryDto reports a shift back with its cash figures, per-user
 * permission flags and policy messages. It reuses ShiftReconciliationLineDto for the per-mode
 * settlement rows that a close request also sends. Templates, single and bulk assignments, and the
 * weekly roster describe who is scheduled when, and whether opening a shift depends on a published
 * assignment.
 */
namespace POS.Shared.Dtos
{
    public class OpenShiftDto
    {
        public int OutletId { get; set; }

        public decimal OpeningCash { get; set; }

        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Set by a manager or owner to open an emergency shift for another employee.
        /// </summary>
        public int? OpenForStaffUserId { get; set; }

        /// <summary>
        /// The assignment link is optional. AssignmentOverrideReason is a non-null string
        /// defaulting to empty, so a missing reason arrives as an empty string, not null.
        /// </summary>
        public int? EmployeeShiftAssignmentId { get; set; }

        public string AssignmentOverrideReason { get; set; } = string.Empty;
    }

    public class CloseShiftDto
    {
        public int ShiftId { get; set; }

        public decimal CountedCash { get; set; }

        public string Notes { get; set; } = string.Empty;

        public List<ShiftReconciliationLineDto> ReconciliationLines { get; set; } = new();
    }

    /// <summary>
    /// One payment mode's settlement row. Difference sits beside SystemAmount and ManualAmount as a
    /// settable value; this class does not compute it from them. DisplayOrder gives the row's
    /// position.
    /// </summary>
    public class ShiftReconciliationLineDto
    {
        public string PaymentMode { get; set; } = string.Empty;

        public string PaymentLabel { get; set; } = string.Empty;

        public decimal SystemAmount { get; set; }

        public decimal ManualAmount { get; set; }

        public decimal Difference { get; set; }

        public string Note { get; set; } = string.Empty;

        public int DisplayOrder { get; set; }
    }

    public class ShiftSummaryDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public string OutletName { get; set; } = string.Empty;

        /// <summary>
        /// Opener and closer each have both a nullable user id and a nullable staff user id, with
        /// the display name held in a separate string.
        /// </summary>
        public int? OpenedByUserId { get; set; }

        public int? OpenedByStaffUserId { get; set; }

        public string OpenedByName { get; set; } = string.Empty;

        public int? ClosedByUserId { get; set; }

        public int? ClosedByStaffUserId { get; set; }

        public string ClosedByName { get; set; } = string.Empty;

        public string ShiftNumber { get; set; } = string.Empty;

        public DateTime OpenedAt { get; set; }

        public DateTime? ClosedAt { get; set; }

        /// <summary>
        /// Opening, suggested, counted and expected cash and the variance are independent values.
        /// The class does no arithmetic between them.
        /// </summary>
        public decimal OpeningCash { get; set; }

        public decimal SuggestedOpeningCash { get; set; }

        public decimal CountedCash { get; set; }

        public decimal ExpectedCash { get; set; }

        public decimal CashVariance { get; set; }

        public decimal TotalSales { get; set; }

        public decimal CashSales { get; set; }

        public decimal CardSales { get; set; }

        public decimal UpiSales { get; set; }

        public decimal CreditSales { get; set; }

        public int InvoiceCount { get; set; }

        public int OpenParkedBills { get; set; }

        /// <summary>
        /// Notes is nullable here, although the open and close requests use non-null strings
        /// defaulting to empty, so a reader of a summary must handle null.
        /// </summary>
        public string? Notes { get; set; }

        public string Status { get; set; } = string.Empty;

        public bool IsOwnedByCurrentUser { get; set; }

        public bool CanCloseCurrentUser { get; set; }

        public bool CanOpenCurrentUser { get; set; }

        public bool CanEditOpeningCash { get; set; }

        public bool CanEditClosingSettlement { get; set; }

        public bool ManagerOverrideAllowed { get; set; }

        public string ShiftWindowLabel { get; set; } = string.Empty;

        public string ShiftPolicyMessage { get; set; } = string.Empty;

        public bool IsCloseOverdue { get; set; }

        public bool IsSalesBlockedByPolicy { get; set; }

        /// <summary>
        /// The zone id is a string kept next to ExpectedCloseAtUtc; showing that UTC instant as
        /// outlet-local time needs this zone.
        /// </summary>
        public string OutletTimeZoneId { get; set; } = string.Empty;

        public DateTime? ExpectedCloseAtUtc { get; set; }

        public bool IsStaleOpenShift { get; set; }

        public bool HasShiftOpenedToday { get; set; }

        public string ShiftReminderTitle { get; set; } = string.Empty;

        public string ShiftReminderMessage { get; set; } = string.Empty;

        public List<ShiftReconciliationLineDto> ReconciliationLines { get; set; } = new();
    }

    /// <summary>
    /// Payload recorded for an offline shift open, replayed against the cloud later.
    /// </summary>
    public class OutletOfflineShiftOpenOperationDto
    {
        public OpenShiftDto Request { get; set; } = new();

        /// <summary>
        /// LocalShiftId and LocalShiftNumber identify the shift as it was created on the outlet
        /// before replay.
        /// </summary>
        public int LocalShiftId { get; set; }

        public string LocalShiftNumber { get; set; } = string.Empty;

        public DateTime OccurredAtUtc { get; set; }
    }

    /// <summary>
    /// Payload recorded for an offline shift close, replayed against the cloud later.
    /// </summary>
    public class OutletOfflineShiftCloseOperationDto
    {
        public CloseShiftDto Request { get; set; } = new();

        /// <summary>
        /// Carries OutletId beside the wrapped close request, which has no outlet field of its own.
        /// </summary>
        public int OutletId { get; set; }

        public int LocalShiftId { get; set; }

        public string LocalShiftNumber { get; set; } = string.Empty;

        public DateTime OccurredAtUtc { get; set; }
    }

    public class ShiftTemplateDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// Local time as "HH:mm".
        /// </summary>
        public string StartTime { get; set; } = string.Empty;

        public string EndTime { get; set; } = string.Empty;

        /// <summary>
        /// Early-open and late-close allowances default to 15 and 30 minutes. ColorCode defaults to
        /// a six-digit hex colour string.
        /// </summary>
        public int EarlyOpenMinutes { get; set; } = 15;

        public int LateCloseMinutes { get; set; } = 30;

        public string ColorCode { get; set; } = "#0f8f79";

        public bool IsActive { get; set; } = true;
    }

    public class ShiftAssignmentDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public int ShiftTemplateId { get; set; }

        public string TemplateName { get; set; } = string.Empty;

        public string TemplateColor { get; set; } = string.Empty;

        public int StaffUserId { get; set; }

        public string StaffName { get; set; } = string.Empty;

        public string RoleName { get; set; } = string.Empty;

        /// <summary>
        /// WorkDate carries no UTC suffix, while the scheduled start and end are named as UTC
        /// instants. Status and RoleName are free strings.
        /// </summary>
        public DateTime WorkDate { get; set; }

        public DateTime ScheduledStartAtUtc { get; set; }

        public DateTime ScheduledEndAtUtc { get; set; }

        public string Status { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Id starts at 0 when unset. Notes is nullable here, unlike the non-null Notes of
    /// ShiftAssignmentDto.
    /// </summary>
    public class ShiftAssignmentUpsertDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public int ShiftTemplateId { get; set; }

        public int StaffUserId { get; set; }

        public DateTime WorkDate { get; set; }

        public string? Notes { get; set; }
    }

    /// <summary>
    /// Assigns one template to several employees over an inclusive date range.
    /// </summary>
    public class ShiftAssignmentBulkUpsertDto
    {
        public int OutletId { get; set; }

        public int ShiftTemplateId { get; set; }

        /// <summary>
        /// Each id is paired with each date in the inclusive range. For example, two ids from the
        /// 1st to the 3rd give three dates each, six staff-date pairs. The list is not deduplicated
        /// here.
        /// </summary>
        public List<int> StaffUserIds { get; set; } = new();

        public DateTime FromDate { get; set; }

        public DateTime ToDate { get; set; }

        public string? Notes { get; set; }
    }

    public class ShiftRosterDto
    {
        public int OutletId { get; set; }

        public string OutletName { get; set; } = string.Empty;

        public string TimeZoneId { get; set; } = string.Empty;

        /// <summary>
        /// The publish request names the same week by OutletId and WeekStart.
        /// </summary>
        public DateTime WeekStart { get; set; }

        public bool RequirePublishedAssignment { get; set; }

        /// <summary>
        /// Defaults to "12", as in ShiftRosterEnforcementDto, where the allowed values are listed.
        /// </summary>
        public string TimeDisplayFormat { get; set; } = "12";

        public List<ShiftTemplateDto> Templates { get; set; } = new();

        public List<StaffUserDto> EligibleStaff { get; set; } = new();

        public List<ShiftAssignmentDto> Assignments { get; set; } = new();
    }

    public class ShiftRosterPublishDto
    {
        public int OutletId { get; set; }

        public DateTime WeekStart { get; set; }
    }

    public class ShiftRosterEnforcementDto
    {
        public int OutletId { get; set; }

        public bool RequirePublishedAssignment { get; set; }

        /// <summary>
        /// "12" or "24".
        /// </summary>
        public string TimeDisplayFormat { get; set; } = "12";
    }
}

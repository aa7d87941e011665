/*
 * Stores one till shift at an outlet, from opening to close. It holds the opening, counted and
 * expected cash with their variance, and sales split by tender. It also records the invoice and
 * open parked bill counts, who opened and closed the shift, and the per-mode settlement lines.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A cashier till shift at an outlet, from opening cash to the closing settlement.
    /// </summary>
    public class ShiftSession
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        /// <summary>
        /// The assignment, template and scheduled times are all nullable, so a shift can exist
        /// without a schedule.
        /// </summary>
        public int? EmployeeShiftAssignmentId { get; set; }
        public int? ShiftTemplateId { get; set; }
        public DateTime? ScheduledStartAtUtc { get; set; }
        public DateTime? ScheduledEndAtUtc { get; set; }
        /// <summary>
        /// Each of opening and closing keeps a user id, a staff user id and a name.
        /// </summary>
        public int? OpenedByUserId { get; set; }
        public int? OpenedByStaffUserId { get; set; }
        public string OpenedByName { get; set; } = string.Empty;
        public int? ClosedByUserId { get; set; }
        public int? ClosedByStaffUserId { get; set; }
        public string ClosedByName { get; set; } = string.Empty;
        public string ShiftNumber { get; set; } = string.Empty;
        /// <summary>
        /// The offline operation that created this shift, so a replayed open finds it again.
        /// </summary>
        public Guid? SourceOperationId { get; set; }
        /// <summary>
        /// These cash figures are plain stored decimals; nothing in this class computes
        /// ExpectedCash or CashVariance.
        /// </summary>
        public decimal OpeningCash { get; set; }
        public decimal CountedCash { get; set; }
        public decimal ExpectedCash { get; set; }
        public decimal CashVariance { get; set; }
        /// <summary>
        /// TotalSales is kept beside the Cash, Card, UPI and Credit figures; this class does not
        /// require the tender figures to add up to it.
        /// </summary>
        public decimal TotalSales { get; set; }
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal UpiSales { get; set; }
        public decimal CreditSales { get; set; }
        public int InvoiceCount { get; set; }
        /// <summary>
        /// A count of parked bills stored on the shift, not a link to them.
        /// </summary>
        public int OpenParkedBills { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// A new shift starts as "Open"; ClosedAt stays null until it is set.
        /// </summary>
        public string Status { get; set; } = "Open";
        public DateTime OpenedAt { get; set; } = DateTime.UtcNow;
        public DateTime? ClosedAt { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Starts as an empty list, one entry per payment mode settled at close.
        /// </summary>
        public List<ShiftReconciliationLine> ReconciliationLines { get; set; } = new();
    }
}

/*
 * Records one staff member rostered on one shift template for a WorkDate. The scheduled start and
 * end are stored as UTC instants, and Status starts as Draft. Publishing details are kept as an id
 * plus a copied name.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// One employee rostered on one shift template for one work date; Draft, Published or
    /// Cancelled.
    /// </summary>
    public class EmployeeShiftAssignment
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int ShiftTemplateId { get; set; }
        public OutletShiftTemplate? ShiftTemplate { get; set; }
        public int StaffUserId { get; set; }
        public DateTime WorkDate { get; set; }
        /// <summary>
        /// These are UTC instants, unlike the template's local TimeSpan start and end times.
        /// </summary>
        public DateTime ScheduledStartAtUtc { get; set; }
        public DateTime ScheduledEndAtUtc { get; set; }
        public string Status { get; set; } = "Draft";
        public string Notes { get; set; } = string.Empty;
        public DateTime? PublishedAt { get; set; }
        public int? PublishedByUserId { get; set; }
        public string PublishedByName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}

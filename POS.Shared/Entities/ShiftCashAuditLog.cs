/*
 * Stores one audit record of a cash override on a shift. It records the system amount, the
 * override, their difference, a reason and who acted, and it keeps the shift number as text.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// Audit row for a manager's opening or closing cash override on a shift.
    /// </summary>
    public class ShiftCashAuditLog
    {
        /// <summary>
        /// A long key, unlike the int keys of most entities here.
        /// </summary>
        public long Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int ShiftSessionId { get; set; }
        public string ShiftNumber { get; set; } = string.Empty;
        /// <summary>
        /// A free string; this class defines no set of action codes.
        /// </summary>
        public string ActionCode { get; set; } = string.Empty;
        public decimal SystemAmount { get; set; }
        public decimal OverrideAmount { get; set; }
        public decimal Difference { get; set; }
        public string Reason { get; set; } = string.Empty;
        /// <summary>
        /// The actor may be a user or a staff user, so both ids are nullable.
        /// </summary>
        public int? ActorUserId { get; set; }
        public int? ActorStaffUserId { get; set; }
        public string ActorName { get; set; } = string.Empty;
        public string ActorRoleCode { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}

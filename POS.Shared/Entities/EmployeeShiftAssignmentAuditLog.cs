/*
 * Logs one status transition of a shift assignment as FromStatus and ToStatus, with an action code
 * and a reason. It also carries the tenant and outlet ids.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A status change of an employee shift assignment and who made it.
    /// </summary>
    public class EmployeeShiftAssignmentAuditLog
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int EmployeeShiftAssignmentId { get; set; }
        public string ActionCode { get; set; } = string.Empty;
        public string FromStatus { get; set; } = string.Empty;
        public string ToStatus { get; set; } = string.Empty;
        /// <summary>
        /// Both actor ids are nullable, so an entry can name a user, a staff user, or only
        /// ActorName.
        /// </summary>
        public int? ActorUserId { get; set; }
        public int? ActorStaffUserId { get; set; }
        public string ActorName { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}

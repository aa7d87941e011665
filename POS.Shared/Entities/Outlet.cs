/*
 * An outlet's identity and location, its default cash float, its shift window and shift rules, its
 * time zone and roster settings, and a soft-delete marker recording who deleted it and when. It
 * also holds the outlet's dining tables and menus.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A shop or restaurant location of a client tenant, with its shift policy and roster settings.
    /// </summary>
    public class Outlet
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Country { get; set; } = "India";
        public string City { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public decimal DefaultCashFloat { get; set; }
        public bool IsActive { get; set; } = true;
        public string CaptainSyncCode { get; set; } = string.Empty;
        /// <summary>
        /// "HH:mm" values; empty when the outlet has no shift window.
        /// </summary>
        public string ShiftStartTime { get; set; } = string.Empty;
        /// <summary>
        /// Uses the same "HH:mm" form as ShiftStartTime.
        /// </summary>
        public string ShiftEndTime { get; set; } = string.Empty;
        public int ShiftGraceMinutes { get; set; } = 30;
        public bool AllowOvernightShift { get; set; } = true;
        public bool AllowManualShiftOpen { get; set; } = true;
        public bool AllowManagerCloseOtherUsersShift { get; set; } = true;
        /// <summary>
        /// Defaults to an IANA time zone id rather than a Windows one.
        /// </summary>
        public string TimeZoneId { get; set; } = "Asia/Kolkata";
        public bool BlockSalesAfterShiftGrace { get; set; }
        public string ShiftRosterTimeFormat { get; set; } = "12";
        public bool RequirePublishedShiftAssignment { get; set; }
        /// <summary>
        /// IsDeleted marks the outlet as removed while keeping the row; DeletedAt and
        /// DeletedByUserId record when and by whom.
        /// </summary>
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        public int? DeletedByUserId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Both collections start as empty lists.
        /// </summary>
        public ICollection<DiningTable> DiningTables { get; set; } = new List<DiningTable>();
        public ICollection<Menu> Menus { get; set; } = new List<Menu>();
    }
}

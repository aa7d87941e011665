/*
 * A reusable shift definition for an outlet: local start and end times as TimeSpan values, the
 * minutes allowed to open early and close late, a hex display colour, and an active flag.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A named shift of an outlet's roster, with its local start and end times.
    /// </summary>
    public class OutletShiftTemplate
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        /// <summary>
        /// These windows are whole minutes, unlike the TimeSpan StartTime and EndTime.
        /// </summary>
        public int EarlyOpenMinutes { get; set; } = 15;
        public int LateCloseMinutes { get; set; } = 30;
        public string ColorCode { get; set; } = "#0f8f79";
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}

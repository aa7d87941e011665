namespace POS.Shared.Entities
{
    /// <summary>
    /// An outlet menu for one service mode. ActiveDaysCsv, ActiveStartTime and ActiveEndTime
    /// ("HH:mm") limit when it is live; blank values mean no limit.
    /// </summary>
    public class Menu
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ServiceMode { get; set; } = "Dine In";
        public int Priority { get; set; } = 100;
        public DateTime? ActiveFrom { get; set; }
        public DateTime? ActiveTo { get; set; }
        public string ActiveDaysCsv { get; set; } = string.Empty;
        public string ActiveStartTime { get; set; } = string.Empty;
        public string ActiveEndTime { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<MenuProduct> Products { get; set; } = new List<MenuProduct>();
        public ICollection<MenuCategory> Categories { get; set; } = new List<MenuCategory>();
    }
}

namespace POS.Shared.Dtos
{
    public class PlatformMaintenanceStatusDto
    {
        public bool IsActive { get; set; }

        /// <summary>
        /// Shown to users while maintenance is active.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        public DateTime? UpdatedAtUtc { get; set; }
    }

    public class PlatformMaintenanceUpdateDto
    {
        public bool IsActive { get; set; }

        public string? Message { get; set; }
    }
}

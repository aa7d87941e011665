/*
 * Holds one stored print route: string fields that select the jobs it takes, the printer and its
 * connection, layout settings, native printer settings, and lifecycle timestamps. A new instance
 * starts active and not default, with one copy and the same layout values ReadPrintRoute
 * substitutes for absent columns.
 */
namespace POS.Shared.Entities
{
    public class PrintRoute
    {
        public int Id { get; set; }
        /// <summary>
        /// OutletId is nullable, and ReadPrintRoute reads it the same way, so a route may carry no
        /// outlet.
        /// </summary>
        public int? OutletId { get; set; }
        public string RouteName { get; set; } = string.Empty;
        public string PrintType { get; set; } = "Bill";
        public string ServiceMode { get; set; } = "All";
        public string StationName { get; set; } = string.Empty;
        public string CounterName { get; set; } = string.Empty;
        /// <summary>
        /// Categories are held as one comma-joined string, not a list.
        /// </summary>
        public string CategoryIdsCsv { get; set; } = string.Empty;
        public string DeviceAlias { get; set; } = string.Empty;
        public string PrinterName { get; set; } = string.Empty;
        public string ConnectionType { get; set; } = "System";
        public string Address { get; set; } = string.Empty;
        public string PrinterModel { get; set; } = string.Empty;
        public string NativePrinterLanguage { get; set; } = "ZPL";
        /// <summary>
        /// The native settings are nullable but start with values such as 203, 0, 5 and 3, so they
        /// are null only when set to null. ApplyNativeProfile copies them to the DTO unchanged.
        /// </summary>
        public int? NativePrinterDpi { get; set; } = 203;
        public int? NativePrintRotation { get; set; } = 0;
        public string NativeMediaTracking { get; set; } = "GapTag";
        public int? NativeRollGapTenthsMm { get; set; } = 0;
        public int? NativeOffsetXTenthsMm { get; set; } = 0;
        public int? NativeOffsetYTenthsMm { get; set; } = 0;
        public int? NativePrintSpeed { get; set; } = 5;
        public int? NativePrintDarkness { get; set; } = 3;
        public int Copies { get; set; } = 1;
        public string PaperProfile { get; set; } = "Thermal80";
        public string PrintTemplate { get; set; } = "Standard";
        public int PrintDensity { get; set; } = 3;
        public int FontScale { get; set; } = 100;
        public int LineWidthChars { get; set; } = 32;
        public int SafeWidthMm { get; set; } = 0;
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// CreatedAt is stamped with the UTC time at construction, while DeletedAt stays null until
        /// it is set.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}

/*
 * Defines the data shapes exchanged when outlets are administered: outlets, dining tables, menus
 * with their category and product assignments, and print routes. Most entities come as a pair, a
 * read form and an upsert form, and the upsert form leaves out values that are counted or looked
 * up, such as TableCount, OutletName, CategoryCount, ProductCount and CaptainSyncCode. The classes
 * hold no logic, so a property that is never set keeps its initializer. Some of those defaults
 * differ between the two forms of the same entity.
 */
namespace POS.Shared.Dtos
{
    public class OutletDto
    {
        public int Id { get; set; }

        public int? ClientTenantId { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Country { get; set; } = string.Empty;

        public string State { get; set; } = string.Empty;

        public string City { get; set; } = string.Empty;

        public decimal DefaultCashFloat { get; set; }

        public string ShiftStartTime { get; set; } = string.Empty;

        public string ShiftEndTime { get; set; } = string.Empty;

        /// <summary>
        /// Both outlet forms start at 30, so a new instance carries the same grace value whichever
        /// form is built.
        /// </summary>
        public int ShiftGraceMinutes { get; set; } = 30;

        public bool AllowOvernightShift { get; set; } = true;

        public bool AllowManualShiftOpen { get; set; } = true;

        public bool AllowManagerCloseOtherUsersShift { get; set; } = true;

        /// <summary>
        /// Present only on the read form, so an upsert cannot set it through this type.
        /// </summary>
        public string CaptainSyncCode { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to false here but to true on OutletUpsertDto, so an unfilled read DTO reads as
        /// inactive.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// A count carried only on the read form; OutletUpsertDto has no matching property.
        /// </summary>
        public int TableCount { get; set; }
    }

    public class OutletUpsertDto
    {
        public int Id { get; set; }

        public int? ClientTenantId { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Country { get; set; } = string.Empty;

        public string State { get; set; } = string.Empty;

        public string City { get; set; } = string.Empty;

        public decimal DefaultCashFloat { get; set; }

        public string ShiftStartTime { get; set; } = string.Empty;

        public string ShiftEndTime { get; set; } = string.Empty;

        public int ShiftGraceMinutes { get; set; } = 30;

        public bool AllowOvernightShift { get; set; } = true;

        public bool AllowManualShiftOpen { get; set; } = true;

        public bool AllowManagerCloseOtherUsersShift { get; set; } = true;

        /// <summary>
        /// Starts true, so an upsert built without touching it asks for an active outlet.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public class AdminDiningTableDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Section { get; set; } = string.Empty;

        /// <summary>
        /// "Blank" is the only status value this code names; a new instance reports it until Status
        /// is set.
        /// </summary>
        public string Status { get; set; } = "Blank";

        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Creates TableCount tables in a section, or updates one table when Id is set.
    /// </summary>
    public class DiningTableUpsertDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        /// <summary>
        /// Nullable here, unlike the non-null Code on AdminDiningTableDto, so an upsert can carry
        /// no code at all.
        /// </summary>
        public string? Code { get; set; }

        public string Section { get; set; } = string.Empty;

        /// <summary>
        /// Starts at 1, so a create request that leaves it unset asks for a single table.
        /// </summary>
        public int TableCount { get; set; } = 1;

        public bool IsActive { get; set; } = true;
    }

    public class AdminMenuDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public string OutletName { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string ServiceMode { get; set; } = string.Empty;

        public DateTime? ActiveFrom { get; set; }

        public DateTime? ActiveTo { get; set; }

        /// <summary>
        /// Non-null empty strings on the read form, while MenuUpsertDto declares the same three
        /// values as nullable, so null can reach the upsert side but not this one.
        /// </summary>
        public string ActiveDaysCsv { get; set; } = string.Empty;

        public string ActiveStartTime { get; set; } = string.Empty;

        public string ActiveEndTime { get; set; } = string.Empty;

        public int Priority { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Counts exist only on the read form; the upsert form has no way to set them.
        /// </summary>
        public int CategoryCount { get; set; }

        public int ProductCount { get; set; }
    }

    public class MenuUpsertDto
    {
        public int Id { get; set; }

        public int OutletId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string ServiceMode { get; set; } = string.Empty;

        public DateTime? ActiveFrom { get; set; }

        public DateTime? ActiveTo { get; set; }

        public string? ActiveDaysCsv { get; set; }

        public string? ActiveStartTime { get; set; }

        public string? ActiveEndTime { get; set; }

        /// <summary>
        /// Starts at 100, while AdminMenuDto.Priority starts at 0.
        /// </summary>
        public int Priority { get; set; } = 100;

        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// The read form carries full assignment objects, while MenuAssignmentUpsertDto below carries
    /// only id lists.
    /// </summary>
    public class MenuAssignmentsDto
    {
        public int MenuId { get; set; }

        public List<MenuCategoryAssignmentDto> Categories { get; set; } = new();

        public List<MenuProductAssignmentDto> Products { get; set; } = new();
    }

    public class MenuAssignmentUpsertDto
    {
        public int MenuId { get; set; }

        /// <summary>
        /// Both id lists start as empty lists rather than null, so a new instance can be iterated
        /// without a null check.
        /// </summary>
        public List<int> CategoryIds { get; set; } = new();

        public List<int> ProductIds { get; set; } = new();
    }

    public class PrintRouteDto
    {
        public int Id { get; set; }

        /// <summary>
        /// Nullable on both print route forms, so a route can exist with no outlet set.
        /// </summary>
        public int? OutletId { get; set; }

        public string OutletName { get; set; } = string.Empty;

        public string RouteName { get; set; } = string.Empty;

        public string PrintType { get; set; } = string.Empty;

        /// <summary>
        /// Both route forms start ServiceMode at "All".
        /// </summary>
        public string ServiceMode { get; set; } = "All";

        public string StationName { get; set; } = string.Empty;

        public string CounterName { get; set; } = string.Empty;

        public string CategoryIdsCsv { get; set; } = string.Empty;

        public string DeviceAlias { get; set; } = string.Empty;

        public string PrinterName { get; set; } = string.Empty;

        public string ConnectionType { get; set; } = string.Empty;

        public string Address { get; set; } = string.Empty;

        public string PrinterModel { get; set; } = string.Empty;

        public string NativePrinterLanguage { get; set; } = string.Empty;

        /// <summary>
        /// The native printer settings are nullable ints, so unset stays distinct from zero.
        /// </summary>
        public int? NativePrinterDpi { get; set; }

        public int? NativePrintRotation { get; set; }

        public string NativeMediaTracking { get; set; } = string.Empty;

        public int? NativeRollGapTenthsMm { get; set; }

        public int? NativeOffsetXTenthsMm { get; set; }

        public int? NativeOffsetYTenthsMm { get; set; }

        public int? NativePrintSpeed { get; set; }

        public int? NativePrintDarkness { get; set; }

        /// <summary>
        /// Formatting defaults: one copy, "Thermal80" paper, "Standard" template, density 3, font
        /// scale 100, 32 characters per line and a safe width of 0. PrintRouteUpsertDto starts with
        /// the same values.
        /// </summary>
        public int Copies { get; set; } = 1;

        public string PaperProfile { get; set; } = "Thermal80";

        public string PrintTemplate { get; set; } = "Standard";

        public int PrintDensity { get; set; } = 3;

        public int FontScale { get; set; } = 100;

        public int LineWidthChars { get; set; } = 32;

        public int SafeWidthMm { get; set; }

        public bool IsDefault { get; set; }

        public bool IsActive { get; set; } = true;
    }

    public class PrintRouteUpsertDto
    {
        public int Id { get; set; }

        public int? OutletId { get; set; }

        public string RouteName { get; set; } = string.Empty;

        public string PrintType { get; set; } = string.Empty;

        public string ServiceMode { get; set; } = "All";

        public string StationName { get; set; } = string.Empty;

        public string CounterName { get; set; } = string.Empty;

        public string CategoryIdsCsv { get; set; } = string.Empty;

        public string DeviceAlias { get; set; } = string.Empty;

        public string PrinterName { get; set; } = string.Empty;

        /// <summary>
        /// Starts at "Browser" here but at empty on PrintRouteDto.
        /// </summary>
        public string ConnectionType { get; set; } = "Browser";

        public string Address { get; set; } = string.Empty;

        public string PrinterModel { get; set; } = string.Empty;

        public string NativePrinterLanguage { get; set; } = string.Empty;

        public int? NativePrinterDpi { get; set; }

        public int? NativePrintRotation { get; set; }

        public string NativeMediaTracking { get; set; } = string.Empty;

        public int? NativeRollGapTenthsMm { get; set; }

        public int? NativeOffsetXTenthsMm { get; set; }

        public int? NativeOffsetYTenthsMm { get; set; }

        public int? NativePrintSpeed { get; set; }

        public int? NativePrintDarkness { get; set; }

        public int Copies { get; set; } = 1;

        public string PaperProfile { get; set; } = "Thermal80";

        public string PrintTemplate { get; set; } = "Standard";

        public int PrintDensity { get; set; } = 3;

        public int FontScale { get; set; } = 100;

        public int LineWidthChars { get; set; } = 32;

        public int SafeWidthMm { get; set; }

        public bool IsDefault { get; set; }

        public bool IsActive { get; set; } = true;
    }
}

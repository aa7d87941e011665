/*
 * Shapes for the product catalogue. ProductDto and ProductVariantDto are read views, and the
 * Upsert classes carry edits. Further classes cover catalogue search, per-outlet availability,
 * units of measure, compatibility groups, barcode label layout, spreadsheet bulk import and
 * copying a catalogue between outlets. The only method in the file is CataloguePhotoDto.Validate,
 * which checks a stored photo's base64 body, hash and size against one another and throws
 * InvalidOperationException on any mismatch. A photo edit travels as CataloguePhotoChangeDto
 * inside ProductUpsertDto, while ProductDto exposes only ImageSha256. The upsert classes start
 * with values such as active, unit "Pc" and a GST type, where the read classes start blank or
 * false.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// A stored catalogue photo: a JPEG thumbnail as base64, its upper-case SHA-256 hex and its
    /// byte length.
    /// </summary>
    public sealed record CataloguePhotoDto(string ContentBase64, string Sha256, int SizeBytes)
    {
        /// <summary>
        /// The three values are all null or all set, and then must describe each other: at most
        /// 32768 bytes whose SHA-256 is the given hash.
        /// </summary>
        public static void Validate(string? body, string? hash, int? size)
        {
            // All three null means no photo. The method returns without further checks, and this
            // is the only path that accepts a missing body.
            if (body is null && hash is null && size is null) return;
            // A partial set, such as a body with a null hash or a hash with no size, is rejected
            // here.
            if (body is null || hash is null || size is null)
                throw new InvalidOperationException("A catalogue photo needs its content, hash and size together.");
            // Size must be 1 to 32768 bytes. The hash must be exactly 64 characters, the length of
            // a SHA-256 digest written as hex (32 bytes, two characters each). Both checks run
            // before decoding, so a claimed size out of range fails without touching the body.
            if (size is < 1 or > 32_768 || hash.Length != 64)
                throw new InvalidOperationException("Catalogue photo size or hash is invalid.");
            // Declared outside the try block so the decoded bytes stay in scope for the comparison
            // below.
            byte[] bytes;
            // Convert.FromBase64String throws FormatException on malformed input. It is rewrapped
            // so that every failure of Validate surfaces as InvalidOperationException. Example: a
            // 1000-byte thumbnail is 1336 base64 characters (4 × ceil(1000 / 3)), and the
            // 32768-byte maximum is 43692 characters.
            try { bytes = Convert.FromBase64String(body); }
            catch (FormatException) { throw new InvalidOperationException("Catalogue photo content is not valid base64."); }
            // The decoded length must equal the stated size exactly, and the hash is recomputed
            // from those bytes. Convert.ToHexString yields upper-case hex, but the comparison
            // ignores case, so a stored lower-case hash of the same bytes also passes.
            if (bytes.Length != size.Value
                || !string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Catalogue photo content does not match its hash and size.");
        }
    }

    /// <summary>
    /// A photo change: base64 image content, or null to remove the photo.
    /// </summary>
    public class CataloguePhotoChangeDto
    {
        /// <summary>
        /// Null here removes the photo, while a null ImageChange on ProductUpsertDto leaves it
        /// alone, so the two nulls mean different things.
        /// </summary>
        public string? ContentBase64 { get; set; }
    }

    public class ProductDto
    {
        public int Id { get; set; }
        /// <summary>
        /// A non-null Guid here but nullable on ProductUpsertDto, so a read view always holds a
        /// Guid value while an edit may omit it.
        /// </summary>
        public Guid CatalogMasterSyncId { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        /// <summary>
        /// OutletName is nullable, while the other name fields start as empty strings.
        /// </summary>
        public string? OutletName { get; set; }
        public string Name { get; set; } = string.Empty;
        public string BarcodeLabelName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UniversalBarcode { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string FoodType { get; set; } = string.Empty;
        public string KitchenDepartment { get; set; } = string.Empty;
        public string Uom { get; set; } = string.Empty;
        public string HsnCode { get; set; } = string.Empty;
        public string GstType { get; set; } = string.Empty;
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal SpecialPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal CessRate { get; set; }
        public decimal SalesCommissionPercent { get; set; }
        public bool TrackStock { get; set; }
        /// <summary>
        /// An int here, while ProductOutletAvailabilityDto reports AvailableQuantity as a decimal.
        /// </summary>
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        public int ReorderQuantity { get; set; }
        public int ExpiryAlertDays { get; set; }
        /// <summary>
        /// Starts as "None" on both the read view and the upsert.
        /// </summary>
        public string TrackingMode { get; set; } = "None";
        public int WarrantyMonths { get; set; }
        public string StorageLocation { get; set; } = string.Empty;
        public int? CompatibilityGroupId { get; set; }
        public string CompatibilityGroupCode { get; set; } = string.Empty;
        public string CompatibilityGroupName { get; set; } = string.Empty;
        public string SupportedModels { get; set; } = string.Empty;
        public bool IsQuickItem { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Only a photo hash is carried on the read view, never the base64 content, and it is
        /// nullable.
        /// </summary>
        public string? ImageSha256 { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Starts as an empty list, so a product with no variants holds an empty list rather than
        /// null.
        /// </summary>
        public List<ProductVariantDto> Variants { get; set; } = new();
    }

    public class ProductVariantDto
    {
        public int Id { get; set; }
        public Guid CatalogVariantSyncId { get; set; }
        public int ProductId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UniversalBarcode { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public bool TrackStock { get; set; }
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Id 0 creates a product. ImageChange is null when the photo is left as it is.
    /// </summary>
    public class ProductUpsertDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        /// <summary>
        /// Nullable here, unlike ProductDto, so an edit may leave the sync id out.
        /// </summary>
        public Guid? CatalogMasterSyncId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string BarcodeLabelName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UniversalBarcode { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        /// <summary>
        /// FoodType and CompatibilityGroupCode are nullable on the upsert but empty strings on
        /// ProductDto, so a null here is an omitted value rather than a blank one.
        /// </summary>
        public string? FoodType { get; set; }
        public string KitchenDepartment { get; set; } = string.Empty;
        /// <summary>
        /// The "Pc" unit and the "CGST + SGST" GST type apply when a sender omits them; ProductDto
        /// starts with both blank.
        /// </summary>
        public string Uom { get; set; } = "Pc";
        public string HsnCode { get; set; } = string.Empty;
        public string GstType { get; set; } = "CGST + SGST";
        public int CategoryId { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal SpecialPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal CessRate { get; set; }
        public decimal SalesCommissionPercent { get; set; }
        public bool TrackStock { get; set; }
        /// <summary>
        /// A plain int with default 0, so an omitted stock quantity reads as zero.
        /// </summary>
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        public int ReorderQuantity { get; set; }
        public int ExpiryAlertDays { get; set; }
        public string TrackingMode { get; set; } = "None";
        public int WarrantyMonths { get; set; }
        public string StorageLocation { get; set; } = string.Empty;
        /// <summary>
        /// A group can be given by id, by code, or by neither, since both are optional.
        /// </summary>
        public int? CompatibilityGroupId { get; set; }
        public string? CompatibilityGroupCode { get; set; }
        public bool IsQuickItem { get; set; }
        /// <summary>
        /// Defaults to true, so an omitted flag means active; on ProductDto the same flag starts
        /// false.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public CataloguePhotoChangeDto? ImageChange { get; set; }
        public List<ProductVariantUpsertDto> Variants { get; set; } = new();
    }

    public class ProductVariantUpsertDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable like the product's sync id, so a new variant can omit it.
        /// </summary>
        public Guid? CatalogVariantSyncId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UniversalBarcode { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public bool TrackStock { get; set; }
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// An omitted IsActive keeps the variant active, while IsDefault starts false.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// CatalogCount, CompatibleCount and AvailableUnits are -1 when no summary was asked for.
    /// </summary>
    public class ProductCatalogSearchResultDto
    {
        /// <summary>
        /// Page, PageSize, TotalCount and TotalPages are stored values; nothing here derives
        /// TotalPages from the other fields.
        /// </summary>
        public List<ProductDto> Items { get; set; } = new();
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        /// <summary>
        /// These ints have no initialiser and start at 0, so the -1 marker must be set by whatever
        /// builds the result.
        /// </summary>
        public int CatalogCount { get; set; }
        public int CompatibleCount { get; set; }
        public int AvailableUnits { get; set; }
    }

    public class ProductOutletAvailabilityDto
    {
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public int ProductId { get; set; }
        public bool IsActive { get; set; }
        public decimal SellingPrice { get; set; }
        /// <summary>
        /// A decimal, unlike the int stock counts on ProductDto, so fractional quantities fit.
        /// </summary>
        public decimal AvailableQuantity { get; set; }
    }

    public class ProductVariantNameDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }

    public class ProductUomDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }

    public class ProductUomUpsertDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
    }

    public class ProductCompatibilityGroupDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string SupportedModels { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public int ProductCount { get; set; }
    }

    /// <summary>
    /// SupportedModels takes models separated by new lines, commas, semicolons or slashes.
    /// </summary>
    public class ProductCompatibilityGroupUpsertDto
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        /// <summary>
        /// Nullable on the upsert but an empty string on the read view, so a group may be saved
        /// without a code.
        /// </summary>
        public string? Code { get; set; }
        public string Name { get; set; } = string.Empty;
        public string SupportedModels { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Label layout of the signed-in client; a client with no saved row gets these defaults.
    /// </summary>
    public class BarcodeLabelSettingsDto
    {
        /// <summary>
        /// These initialisers are what a client with no saved row sees, so changing one changes the
        /// layout for every such client.
        /// </summary>
        public string PresetKey { get; set; } = "square50";
        public string BarcodeSource { get; set; } = "auto";
        public string PriceStyle { get; set; } = "selling";
        public string Symbology { get; set; } = "code39";
        public string ClientName { get; set; } = string.Empty;
        public string ContactNumber { get; set; } = string.Empty;
        public string SecretCodeName { get; set; } = "pc's";
        public bool ShowProductName { get; set; } = true;
        public bool ShowBrand { get; set; }
        public bool ShowSku { get; set; }
        public bool ShowHumanCode { get; set; } = true;
        public bool ShowClientName { get; set; }
        public bool ShowContact { get; set; }
        public bool ShowSecretMargin { get; set; }
        public bool ShowBorder { get; set; }
        public bool BoldClient { get; set; }
        public bool BoldProduct { get; set; }
        public bool BoldPrice { get; set; } = true;
        public bool BoldBrand { get; set; }
        public bool BoldSku { get; set; }
        public bool BoldDigits { get; set; }
        public bool BoldContact { get; set; }
        public bool BoldSecret { get; set; }
        public bool PreviewActualSize { get; set; }
        /// <summary>
        /// Font sizes are whole numbers: price starts largest at 10, and SKU, contact and secret
        /// start smallest at 6.
        /// </summary>
        public int ClientFontSize { get; set; } = 8;
        public int ProductFontSize { get; set; } = 8;
        public int PriceFontSize { get; set; } = 10;
        public int BrandFontSize { get; set; } = 7;
        public int SkuFontSize { get; set; } = 6;
        public int DigitsFontSize { get; set; } = 7;
        public int ContactFontSize { get; set; } = 6;
        public int SecretFontSize { get; set; } = 6;
        /// <summary>
        /// Fields ending in TenthsMm count tenths of a millimetre: 15 is 1.5 mm of inner padding,
        /// the field gap of 3 is 0.3 mm and the roll gap of 20 is 2.0 mm.
        /// </summary>
        public int InnerPaddingTenthsMm { get; set; } = 15;
        public int FieldGapTenthsMm { get; set; } = 3;
        public int RollGapTenthsMm { get; set; } = 20;
        /// <summary>
        /// Counted in whole millimetres, unlike the TenthsMm fields around it, so 8 means 8 mm, not
        /// 0.8 mm.
        /// </summary>
        public int BarcodeHeightMm { get; set; } = 8;
        public string FontFamily { get; set; } = "Arial";
        public string FontStyle { get; set; } = "normal";
        public string TextAlign { get; set; } = "center";
        public int BoldFontWeight { get; set; } = 800;
        public int BorderWidthTenthsMm { get; set; } = 2;
        public int BorderRadiusTenthsMm { get; set; }
        public int BarcodeSidePaddingTenthsMm { get; set; } = 5;
        public string VerticalAlign { get; set; } = "center";
        public string BarcodeAlign { get; set; } = "center";
        public string FooterAlign { get; set; } = "center";
        public int HorizontalOffsetTenthsMm { get; set; }
        public int VerticalOffsetTenthsMm { get; set; }
        public bool ContactOnNewLine { get; set; } = true;
        /// <summary>
        /// Holds JSON text defaulting to an empty object "{}" rather than an empty string, so the
        /// default parses as JSON with no entries.
        /// </summary>
        public string FieldLayoutJson { get; set; } = "{}";
        /// <summary>
        /// The custom size defaults to 750 × 500 tenths, which is 75.0 × 50.0 mm, with one column.
        /// </summary>
        public int CustomWidthTenthsMm { get; set; } = 750;
        public int CustomHeightTenthsMm { get; set; } = 500;
        public int CustomColumns { get; set; } = 1;
        /// <summary>
        /// At 203 dpi, the default 75.0 mm width is 75 / 25.4 × 203 ≈ 599 dots across.
        /// </summary>
        public int PrinterDpi { get; set; } = 203;
        public int RasterThresholdPercent { get; set; } = 72;
        public int PrintRotation { get; set; }
        public int PrintOffsetXTenthsMm { get; set; }
        public int PrintOffsetYTenthsMm { get; set; }
        public int PrintSpeed { get; set; } = 3;
        /// <summary>
        /// Defaults to 10 here, and it is a separate property from PrintJobDto.PrintDensity, which
        /// starts at 3.
        /// </summary>
        public int PrintDensity { get; set; } = 10;
        public string MediaTracking { get; set; } = "gap";
        public string PrintMethod { get; set; } = "direct";
        /// <summary>
        /// MediaTracking, PrintMethod and PrinterLanguage are free strings with lower-case defaults
        /// ("gap", "direct", "tspl"); nothing in this class limits them to a fixed set.
        /// </summary>
        public string PrinterLanguage { get; set; } = "tspl";
        public int ColumnGapTenthsMm { get; set; }
        public int LinerLeftTenthsMm { get; set; }
        public int LinerRightTenthsMm { get; set; }
        public bool JobsheetStickerEnabled { get; set; } = true;
        public bool JobsheetStickerPromptAfterSave { get; set; } = true;
        /// <summary>
        /// The jobsheet sticker has its own size, 500 × 500 tenths (50.0 × 50.0 mm), separate from
        /// the label's custom size.
        /// </summary>
        public int JobsheetStickerWidthTenthsMm { get; set; } = 500;
        public int JobsheetStickerHeightTenthsMm { get; set; } = 500;
        public bool JobsheetStickerShowEstimate { get; set; } = true;
        public bool JobsheetStickerShowMobile { get; set; } = true;
        public bool JobsheetStickerShowFaults { get; set; } = true;
        public bool JobsheetStickerShowUnlock { get; set; } = true;
        public string JobsheetStickerFontFamily { get; set; } = "Arial";
        public int JobsheetStickerNumberFontSize { get; set; } = 13;
        public int JobsheetStickerDeviceFontSize { get; set; } = 10;
        public int JobsheetStickerDetailFontSize { get; set; } = 8;
        public int JobsheetStickerUnlockFontSize { get; set; } = 8;
        public bool JobsheetStickerShowQrCode { get; set; } = true;
        /// <summary>
        /// The QR code defaults to 140 tenths (14.0 mm), and the pattern below it to 95 tenths (9.5
        /// mm).
        /// </summary>
        public int JobsheetStickerQrSizeTenthsMm { get; set; } = 140;
        public int JobsheetStickerPatternSizeTenthsMm { get; set; } = 95;
        /// <summary>
        /// Like FieldLayoutJson, defaults to the empty JSON object "{}".
        /// </summary>
        public string JobsheetStickerFieldOffsetsJson { get; set; } = "{}";
    }

    public class ProductBulkImportRequestDto
    {
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        /// <summary>
        /// Rows starts empty; the tenant and outlet are both nullable.
        /// </summary>
        public List<ProductBulkImportRowDto> Rows { get; set; } = new();
    }

    /// <summary>
    /// One spreadsheet row. CategoryPath is "Category" or "Parent>Category"; Variants is the text
    /// form "Name:Price" or "Name:Purchase:Price", used when VariantRows is empty.
    /// </summary>
    public class ProductBulkImportRowDto
    {
        /// <summary>
        /// RowNumber also appears on ProductBulkImportRowResultDto, which is the field a result
        /// shares with its source row.
        /// </summary>
        public int RowNumber { get; set; }
        /// <summary>
        /// Text columns are nullable, while numeric columns are plain values that read as 0 when
        /// not set.
        /// </summary>
        public string? Name { get; set; }
        public string? CategoryPath { get; set; }
        public string? BrandName { get; set; }
        public string? CompanyName { get; set; }
        public string? ProductCode { get; set; }
        public string? StorageLocation { get; set; }
        public int? CompatibilityGroupId { get; set; }
        public string? CompatibilityGroupCode { get; set; }
        public string? FoodType { get; set; }
        public string? KitchenDepartment { get; set; }
        public string? Uom { get; set; }
        public string? HsnCode { get; set; }
        public string? GstType { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal SpecialPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal CessRate { get; set; }
        public decimal SalesCommissionPercent { get; set; }
        public bool TrackStock { get; set; }
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        public int ReorderQuantity { get; set; }
        public int ExpiryAlertDays { get; set; }
        public bool IsQuickItem { get; set; }
        /// <summary>
        /// Defaults to true, so a row that omits it reads as active.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public string? UniversalBarcode { get; set; }
        public string? Variants { get; set; }
        public List<ProductBulkImportVariantRowDto> VariantRows { get; set; } = new();
    }

    public class ProductBulkImportVariantRowDto
    {
        public string Name { get; set; } = string.Empty;
        public string UniversalBarcode { get; set; } = string.Empty;
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public bool TrackStock { get; set; }
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// Defaults to true here as well, while IsDefault starts false.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public class ProductBulkImportResultDto
    {
        /// <summary>
        /// TotalRows, CreatedCount and FailedCount are stored separately; nothing here checks that
        /// they agree with Rows.
        /// </summary>
        public int TotalRows { get; set; }
        public int CreatedCount { get; set; }
        public int FailedCount { get; set; }
        public List<ProductBulkImportRowResultDto> Rows { get; set; } = new();
    }

    public class ProductBulkImportRowResultDto
    {
        public int RowNumber { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a row result can carry a Message without a product.
        /// </summary>
        public ProductDto? Product { get; set; }
    }

    /// <summary>
    /// StockMode is "Zero" or "CopyQuantities"; stock is never copied either way.
    /// </summary>
    public class ProductCatalogCopyRequestDto
    {
        public int? ClientTenantId { get; set; }
        /// <summary>
        /// Source and destination are plain ints with no nullable form; only ClientTenantId is
        /// optional.
        /// </summary>
        public int SourceOutletId { get; set; }
        public int DestinationOutletId { get; set; }
        public string StockMode { get; set; } = "Zero";
    }

    public class ProductCatalogCopyPreviewDto
    {
        /// <summary>
        /// The four product counts are named after the four item Status values (Ready,
        /// AlreadyShared, Existing, Conflict), while the category counts have no item rows of their
        /// own.
        /// </summary>
        public int SourceProductCount { get; set; }
        public int ReadyToShare { get; set; }
        public int AlreadyShared { get; set; }
        public int ExistingMatches { get; set; }
        public int Conflicts { get; set; }
        public int CategoriesMatched { get; set; }
        public int CategoriesToCreate { get; set; }
        public List<ProductCatalogCopyPreviewItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// Status is Ready, AlreadyShared, Existing or Conflict.
    /// </summary>
    public class ProductCatalogCopyPreviewItemDto
    {
        public int SourceProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string CategoryPath { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Free text that accompanies the Status value.
        /// </summary>
        public string Reason { get; set; } = string.Empty;
    }

    public class ProductCatalogCopyResultDto
    {
        /// <summary>
        /// Products are split into created, skipped, already shared, matched existing, conflicting
        /// and failed counts; nothing in this class requires them to add up to SourceProductCount.
        /// </summary>
        public int SourceProductCount { get; set; }
        public int ProductsCreated { get; set; }
        public int ProductsSkipped { get; set; }
        public int ProductsAlreadyShared { get; set; }
        public int ProductsMatchedExisting { get; set; }
        public int ProductsConflicting { get; set; }
        public int ProductsFailed { get; set; }
        public int CategoriesCreated { get; set; }
        public int CategoriesMatched { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
    }
}

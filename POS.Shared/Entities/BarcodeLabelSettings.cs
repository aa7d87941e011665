/*
 * Holds one tenant's label and sticker printing choices as plain properties: which fields a label
 * shows, a bold flag and font size per field, spacing and alignment, a custom sheet size, printer
 * options, and a separate jobsheet sticker block. The class has no behaviour. Each property
 * initializer supplies the value a new instance gets, so a freshly constructed object is already a
 * complete default layout. Integer lengths with the TenthsMm suffix count tenths of a millimetre,
 * so 15 means 1.5 mm.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// Barcode label and jobsheet sticker layout, one row per client tenant. Defaults match the
    /// column defaults of dbo.BarcodeLabelSettings.
    /// </summary>
    public class BarcodeLabelSettings
    {
        public int Id { get; set; }
        /// <summary>
        /// The class itself does not stop two instances from carrying the same tenant id.
        /// </summary>
        public int ClientTenantId { get; set; }
        /// <summary>
        /// Preset, barcode source, price style and symbology are free strings with no validation
        /// here, so a misspelt value is kept as it is and only the code that reads it gives it
        /// meaning.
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
        /// Font sizes are bare integers with no unit or range check here; the defaults run from 6
        /// for the smallest fields up to 10 for the price.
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
        /// With the defaults, inner padding of 15 tenths is 1.5 mm, the field gap of 3 is 0.3 mm
        /// and the roll gap of 20 is 2 mm.
        /// </summary>
        public int InnerPaddingTenthsMm { get; set; } = 15;
        public int FieldGapTenthsMm { get; set; } = 3;
        public int RollGapTenthsMm { get; set; } = 20;
        /// <summary>
        /// Unlike most lengths here, barcode height has no TenthsMm suffix, so the default of 8 is
        /// read as 8 mm, not 0.8 mm.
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
        /// The layout is kept as JSON text, and the default "{}" is an empty object rather than an
        /// empty string, which a JSON parser would reject.
        /// </summary>
        public string FieldLayoutJson { get; set; } = "{}";
        /// <summary>
        /// The default custom size is 750 by 500 tenths, a label 75 mm wide and 50 mm tall, printed
        /// one column across.
        /// </summary>
        public int CustomWidthTenthsMm { get; set; } = 750;
        public int CustomHeightTenthsMm { get; set; } = 500;
        public int CustomColumns { get; set; } = 1;
        public int PrinterDpi { get; set; } = 203;
        public int RasterThresholdPercent { get; set; } = 72;
        public int PrintRotation { get; set; }
        public int PrintOffsetXTenthsMm { get; set; }
        public int PrintOffsetYTenthsMm { get; set; }
        public int PrintSpeed { get; set; } = 3;
        public int PrintDensity { get; set; } = 10;
        public string MediaTracking { get; set; } = "gap";
        public string PrintMethod { get; set; } = "direct";
        public string PrinterLanguage { get; set; } = "tspl";
        public int ColumnGapTenthsMm { get; set; }
        public int LinerLeftTenthsMm { get; set; }
        public int LinerRightTenthsMm { get; set; }
        /// <summary>
        /// The sticker settings have their own size, fonts and toggles, apart from the barcode
        /// label fields above; by default the sticker is enabled, prompted after save and 500 by
        /// 500 tenths, a 50 mm square.
        /// </summary>
        public bool JobsheetStickerEnabled { get; set; } = true;
        public bool JobsheetStickerPromptAfterSave { get; set; } = true;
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
        /// With the defaults the QR code is 14 mm and the pattern 9.5 mm, both smaller than the
        /// default 50 mm sticker.
        /// </summary>
        public int JobsheetStickerQrSizeTenthsMm { get; set; } = 140;
        public int JobsheetStickerPatternSizeTenthsMm { get; set; } = 95;
        public string JobsheetStickerFieldOffsetsJson { get; set; } = "{}";
        /// <summary>
        /// Set to the current UTC time when an instance is created; nothing in the class updates it
        /// when other properties change.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}

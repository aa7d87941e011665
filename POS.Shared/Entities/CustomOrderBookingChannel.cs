/*
 * Holds one outlet's booking settings as flat columns: ordering limits, delivery pricing inputs,
 * allowed fulfilment types, readiness flags, optional default product and tax rule ids, JSON lists
 * for flavours and sizes, and photo limits. IsActive and all seven readiness booleans default to
 * false, so a new channel starts inactive with nothing marked ready.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// The public booking channel and custom-order settings of one outlet.
    /// </summary>
    public class CustomOrderBookingChannel
    {
        public Guid Id { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public int MinimumLeadHours { get; set; }
        public decimal MinimumAdvancePercent { get; set; }
        public decimal FreeDeliveryRadiusKm { get; set; }
        public decimal DeliveryFeePerKm { get; set; }
        public int DailyCapacity { get; set; }
        public bool AllowPickup { get; set; }
        public bool AllowHomeDelivery { get; set; }
        public bool ProofApprovalRequired { get; set; }
        public bool BrandProfileReady { get; set; }
        public bool OrderingRulesReady { get; set; }
        public bool DeliveryReady { get; set; }
        public bool PaymentsReady { get; set; }
        public bool TeamPermissionsReady { get; set; }
        public bool NotificationsReady { get; set; }
        public bool TestOrderReady { get; set; }
        public int? DefaultProductId { get; set; }
        public int? DefaultTaxRuleId { get; set; }
        /// <summary>
        /// JSON text fields default to "[]" (an empty array), except FlavourPricesJson, which
        /// defaults to "{}" (an empty object), so each parses without a null or empty-string check.
        /// </summary>
        public string FlavoursJson { get; set; } = "[]";
        public string CakeSizesJson { get; set; } = "[]";
        public string FlavourPricesJson { get; set; } = "{}";
        public string WeightPricesJson { get; set; } = "[]";
        public int PhotoRetentionHours { get; set; } = 24;
        /// <summary>
        /// MaxPhotos is the only nullable limit here: it defaults to 4 but may be set to null,
        /// unlike the retention hours and the size limit in MB.
        /// </summary>
        public int? MaxPhotos { get; set; } = 4;
        public int MaxOriginalPhotoMb { get; set; } = 3;
        public DateTime UpdatedAtUtc { get; set; }
    }
}

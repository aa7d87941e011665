/*
 * Holds discount coupon data in a read shape, a write shape and a pair of type constants.
 * DiscountCouponDto adds values the write shape lacks: outlet, customer, category and product
 * names, RedeemedCount, IsCurrentlyRedeemable, QuotedDiscount, Description and OutletIdsCsv.
 * DiscountCouponUpsertDto keeps only what a caller sets. Both types default DiscountType to
 * DiscountCouponTypes.Percent and IsActive to true.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// Read model built by ToDiscountCouponDto. OutletIds already merges the CSV ids with OutletId.
    /// </summary>
    public sealed class DiscountCouponDto
    {
        public int Id { get; set; }

        public int? OutletId { get; set; }

        public List<int> OutletIds { get; set; } = new();

        /// <summary>
        /// A text form kept next to the OutletIds list, and nothing in this type keeps the two in
        /// step.
        /// </summary>
        public string OutletIdsCsv { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public int? CustomerId { get; set; }

        public string CustomerName { get; set; } = string.Empty;

        public string CustomerPhone { get; set; } = string.Empty;

        public int? CategoryId { get; set; }

        public string CategoryName { get; set; } = string.Empty;

        public int? ProductId { get; set; }

        public string ProductName { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Initialized from the constant rather than a literal, so a change to
        /// DiscountCouponTypes.Percent carries over to this default.
        /// </summary>
        public string DiscountType { get; set; } = DiscountCouponTypes.Percent;

        public decimal Value { get; set; }

        /// <summary>
        /// MaximumDiscount, MaxRedemptions and MaxRedemptionsPerCustomer are nullable, so an unset
        /// limit (null) stays distinct from a limit of 0.
        /// </summary>
        public decimal? MaximumDiscount { get; set; }

        public decimal MinimumSubtotal { get; set; }

        public int? MaxRedemptions { get; set; }

        public int RedeemedCount { get; set; }

        public int? MaxRedemptionsPerCustomer { get; set; }

        public bool FirstOrderOnly { get; set; }

        public bool SingleUsePerCustomer { get; set; }

        public decimal? ApprovalThresholdAmount { get; set; }

        /// <summary>
        /// A percentage, unlike ApprovalThresholdAmount which is a currency amount.
        /// </summary>
        public decimal? ApprovalThresholdPercent { get; set; }

        public string ActiveDaysCsv { get; set; } = string.Empty;

        /// <summary>
        /// ActiveStartTime and ActiveEndTime are plain strings rather than time types, so this
        /// class does not check their format.
        /// </summary>
        public string ActiveStartTime { get; set; } = string.Empty;

        public string ActiveEndTime { get; set; } = string.Empty;

        /// <summary>
        /// Has no initializer and is not nullable, so an unset value is DateTime.MinValue, while
        /// ExpiresAt can be null.
        /// </summary>
        public DateTime StartsAt { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public bool IsActive { get; set; } = true;

        public bool IsCurrentlyRedeemable { get; set; }

        public decimal QuotedDiscount { get; set; }

        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Write model. StartsAt is optional here but required on the read model.
    /// </summary>
    public sealed class DiscountCouponUpsertDto
    {
        public int Id { get; set; }

        public int? OutletId { get; set; }

        /// <summary>
        /// Both OutletId and OutletIds are accepted, and this type does not merge them; the merge
        /// described on DiscountCouponDto applies only to the read model.
        /// </summary>
        public List<int> OutletIds { get; set; } = new();

        public int? CustomerId { get; set; }

        /// <summary>
        /// CustomerPhone is sent alongside CustomerId, and the type requires neither.
        /// </summary>
        public string CustomerPhone { get; set; } = string.Empty;

        public int? CategoryId { get; set; }

        public int? ProductId { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string DiscountType { get; set; } = DiscountCouponTypes.Percent;

        public decimal Value { get; set; }

        public decimal? MaximumDiscount { get; set; }

        public decimal MinimumSubtotal { get; set; }

        public int? MaxRedemptions { get; set; }

        public int? MaxRedemptionsPerCustomer { get; set; }

        public bool FirstOrderOnly { get; set; }

        public bool SingleUsePerCustomer { get; set; }

        public decimal? ApprovalThresholdAmount { get; set; }

        public decimal? ApprovalThresholdPercent { get; set; }

        public string ActiveDaysCsv { get; set; } = string.Empty;

        public string ActiveStartTime { get; set; } = string.Empty;

        public string ActiveEndTime { get; set; } = string.Empty;

        public DateTime? StartsAt { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// DiscountType values are compared to these without regard to case.
    /// </summary>
    public static class DiscountCouponTypes
    {
        /// <summary>
        /// Percent and Fixed are the only two values this class defines.
        /// </summary>
        public const string Percent = "Percent";

        public const string Fixed = "Fixed";
    }
}

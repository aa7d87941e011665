/*
 * Holds a coupon's code, its discount as DiscountType plus Value, and the limits that narrow who
 * may redeem it and when: a spend floor, redemption caps, a customer, category or product, and an
 * active window of dates, weekdays and times. It is a plain data class, and nothing in it enforces
 * those limits.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A discount code. A null ClientTenantId or OutletId widens its scope; OutletIdsCsv lists the
    /// outlets of a coupon shared by several outlets.
    /// </summary>
    public class DiscountCoupon
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public Outlet? Outlet { get; set; }
        public string OutletIdsCsv { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DiscountType { get; set; } = "Amount";
        /// <summary>
        /// Read together with DiscountType. MaximumDiscount is nullable, so a coupon can have no
        /// ceiling set.
        /// </summary>
        public decimal Value { get; set; }
        public decimal? MaximumDiscount { get; set; }
        public decimal MinimumSubtotal { get; set; }
        public int? MaxRedemptions { get; set; }
        public int? MaxRedemptionsPerCustomer { get; set; }
        /// <summary>
        /// This is an int counter that starts at zero. It sits beside the nullable MaxRedemptions
        /// cap, which may be left unset.
        /// </summary>
        public int RedeemedCount { get; set; }
        public int? CustomerId { get; set; }
        public Customer? Customer { get; set; }
        public string CustomerPhone { get; set; } = string.Empty;
        public int? CategoryId { get; set; }
        public Category? Category { get; set; }
        public int? ProductId { get; set; }
        public Product? Product { get; set; }
        public bool FirstOrderOnly { get; set; }
        public bool SingleUsePerCustomer { get; set; }
        public decimal? ApprovalThresholdAmount { get; set; }
        public decimal? ApprovalThresholdPercent { get; set; }
        public string ActiveDaysCsv { get; set; } = string.Empty;
        public string ActiveStartTime { get; set; } = string.Empty;
        public string ActiveEndTime { get; set; } = string.Empty;
        public DateTime StartsAt { get; set; }
        /// <summary>
        /// StartsAt is required, but ExpiresAt may be null, so a coupon can run with no end date.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}

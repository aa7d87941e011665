/*
 * Holds one tenant's dashboard figures as plain stored values, with no totals derived inside the
 * class.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// One tenant's row on the platform owner dashboard.
    /// </summary>
    public class OwnerTenantSummaryDto
    {
        public int TenantId { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string SubscriptionPlan { get; set; } = string.Empty;
        public int OutletCount { get; set; }
        /// <summary>
        /// OnlineOutlets and OfflineOutlets are separate counts; nothing here makes them add up to
        /// OutletCount.
        /// </summary>
        public int OnlineOutlets { get; set; }
        public int OfflineOutlets { get; set; }
        public decimal TotalNetRevenue { get; set; }
        public decimal TotalPaymentReceived { get; set; }
        public int StockRecordCount { get; set; }
        public int LowStockCount { get; set; }
        public decimal TotalStockQuantity { get; set; }
        public int DispatchNoteCount { get; set; }
        public int TotalInvoiceCount { get; set; }
    }
}

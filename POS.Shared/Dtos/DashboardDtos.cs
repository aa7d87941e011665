/*
 * Plain data carrier for the dashboard: scalar counts and money totals plus two embedded lists
 * that start empty rather than null, so a client can iterate them even when nothing was filled.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// Counts and totals for the home dashboard of the caller's tenant (all tenants for a super
    /// admin).
    /// </summary>
    public class DashboardSummaryDto
    {
        public int TotalProducts { get; set; }
        public int TotalCategories { get; set; }
        public int TotalCustomers { get; set; }
        public int TodayInvoicesCount { get; set; }
        public int TodayPendingInvoicesCount { get; set; }
        public int TodayApprovedInvoicesCount { get; set; }
        public decimal TodaySales { get; set; }
        public decimal MonthSales { get; set; }
        public decimal PendingReceivables { get; set; }
        public int LowStockProductsCount { get; set; }
        public decimal TodayOperatingExpense { get; set; }
        public decimal MonthOperatingExpense { get; set; }
        public decimal SharedExpenseAdjustment { get; set; }
        /// <summary>
        /// Reuses the inventory and invoice list shapes, so a change to those DTOs also changes
        /// what the dashboard sends.
        /// </summary>
        public List<InventoryProductDto> LowStockProducts { get; set; } = new();
        public List<InvoiceListDto> RecentInvoices { get; set; } = new();
    }
}

/*
 * Shapes for sales and profit-and-loss reports. SalesReportRequestDto selects a period and an
 * outlet. SalesReportDto returns the date range, a summary, and breakdowns by payment method, tax,
 * item, coupon, day, outlet-day reconciliation and employee commission. ProfitLossReportDto
 * returns a summary with product, category and expense-category lines. Every figure is a stored
 * value: no class here computes totals, margins, variances or percentages, so agreement between a
 * summary and its lines rests entirely on the code that fills them. Money amounts are decimal, and
 * counts and quantities are int.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// Period is Today, Month, Quarter, Year or Custom (with FromDate and ToDate); a null or
    /// non-positive OutletId means every outlet.
    /// </summary>
    public class SalesReportRequestDto
    {
        /// <summary>
        /// A plain string rather than an enum, so its spelling must match what the reader of the
        /// request expects; the default is "Today".
        /// </summary>
        public string Period { get; set; } = "Today";
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int? OutletId { get; set; }
    }

    public class SalesReportDto
    {
        /// <summary>
        /// Non-null here, unlike the request, so a response always holds a concrete range whatever
        /// Period was asked for.
        /// </summary>
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string Period { get; set; } = string.Empty;
        public string RangeLabel { get; set; } = string.Empty;
        /// <summary>
        /// Summary and every list start as new instances, so an empty report has zero figures and
        /// empty lists rather than nulls.
        /// </summary>
        public SalesReportSummaryDto Summary { get; set; } = new();
        public List<SalesPaymentBreakdownDto> Payments { get; set; } = new();
        public List<SalesTaxBreakdownDto> Taxes { get; set; } = new();
        public List<TopSellingItemDto> TopItems { get; set; } = new();
        public List<SalesCouponBreakdownDto> Coupons { get; set; } = new();
        public List<SalesDailyTrendDto> DailyTrend { get; set; } = new();
        public List<DailyOutletReconciliationDto> DailyReconciliation { get; set; } = new();
        public List<EmployeeCommissionSummaryDto> EmployeeCommissions { get; set; } = new();
    }

    public class SalesReportSummaryDto
    {
        public int InvoiceCount { get; set; }
        public int ReturnCount { get; set; }
        public int QuantitySold { get; set; }
        public int QuantityReturned { get; set; }
        public decimal GrossSales { get; set; }
        public decimal LineDiscount { get; set; }
        public decimal BillDiscount { get; set; }
        public decimal ManualDiscount { get; set; }
        public decimal CouponDiscount { get; set; }
        /// <summary>
        /// Discounts are kept in four separate fields (line, bill, manual, coupon); no field here
        /// totals them.
        /// </summary>
        public decimal NetSalesBeforeTax { get; set; }
        public decimal Tax { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal CreditDue { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal RefundedAmount { get; set; }
        public decimal OperatingExpenses { get; set; }
        public decimal OperatingExpenseTax { get; set; }
        /// <summary>
        /// NetSalesAfterOperatingExpenses and AverageBill are stored values; this class does not
        /// derive them.
        /// </summary>
        public decimal NetSalesAfterOperatingExpenses { get; set; }
        public decimal AverageBill { get; set; }
    }

    /// <summary>
    /// Method is null for the accounts receipts row.
    /// </summary>
    public class SalesPaymentBreakdownDto
    {
        public PaymentMethod? Method { get; set; }
        /// <summary>
        /// A separate string from Method, so a row can carry a label even when Method is null.
        /// </summary>
        public string MethodName { get; set; } = string.Empty;
        public int Transactions { get; set; }
        public decimal Amount { get; set; }
        public decimal Percentage { get; set; }
    }

    public class SalesTaxBreakdownDto
    {
        public string GstType { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        /// <summary>
        /// Each tax component has its own column beside the total TaxAmount; nothing here ties the
        /// components to that total.
        /// </summary>
        public decimal UtgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessAmount { get; set; }
        public int LineCount { get; set; }
    }

    public class TopSellingItemDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        public string HsnCode { get; set; } = string.Empty;
        public int SoldQuantity { get; set; }
        public int ReturnedQuantity { get; set; }
        /// <summary>
        /// Stored beside SoldQuantity and ReturnedQuantity rather than computed from them.
        /// </summary>
        public int NetQuantity { get; set; }
        public decimal GrossSales { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal NetSales { get; set; }
    }

    public class SalesCouponBreakdownDto
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Redemptions { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal SalesAfterDiscount { get; set; }
    }

    public class SalesDailyTrendDto
    {
        public DateTime Date { get; set; }
        public int InvoiceCount { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
    }

    /// <summary>
    /// One business day at one outlet; OutletId 0 is the business-wide shared overhead row.
    /// </summary>
    public class DailyOutletReconciliationDto
    {
        public DateTime BusinessDate { get; set; }
        /// <summary>
        /// A plain int, so the shared overhead row uses 0 rather than null.
        /// </summary>
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        public int InvoiceCount { get; set; }
        public int ReturnCount { get; set; }
        public decimal NetSales { get; set; }
        public decimal Collected { get; set; }
        public decimal CashSales { get; set; }
        public decimal CostOfGoodsSold { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal OperatingExpenses { get; set; }
        public decimal NetProfit { get; set; }
        public int ShiftCount { get; set; }
        public int OpenShiftCount { get; set; }
        public decimal ShiftRecordedSales { get; set; }
        /// <summary>
        /// The shift and cash fields sit beside the sales fields in one row, and both variances are
        /// stored values rather than differences computed here.
        /// </summary>
        public decimal ShiftSalesVariance { get; set; }
        public decimal OpeningCash { get; set; }
        public decimal ExpectedCash { get; set; }
        public decimal CountedCash { get; set; }
        public decimal CashVariance { get; set; }
        /// <summary>
        /// Free text, with no fixed set of values in this class.
        /// </summary>
        public string ReconciliationStatus { get; set; } = string.Empty;
    }

    public class EmployeeCommissionSummaryDto
    {
        /// <summary>
        /// StaffUserId and both name fields are nullable, so a row can exist without a known
        /// employee.
        /// </summary>
        public int? StaffUserId { get; set; }
        public string? EmployeeName { get; set; }
        public string? EmployeeRole { get; set; }
        public int InvoiceCount { get; set; }
        public int UnitsSold { get; set; }
        public decimal EligibleSales { get; set; }
        public decimal GrossCommission { get; set; }
        public decimal ReturnReversal { get; set; }
        /// <summary>
        /// Gross, reversal and net commission are three stored amounts; this class does not
        /// subtract one from another.
        /// </summary>
        public decimal NetCommission { get; set; }
    }

    public class ProfitLossReportDto
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string Period { get; set; } = string.Empty;
        public string RangeLabel { get; set; } = string.Empty;
        public ProfitLossSummaryDto Summary { get; set; } = new();
        /// <summary>
        /// Lines, Categories and OperatingExpenses start as empty lists rather than null.
        /// </summary>
        public List<ProfitLossLineDto> Lines { get; set; } = new();
        public List<ProfitLossCategoryDto> Categories { get; set; } = new();
        public List<ProfitLossExpenseCategoryDto> OperatingExpenses { get; set; } = new();
    }

    public class ProfitLossSummaryDto
    {
        public decimal GrossSales { get; set; }
        public decimal SalesReturns { get; set; }
        public decimal Discounts { get; set; }
        public decimal NetRevenue { get; set; }
        public decimal RepairRevenue { get; set; }
        public decimal TaxCollected { get; set; }
        public decimal CostOfGoodsSold { get; set; }
        public decimal GrossProfit { get; set; }
        /// <summary>
        /// Margin percentages are stored decimals; no formula for them appears in these classes.
        /// </summary>
        public decimal GrossMarginPercent { get; set; }
        public decimal OperatingExpenses { get; set; }
        public decimal OperatingExpenseTax { get; set; }
        public decimal NetProfit { get; set; }
        public decimal NetMarginPercent { get; set; }
        /// <summary>
        /// Kept separate from SalesReturns, so returned value and money actually refunded are
        /// reported as two figures.
        /// </summary>
        public decimal RefundedAmount { get; set; }
        public int InvoiceCount { get; set; }
        public int ReturnCount { get; set; }
    }

    public class ProfitLossLineDto
    {
        public string ProductName { get; set; } = string.Empty;
        public string? VariantName { get; set; }
        public string HsnCode { get; set; } = string.Empty;
        public int SoldQuantity { get; set; }
        public int ReturnedQuantity { get; set; }
        public decimal NetRevenue { get; set; }
        public decimal CostOfGoodsSold { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal MarginPercent { get; set; }
    }

    public class ProfitLossCategoryDto
    {
        public string CategoryName { get; set; } = string.Empty;
        public decimal NetRevenue { get; set; }
        public decimal CostOfGoodsSold { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal MarginPercent { get; set; }
    }

    public class ProfitLossExpenseCategoryDto
    {
        public string Category { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Amount, TaxAmount and TotalAmount are stored separately; TotalAmount is not computed
        /// from the other two here.
        /// </summary>
        public int Count { get; set; }
    }
}

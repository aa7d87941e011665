/*
 * Builds the breakdown sections of a sales report from invoice lists the caller has already
 * loaded: payment totals by method plus receivable allocations, tax totals by GST type and rate,
 * the top-selling items net of returns, coupon usage, and a day-by-day trend. Each helper is
 * static and reads only its arguments, so they share no state and can run in any order. The daily
 * trend groups invoices by the date that ToBusinessLocal gives, so its days follow that
 * conversion.
 */
using Microsoft.AspNetCore.DataProtection;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using QRCoder;
using System.Text.Json;

namespace POS.Application.Services;

public partial class InvoiceService : IInvoiceService
{
    /// <summary>
    /// The caller supplies paidAmount as the denominator for every percentage, so the rows sum to
    /// 100 only if paidAmount equals their total. For example, 250 against 1000 gives 25.00. A
    /// paidAmount of zero or less makes every percentage 0 rather than dividing by zero.
    /// </summary>
    private static List<SalesPaymentBreakdownDto> BuildPaymentBreakdown(List<Invoice> saleInvoices, decimal paidAmount)
    {
        var paymentRows = saleInvoices
            .SelectMany(invoice => invoice.Payments)
            .GroupBy(payment => payment.Method)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var amount = group.Sum(payment => payment.Amount);
                return new SalesPaymentBreakdownDto
                {
                    Method = group.Key,
                    MethodName = group.Key == PaymentMethod.Upi ? "UPI" : group.Key.ToString(),
                    Transactions = group.Count(),
                    Amount = amount,
                    Percentage = paidAmount <= 0 ? 0 : Math.Round(amount * 100m / paidAmount, 2)
                };
            })
            .ToList();

        var allocations = saleInvoices.SelectMany(invoice => invoice.ReceivableAllocations).ToList();
        // The accounts-receipts row has a null Method and is appended after the method rows, which
        // are sorted by method. It is added only when at least one allocation exists, so an empty
        // breakdown stays empty.
        if (allocations.Count > 0)
        {
            var amount = allocations.Sum(x => x.Amount);
            paymentRows.Add(new SalesPaymentBreakdownDto
            {
                Method = null,
                MethodName = "Accounts receipts",
                Transactions = allocations.Count,
                Amount = amount,
                Percentage = paidAmount <= 0 ? 0 : Math.Round(amount * 100m / paidAmount, 2)
            });
        }

        return paymentRows;
    }

    /// <summary>
    /// Lines with the same rate but different GST types form separate rows. A blank type is
    /// labelled "GST". Sorting is by rate only.
    /// </summary>
    private static List<SalesTaxBreakdownDto> BuildTaxBreakdown(List<Invoice> saleInvoices)
    {
        return saleInvoices
            .SelectMany(invoice => invoice.Items)
            .GroupBy(item => new { item.GstType, item.TaxRate })
            .OrderBy(group => group.Key.TaxRate)
            .Select(group => new SalesTaxBreakdownDto
            {
                GstType = string.IsNullOrWhiteSpace(group.Key.GstType) ? "GST" : group.Key.GstType!,
                TaxRate = group.Key.TaxRate,
                TaxableAmount = group.Sum(item => item.TaxableAmount),
                TaxAmount = group.Sum(item => item.TaxAmount),
                CgstAmount = group.Sum(item => item.CgstAmount),
                SgstAmount = group.Sum(item => item.SgstAmount),
                UtgstAmount = group.Sum(item => item.UtgstAmount),
                IgstAmount = group.Sum(item => item.IgstAmount),
                CessAmount = group.Sum(item => item.CessAmount),
                LineCount = group.Count()
            })
            .ToList();
    }

    private static List<TopSellingItemDto> BuildTopSellingItems(List<Invoice> saleInvoices, List<Invoice> returnInvoices)
    {
        // Returned quantities are keyed with the same ItemKey as sales so the two can be matched.
        // A returned item with no sales in the list never produces a row, because only sale groups
        // drive the output.
        var returned = returnInvoices
            .SelectMany(invoice => invoice.Items)
            .GroupBy(ItemKey)
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Quantity));

        // Rows are ranked by net quantity, then by net sales, and only the first 20 are kept.
        return saleInvoices
            .SelectMany(invoice => invoice.Items)
            .GroupBy(ItemKey)
            .Select(group =>
            {
                // The group's first line supplies the ids, names and HSN code, so if lines differ,
                // the first one wins.
                var first = group.First();
                // A product with no returns leaves returnedQty at its default of 0.
                returned.TryGetValue(group.Key, out var returnedQty);
                // Only NetQuantity is reduced by returns, and it is floored at zero, so selling 3
                // and returning 5 gives 0. The gross, tax and net sales amounts count sale lines
                // only.
                var soldQty = group.Sum(item => item.Quantity);
                return new TopSellingItemDto
                {
                    ProductId = first.ProductId,
                    ProductVariantId = first.ProductVariantId,
                    // Prefer the snapshot taken at sale time so the report stays stable if the
                    // product / variant is renamed or removed later; fall back to the live data.
                    ProductName = !string.IsNullOrWhiteSpace(first.ProductNameSnapshot)
                        ? first.ProductNameSnapshot!
                        : first.Product?.Name ?? $"Product #{first.ProductId}",
                    VariantName = string.IsNullOrWhiteSpace(first.VariantNameSnapshot)
                        ? first.ProductVariant?.Name
                        : first.VariantNameSnapshot,
                    HsnCode = !string.IsNullOrWhiteSpace(first.HsnCode)
                        ? first.HsnCode!
                        : first.Product?.HsnCode ?? string.Empty,
                    SoldQuantity = soldQty,
                    ReturnedQuantity = returnedQty,
                    NetQuantity = Math.Max(0, soldQty - returnedQty),
                    GrossSales = group.Sum(item => item.LineTotal),
                    TaxAmount = group.Sum(item => item.TaxAmount),
                    NetSales = group.Sum(item => item.LineTotal + item.TaxAmount)
                };
            })
            .OrderByDescending(item => item.NetQuantity)
            .ThenByDescending(item => item.NetSales)
            .Take(20)
            .ToList();
    }

    private static List<SalesCouponBreakdownDto> BuildCouponBreakdown(List<Invoice> saleInvoices)
    {
        // The grouping key includes the name, so one code used under different names gives
        // separate rows. A missing name falls back to the code.
        return saleInvoices
            .Where(invoice => !string.IsNullOrWhiteSpace(invoice.CouponCode))
            .GroupBy(invoice => new
            {
                Code = invoice.CouponCode!,
                Name = invoice.CouponName ?? invoice.CouponCode!
            })
            .Select(group => new SalesCouponBreakdownDto
            {
                Code = group.Key.Code,
                Name = group.Key.Name,
                Redemptions = group.Count(),
                DiscountAmount = group.Sum(invoice => invoice.Discount),
                SalesAfterDiscount = group.Sum(invoice => invoice.GrandTotal)
            })
            .OrderByDescending(item => item.DiscountAmount)
            .ToList();
    }

    /// <summary>
    /// Produces one row for every calendar day from fromDate to toDate inclusive, filling days that
    /// have no invoices with an otherwise empty row. A range from the 1st to the 3rd with sales
    /// only on the 2nd gives three rows. Invoices whose local date falls outside the range are left
    /// out. If toDate is earlier than fromDate, the result is empty.
    /// </summary>
    private static List<SalesDailyTrendDto> BuildDailyTrend(List<Invoice> saleInvoices, DateTime fromDate, DateTime toDate)
    {
        var grouped = saleInvoices
            .GroupBy(invoice => ToBusinessLocal(invoice.InvoiceDate).Date)
            .ToDictionary(
                group => group.Key,
                group => new SalesDailyTrendDto
                {
                    Date = group.Key,
                    InvoiceCount = group.Count(),
                    GrandTotal = group.Sum(invoice => invoice.GrandTotal),
                    Discount = group.Sum(invoice => invoice.Discount),
                    Tax = group.Sum(invoice => invoice.Tax)
                });

        var result = new List<SalesDailyTrendDto>();
        for (var day = fromDate.Date; day <= toDate.Date; day = day.AddDays(1))
        {
            result.Add(grouped.TryGetValue(day, out var item) ? item : new SalesDailyTrendDto { Date = day });
        }

        return result;
    }
}

/*
 * Turns sale and return invoices into per-product profit figures, spreads an invoice-level
 * discount over its lines, and splits a line's tax into central, state, union-territory,
 * integrated and cess parts. It also checks whether an outlet's ledger accounts, payment-method
 * mappings and accounting periods allow billing on a given date. Helpers convert between UTC and
 * the Indian business day, cap coupon discounts, match HSN codes against an amendment scope and
 * decide outlet access. Most helpers are static and pure; only the readiness and access checks
 * read the current user and the repositories.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using System.Text.Json;
using System.Linq.Expressions;
using System.Security.Cryptography;
using QRCoder;
using Microsoft.AspNetCore.DataProtection;

namespace POS.Application.Services;

public partial class InvoiceService : IInvoiceService
{
    /// <summary>
    /// Resolved once when the type initializes and shared by every business-day conversion below.
    /// </summary>
    private static readonly TimeZoneInfo BusinessTimeZone = ResolveBusinessTimeZone();

    /// <summary>
    /// Carries the category alongside the shared DTO fields so callers inside the class can group
    /// or filter profit lines by category.
    /// </summary>
    private sealed class ProfitLineFact : ProfitLossLineDto
    {
        public string CategoryName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Keys both sales and returns by product plus variant, then emits one fact per sold key.
    /// Returns for a key with no sale in the list are looked up but never emitted.
    /// </summary>
    private static List<ProfitLineFact> BuildProfitLineFacts(
        List<Invoice> saleInvoices,
        List<Invoice> returnInvoices)
    {
        // Return totals use the raw line totals with no invoice discount allocated, unlike the
        // sale side.
        var returnFacts = returnInvoices
            .SelectMany(invoice => invoice.Items.Select(item => new { Invoice = invoice, Item = item }))
            .GroupBy(x => ItemKey(x.Item))
            .ToDictionary(
                group => group.Key,
                group => new
                {
                    Quantity = group.Sum(x => x.Item.Quantity),
                    Revenue = group.Sum(x => x.Item.LineTotal),
                    Cost = group.Sum(x => UnitCost(x.Item) * x.Item.Quantity)
                });

        var groups = saleInvoices
            .SelectMany(invoice => invoice.Items.Select(item => new { Invoice = invoice, Item = item }))
            .GroupBy(x => ItemKey(x.Item));

        return groups.Select(group =>
        {
            var first = group.First();
            var grossRevenue = group.Sum(x => x.Item.LineTotal);
            // Each sale line takes its own pro-rata share of its invoice's discount, so lines from
            // different invoices get different shares.
            var allocatedDiscount = group.Sum(x => AllocateInvoiceDiscount(x.Invoice, x.Item));
            var saleRevenue = Math.Max(0, grossRevenue - allocatedDiscount);
            var soldCost = group.Sum(x => UnitCost(x.Item) * x.Item.Quantity);
            var soldQuantity = group.Sum(x => x.Item.Quantity);
            returnFacts.TryGetValue(group.Key, out var returned);
            var returnRevenue = returned?.Revenue ?? 0;
            var returnCost = returned?.Cost ?? 0;
            // Both nets are floored at zero. With sale revenue 500 and returns of 600, net revenue
            // is 0 and the margin below becomes 0 instead of negative.
            var netRevenue = Math.Max(0, saleRevenue - returnRevenue);
            var netCost = Math.Max(0, soldCost - returnCost);
            var grossProfit = netRevenue - netCost;
            // Names, HSN and category come from the group's first line, preferring snapshots saved
            // on the line over the current product record.
            return new ProfitLineFact
            {
                ProductName = !string.IsNullOrWhiteSpace(first.Item.ProductNameSnapshot)
                    ? first.Item.ProductNameSnapshot
                    : first.Item.Product?.Name ?? $"Product #{first.Item.ProductId}",
                VariantName = string.IsNullOrWhiteSpace(first.Item.VariantNameSnapshot)
                    ? first.Item.ProductVariant?.Name
                    : first.Item.VariantNameSnapshot,
                HsnCode = !string.IsNullOrWhiteSpace(first.Item.HsnCode)
                    ? first.Item.HsnCode
                    : first.Item.Product?.HsnCode ?? string.Empty,
                CategoryName = first.Item.Product?.Category?.Name ?? string.Empty,
                SoldQuantity = soldQuantity,
                ReturnedQuantity = returned?.Quantity ?? 0,
                NetRevenue = netRevenue,
                CostOfGoodsSold = netCost,
                GrossProfit = grossProfit,
                MarginPercent = netRevenue <= 0 ? 0 : Math.Round(grossProfit * 100m / netRevenue, 2)
            };
        }).ToList();
    }

    /// <summary>
    /// Returns zero when there is no discount or no positive subtotal, which also keeps the
    /// division below from failing.
    /// </summary>
    private static decimal AllocateInvoiceDiscount(Invoice invoice, InvoiceItem item)
    {
        if (invoice.Discount <= 0 || invoice.SubTotal <= 0)
        {
            return 0;
        }

        return Math.Round(invoice.Discount * item.LineTotal / invoice.SubTotal, 2);
    }

    private static decimal UnitCost(InvoiceItem item) => item.UnitCost;

    /// <summary>
    /// A line with no variant uses "0", so product 12 without a variant becomes "12:0".
    /// </summary>
    private static string ItemKey(InvoiceItem item)
        => $"{item.ProductId}:{item.ProductVariantId?.ToString() ?? "0"}";

    private static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// The order of checks matters: an exempt, nil or non-GST configuration wins over the supply
    /// type, and inter-state supply wins over any CGST split.
    /// </summary>
    private static string ResolveInvoiceGstType(bool gstEnabled, string supplyType, string? configuredType)
    {
        if (!gstEnabled)
        {
            return "Non-GST";
        }

        var configured = configuredType?.Trim() ?? string.Empty;
        if (configured.Contains("Exempt", StringComparison.OrdinalIgnoreCase)
            || configured.Contains("Nil", StringComparison.OrdinalIgnoreCase)
            || configured.Contains("Non-GST", StringComparison.OrdinalIgnoreCase)
            || configured.Contains("Non GST", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(configured) ? "Non-GST" : configured;
        }

        // supplyType is dereferenced directly, so it must not be null.
        if (supplyType.Equals("Inter-State", StringComparison.OrdinalIgnoreCase))
        {
            return "IGST";
        }

        // Intra-state supply uses the UTGST split only when the configured type mentions UTGST or
        // UGST; otherwise it falls back to SGST.
        return configured.Contains("UTGST", StringComparison.OrdinalIgnoreCase)
            || configured.Contains("UGST", StringComparison.OrdinalIgnoreCase)
            ? "CGST + UTGST"
            : "CGST + SGST";
    }

    private static void ApplyGstComponents(InvoiceItem line, bool gstEnabled)
    {
        // Every component is zeroed first, so rerunning on an edited line never leaves stale
        // amounts.
        line.CgstRate = line.SgstRate = line.UtgstRate = line.IgstRate = 0;
        line.CgstAmount = line.SgstAmount = line.UtgstAmount = line.IgstAmount = line.CessAmount = 0;
        // The type names here must match exactly and case-sensitively; any other spelling goes on
        // to be taxed.
        if (!gstEnabled || line.TaxableAmount <= 0 || line.GstType is "Exempt" or "Nil Rated" or "Non-GST")
        {
            line.TaxAmount = 0;
            return;
        }

        // A taxable amount of 1000 at 18 percent gives 180.00 in total tax.
        var totalTax = Math.Round(line.TaxableAmount * line.TaxRate / 100, 2);
        if (string.Equals(line.GstType, "IGST", StringComparison.OrdinalIgnoreCase))
        {
            line.IgstRate = line.TaxRate;
            line.IgstAmount = totalTax;
        }
        else
        {
            // The second half is the remainder rather than a second rounding, so the halves always
            // add up to the total. For 18.05, banker's rounding gives 9.02 and the remainder is
            // 9.03.
            var firstHalf = Math.Round(totalTax / 2, 2);
            line.CgstRate = line.TaxRate / 2;
            line.CgstAmount = firstHalf;
            if (line.GstType.Contains("UTGST", StringComparison.OrdinalIgnoreCase))
            {
                line.UtgstRate = line.TaxRate / 2;
                line.UtgstAmount = totalTax - firstHalf;
            }
            else
            {
                line.SgstRate = line.TaxRate / 2;
                line.SgstAmount = totalTax - firstHalf;
            }
        }
        // Cess is charged on the same taxable amount and added on top of the GST parts, never
        // split.
        line.CessAmount = Math.Round(line.TaxableAmount * line.CessRate / 100, 2);
        line.TaxAmount = line.CgstAmount + line.SgstAmount + line.UtgstAmount + line.IgstAmount + line.CessAmount;
    }

    public async Task<InvoiceAccountingReadinessDto> GetAccountingReadinessAsync(
        int outletId,
        DateTime invoiceDate,
        string paymentMethods,
        CancellationToken cancellationToken = default)
    {
        // The permission check runs before any lookup, so callers without access learn nothing
        // about outlets.
        RequirePermission("pos.bill.create", "You do not have permission to create bills.");
        var outlet = await _invoiceRepository.GetOutletAsync(outletId, cancellationToken)
            ?? throw new BusinessRuleException("Selected outlet was not found.");
        if (!_currentUser.IsSuperAdmin && !CanAccessOutlet(outlet))
        {
            throw new BusinessRuleException("Selected outlet does not belong to your client account.");
        }

        // Splits a comma-separated list and silently drops any name that does not parse.
        // Enum.TryParse also accepts numeric strings.
        var methods = (paymentMethods ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(value => Enum.TryParse<PaymentMethod>(value, true, out var method) ? (PaymentMethod?)method : null)
            .Where(method => method.HasValue)
            .Select(method => method!.Value)
            .ToList();
        // An outlet's own tenant takes precedence; the user's tenant is only a fallback.
        var tenantId = outlet.ClientTenantId ?? _currentUser.ClientTenantId
            ?? throw new BusinessRuleException("The selected outlet is not assigned to a client account.");
        return await BuildAccountingReadinessAsync(
            tenantId,
            outlet.Id,
            invoiceDate == default ? DateTime.UtcNow : invoiceDate,
            methods,
            cancellationToken);
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, then reports ready only when none
    /// was found.
    /// </summary>
    private async Task<InvoiceAccountingReadinessDto> BuildAccountingReadinessAsync(
        int tenantId,
        int outletId,
        DateTime invoiceDate,
        IEnumerable<PaymentMethod> paymentMethods,
        CancellationToken cancellationToken)
    {
        // Creating the tenant's default accounts first means the lookups below can see them.
        await _financialAccountRepository.EnsureTenantAccountsAsync(tenantId, cancellationToken);
        var accounts = await _financialAccountRepository.GetAccountsAsync(tenantId, outletId, cancellationToken);
        var mappings = await _financialAccountRepository.GetMappingsAsync(tenantId, cancellationToken);
        var periods = await _financialAccountRepository.GetPeriodsAsync(tenantId, cancellationToken);
        var result = new InvoiceAccountingReadinessDto();
        string[] required = { "RECEIVABLE", "SALES_REVENUE", "OUTPUT_CGST", "OUTPUT_SGST", "OUTPUT_UTGST", "OUTPUT_IGST", "OUTPUT_CESS" };
        foreach (var code in required)
        {
            // A required account counts only if it belongs to this outlet and is active.
            var account = accounts.FirstOrDefault(item => item.OutletId == outletId
                && item.Code.Equals(code, StringComparison.OrdinalIgnoreCase) && item.IsActive);
            if (account is null)
            {
                // For example, OUTPUT_CGST becomes "output cgst" in the message.
                result.Errors.Add($"The {code.Replace('_', ' ').ToLowerInvariant()} account is missing or inactive.");
                continue;
            }

            result.VerifiedAccounts.Add($"{account.Code} · {account.Name}");
        }

        // Distinct keeps a method listed twice from producing duplicate messages.
        foreach (var method in paymentMethods.Where(IsCollectedTender).Distinct())
        {
            var methodName = method == PaymentMethod.Upi ? "Upi" : method.ToString();
            var mapping = mappings.FirstOrDefault(item => item.OutletId == outletId
                && item.PaymentMethod.Equals(methodName, StringComparison.OrdinalIgnoreCase));
            // The mapped account is matched by id and active flag only, not by outlet.
            var account = mapping is null ? null : accounts.FirstOrDefault(item => item.Id == mapping.FinancialAccountId && item.IsActive);
            if (account is null)
            {
                result.Errors.Add($"Map {methodName.ToUpperInvariant()} to an active outlet account before billing.");
                continue;
            }

            result.VerifiedAccounts.Add($"{methodName.ToUpperInvariant()} → {account.Name}");
        }

        // Compares dates only, and both period bounds are inclusive.
        var openingIssue = periods.Any(period => period.Status.Equals("Closed", StringComparison.OrdinalIgnoreCase)
            && invoiceDate.Date >= period.StartDate.Date && invoiceDate.Date <= period.EndDate.Date);
        if (openingIssue)
        {
            result.Errors.Add("The accounting period containing the invoice date is closed.");
        }

        result.IsReady = result.Errors.Count == 0;
        return result;
    }

    /// <summary>
    /// Treats the date as midnight of the business day in India time and converts it to UTC.
    /// Because IST is five and a half hours ahead, that midnight is 18:30 UTC on the previous day.
    /// </summary>
    private static DateTime BusinessDateStartUtc(DateTime businessDate)
        => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(businessDate.Date, DateTimeKind.Unspecified), BusinessTimeZone);

    /// <summary>
    /// The input's Kind is overwritten with Utc, so a value marked Local is read as UTC, not
    /// converted.
    /// </summary>
    private static DateTime ToBusinessLocal(DateTime utcDateTime)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc), BusinessTimeZone);

    /// <summary>
    /// Tries the Windows zone ID first, then the IANA ID used on Linux. If neither exists, the type
    /// initializer throws.
    /// </summary>
    private static TimeZoneInfo ResolveBusinessTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
        }
        catch
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
        }
    }

    /// <summary>
    /// For example, 20 percent of 800 is 160, and a 100 cap brings it to 100. A fixed 500 on a 300
    /// subtotal is cut to 300.
    /// </summary>
    private static decimal CalculateCouponDiscount(DiscountCouponDto coupon, decimal subTotal)
    {
        var discount = coupon.DiscountType.Equals("Percent", StringComparison.OrdinalIgnoreCase)
            ? subTotal * Math.Clamp(coupon.Value, 0m, 100m) / 100m
            : coupon.Value;
        if (coupon.MaximumDiscount.HasValue)
        {
            discount = Math.Min(discount, coupon.MaximumDiscount.Value);
        }
        // The result is never negative and never more than a non-negative subtotal.
        return Math.Round(Math.Min(Math.Max(0, discount), Math.Max(0, subTotal)), 2);
    }

    private static bool AmendmentCoversHsn(string scope, string hsn)
    {
        if (string.IsNullOrWhiteSpace(scope) || string.IsNullOrWhiteSpace(hsn))
        {
            return false;
        }
        // Matching is by prefix, so a scope of "8471, 85" covers HSN "8517" through the "85"
        // entry.
        var normalized = hsn.Trim().ToUpperInvariant();
        return scope.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Any(code => normalized.Equals(code, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Users tied to a tenant are matched by tenant. Users without a tenant are limited to their
    /// listed outlet IDs.
    /// </summary>
    private bool CanAccessOutlet(Outlet outlet)
        => _currentUser.IsSuperAdmin ||
            (_currentUser.ClientTenantId.HasValue
                ? outlet.ClientTenantId == _currentUser.ClientTenantId
                : _currentUser.OutletIds.Contains(outlet.Id));
}

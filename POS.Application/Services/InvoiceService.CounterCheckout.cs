using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Shared.Utilities;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace POS.Application.Services
{
    public partial class InvoiceService : IInvoiceService
    {
        /// <summary>
        /// Everything a counter quote reads, loaded once so that pricing itself needs no further
        /// lookups. A product id that no product answers is left out of Products; its lines stay
        /// unresolved.
        /// </summary>
        private sealed class CounterCheckoutContext
        {
            public required Outlet Outlet { get; init; }
            public required ClientTaxProfileDto Profile { get; init; }
            public List<GstAmendmentDto> Amendments { get; init; } = new();
            public Dictionary<int, Product> Products { get; } = new();
            public Dictionary<(int ProductId, int? ProductVariantId), int> Balances { get; } = new();
            public int? TableId { get; set; }
        }

        /// <summary>
        /// Checks access and tax setup for a counter checkout, then loads its products and stock
        /// balances. Nothing is saved.
        /// </summary>
        private async Task<CounterCheckoutContext> LoadCounterCheckoutContextAsync(CounterCheckoutQuoteRequest request, CancellationToken cancellationToken = default)
        {
            RequirePermission("pos.bill.create", "Your role cannot create bills.");
            var outlet = await _invoiceRepository.GetOutletAsync(request.OutletId, cancellationToken) ?? throw new BusinessRuleException("Outlet not found.");
            // Super admins skip only the outlet-access check. An inactive outlet is refused for
            // everyone.
            if (!outlet.IsActive || !_currentUser.IsSuperAdmin && !CanAccessOutlet(outlet)) throw new UnauthorizedAccessException("You cannot bill in this outlet.");
            if (request.Items.Count < 1 || request.Items.Count > 200 || request.Items.Any(x => x.Quantity < 1 || x.Discount != 0)) throw new BusinessRuleException("Add between 1 and 200 valid counter items without discounts.");
            int? clientId = outlet.ClientTenantId ?? _currentUser.ClientTenantId;
            var profile = await _ownerAdminRepository.GetClientTaxProfileAsync(clientId, cancellationToken);
            if (profile.IsGstRegistered && GstStateResolver.FromGstin(profile.Gstin) == null && GstStateResolver.ResolveCode(FirstNonBlank(profile.State, outlet.State)) == null) throw new BusinessRuleException("Configure the supplier GSTIN or state before checkout.");
            // Newest effective amendment comes first, with the higher Id winning on the same date,
            // so the FirstOrDefault in BuildCheckoutQuote picks the latest one in force per product.
            var amendments = profile.IsGstRegistered ? (await _ownerAdminRepository.GetGstAmendmentsAsync(clientId, cancellationToken)).Where(x => x.IsActive && x.EffectiveFrom <= DateTime.UtcNow).OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.Id).ToList() : new();
            var context = new CounterCheckoutContext { Outlet = outlet, Profile = profile, Amendments = amendments, TableId = request.DiningTableId };
            // A variant line also loads its base product's balance, which the restaurant fallback
            // prices when the variant is gone.
            foreach (var key in request.Items.SelectMany(x => new[] { (x.ProductId, x.ProductVariantId), (x.ProductId, ProductVariantId: (int?)null) }).Distinct())
            {
                if (!context.Products.ContainsKey(key.ProductId) && await _productRepository.GetByIdAsync(key.ProductId, cancellationToken) is { } product) context.Products[key.ProductId] = product;
                if (context.Products.ContainsKey(key.ProductId)) context.Balances[key] = await _stockMovementRepository.GetBalanceAsync(outlet.Id, key.ProductId, key.ProductVariantId, cancellationToken);
            }
            return context;
        }

        /// <summary>
        /// Prices a counter checkout without saving anything: totals each product or variant line,
        /// applies the coupon or the manual bill discount and splits GST the way CreateAsync does,
        /// so the quoted grand total is the one the invoice will carry. A line whose product or
        /// variant is unknown is left out; any other failed check throws, so no partial quote is
        /// returned.
        /// </summary>
        private async Task<CounterCheckoutQuote> BuildCheckoutQuoteAsync(CounterCheckoutQuoteRequest request, CounterCheckoutContext context, CancellationToken cancellationToken)
        {
            var outlet = context.Outlet;
            var profile = context.Profile;
            var amendments = context.Amendments;
            var quote = new CounterCheckoutQuote { IsGstRegistered = profile.IsGstRegistered };
            var lines = new List<InvoiceItem>();
            // Request lines for the same product and variant are merged, so stock is checked
            // against the combined quantity, e.g. 2 + 3 is checked as 5.
            foreach (var group in request.Items.GroupBy(x => (x.ProductId, x.ProductVariantId)))
            {
                if (!context.Products.TryGetValue(group.Key.ProductId, out var product)) continue;
                var variant = group.Key.ProductVariantId is { } vid ? product.Variants.FirstOrDefault(v => v.Id == vid) : null;
                if (group.Key.ProductVariantId is not null && variant is null) continue;
                if (!product.IsActive || product.OutletId != outlet.Id || variant?.IsActive == false) throw new BusinessRuleException("An item is not available in this outlet.");
                if (product.TrackingMode is "Serial" or "Batch") throw new BusinessRuleException("Serial and batch checkout must use the existing cashier app until native capture is available.");
                int qty = group.Sum(x => x.Quantity);
                if ((variant?.TrackStock ?? product.TrackStock) && context.Balances.GetValueOrDefault(group.Key) < qty) throw new BusinessRuleException($"Insufficient stock for {product.Name}.");
                if (profile.IsGstRegistered && profile.RequireHsnForGstBilling && string.IsNullOrWhiteSpace(product.HsnCode)) throw new BusinessRuleException($"Map HSN/GST for {product.Name} before checkout.");
                var amendment = amendments.FirstOrDefault(x => AmendmentApplies(x, DateTime.UtcNow, product.HsnCode));
                // A variant price of zero or less falls back to the product price.
                decimal price = variant?.SellingPrice > 0 ? variant.SellingPrice : product.SellingPrice;
                if (price <= 0) throw new BusinessRuleException($"Configure a selling price for {product.Name}.");
                // An active amendment overrides the product's GST rate, cess rate and GST type.
                // Unregistered suppliers always get zero rates.
                lines.Add(new InvoiceItem { LineTotal = price * qty, TaxRate = profile.IsGstRegistered ? amendment?.GstPercent ?? product.TaxRate : 0m, CessRate = profile.IsGstRegistered ? amendment?.CessPercent ?? product.CessRate : 0m, GstType = ResolveInvoiceGstType(profile.IsGstRegistered, "Intra-State", amendment?.GstType ?? product.GstType) });
                quote.Items.Add(new CreateInvoiceItemDto { ProductId = product.Id, ProductVariantId = variant?.Id, Quantity = qty, UnitPrice = price, ProductNameSnapshot = product.Name, VariantNameSnapshot = variant?.Name ?? "" });
            }

            quote.SubTotal = lines.Sum(x => x.LineTotal);
            // A quote with no lines has nothing for a coupon to price, so its fallback can still run.
            var coupon = quote.Items.Count == 0 ? null : await GetActiveCouponForUpdateAsync(request.CouponCode, outlet.Id, request.CustomerId,
                quote.Items.Select(x => new CouponRedemptionItemDto { ProductId = x.ProductId, CategoryId = context.Products[x.ProductId].CategoryId, LineSubTotal = x.UnitPrice * x.Quantity }).ToList(), cancellationToken);
            quote.Discount = coupon is not null
                ? Math.Min(coupon.QuotedDiscount, quote.SubTotal)
                : CalculateManualDiscount(request.DiscountType, request.DiscountValue, quote.SubTotal);
            quote.CouponCode = coupon is not null && quote.Discount > 0 ? coupon.Code.Trim().ToUpperInvariant() : null;
            // The bill discount is spread over the lines in proportion to their value, the last
            // line taking the remainder, exactly as CreateAsync allocates it before GST.
            var allocated = 0m;
            for (var index = 0; index < lines.Count; index++)
            {
                var item = lines[index];
                var share = quote.SubTotal <= 0 || quote.Discount <= 0 ? 0m
                    : index == lines.Count - 1 ? quote.Discount - allocated
                    : Math.Round(quote.Discount * item.LineTotal / quote.SubTotal, 2);
                share = Math.Min(Math.Max(0, share), item.LineTotal);
                allocated += share;
                item.TaxableAmount = item.LineTotal - share;
                ApplyGstComponents(item, profile.IsGstRegistered);
                // Line tax and its CGST, SGST, UTGST, IGST and cess parts are added separately, so
                // the quote's parts stay in step with its Tax total.
                quote.Tax += item.TaxAmount; quote.CgstAmount += item.CgstAmount; quote.SgstAmount += item.SgstAmount; quote.UtgstAmount += item.UtgstAmount; quote.IgstAmount += item.IgstAmount; quote.CessAmount += item.CessAmount;
            }
            quote.GrandTotal = Math.Max(0, quote.SubTotal - quote.Discount) + quote.Tax;
            return quote;
        }

        /// <summary>
        /// An Active amendment applies on a date inside its effective window to a product whose
        /// HSN/SAC code its scope covers.
        /// </summary>
        private static bool AmendmentApplies(GstAmendmentDto amendment, DateTime date, string? hsnCode)
            => amendment.EffectiveFrom.Date <= date.Date
                && (amendment.EffectiveTo is null || amendment.EffectiveTo.Value.Date >= date.Date)
                && AmendmentCoversHsn(amendment.HsnSacScope, hsnCode ?? string.Empty);

        /// <summary>
        /// The tax rule recorded on a line is the one in force on the date whose GST and cess
        /// rates are the line's rates.
        /// </summary>
        private static bool TaxRuleApplies(TaxRuleDto rule, decimal taxRate, decimal cessRate, DateTime date)
            => rule.GstPercent == taxRate && rule.CessPercent == cessRate
                && rule.EffectiveFrom.Date <= date.Date
                && (rule.EffectiveTo is null || rule.EffectiveTo.Value.Date >= date.Date);

        /// <summary>
        /// A manual bill discount needs the discount permission. "Percent" takes a share of the
        /// subtotal (0 to 100); any other type is a fixed amount. The result never exceeds the
        /// subtotal.
        /// </summary>
        private decimal CalculateManualDiscount(string? discountType, decimal discountValue, decimal subTotal)
        {
            if (discountValue <= 0 || subTotal <= 0)
            {
                return 0;
            }

            RequirePermission("pos.bill.discount", "You do not have permission to give bill discounts.");
            var discount = string.Equals(discountType?.Trim(), "Percent", StringComparison.OrdinalIgnoreCase)
                ? subTotal * Math.Clamp(discountValue, 0m, 100m) / 100m
                : discountValue;
            return Math.Round(Math.Min(discount, subTotal), 2);
        }

        /// <summary>
        /// A blank code means no coupon. Otherwise the caller must be allowed to redeem coupons, and
        /// the coupon is priced on the bill's lines by the owner-admin quote (dates, caps, minimum
        /// bill, product, category and outlet scope); one that gives no discount is refused.
        /// </summary>
        private async Task<DiscountCouponDto?> GetActiveCouponForUpdateAsync(string? couponCode, int outletId, int? customerId, List<CouponRedemptionItemDto> items, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(couponCode))
            {
                return null;
            }

            RequirePermission("pos.coupon.redeem", "You do not have permission to redeem customer coupons.");
            return await _ownerAdminRepository.QuoteCouponRedemptionAsync(new CouponRedemptionQuoteDto
            {
                Code = couponCode,
                OutletId = outletId,
                CustomerId = customerId,
                SubTotal = items.Sum(x => x.LineSubTotal),
                Items = items
            }, false, cancellationToken) ?? throw new BusinessRuleException(
                "Coupon is not valid, expired, or no longer redeemable.");
        }

        /// <summary>
        /// RESTAURANT or RETAIL, ignoring case; a blank or unknown mode follows the caller's
        /// restaurant rules.
        /// </summary>
        private static string NormalizeCounterSaleMode(string? saleMode, bool restaurantMode)
        {
            var mode = saleMode?.Trim().ToUpperInvariant();
            return mode is "RESTAURANT" or "RETAIL" ? mode : restaurantMode ? "RESTAURANT" : "RETAIL";
        }
    }

    /// <summary>
    /// Counter checkout rules that depend on how the caller works the till.
    /// </summary>
    internal static class CounterCheckoutItemResolver
    {
        /// <summary>
        /// Restaurant rules apply to callers who run kitchen order tickets.
        /// </summary>
        public static bool ShouldUseRestaurantRules(this ICurrentUserContext user)
            => user.HasPermission("kot.manage");

        /// <summary>
        /// When no line of a quote resolved, restaurant lines that named a variant are retried as
        /// the base dish; a retail sale must name its exact variant, so it gets no fallback.
        /// </summary>
        public static List<CreateInvoiceItemDto> BuildUnresolvedFallbackItems(IEnumerable<CreateInvoiceItemDto> items, bool restaurantMode)
            => !restaurantMode
                ? new List<CreateInvoiceItemDto>()
                : items.Where(item => item.ProductVariantId.HasValue && item.Quantity > 0)
                    .Select(item => new CreateInvoiceItemDto
                    {
                        ProductId = item.ProductId,
                        Quantity = item.Quantity,
                        UnitPrice = item.UnitPrice,
                        Discount = item.Discount,
                        ProductNameSnapshot = item.ProductNameSnapshot,
                        ReceiptItemNameSnapshot = item.ReceiptItemNameSnapshot,
                        SerialNumbers = item.SerialNumbers
                    })
                    .ToList();
    }
}

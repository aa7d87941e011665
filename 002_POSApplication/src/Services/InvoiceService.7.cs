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
        /// Prices a counter checkout without saving anything: checks access, stock and tax setup,
        /// then totals each product or variant line. Any failed check throws, so no partial quote
        /// is returned.
        /// </summary>
        public async Task<CounterCheckoutQuote> BuildCounterQuoteAsync(CounterCheckoutQuoteRequest request, CancellationToken cancellationToken = default)
        {
            RequirePermission("pos.bill.create", "Your role cannot create bills.");
            var outlet = await _outletRepository.GetOutletAsync(request.OutletId, cancellationToken) ?? throw new BusinessRuleException("Outlet not found.");
            // Super admins skip only the outlet-access check. An inactive outlet is refused for
            // everyone.
            if (!outlet.IsActive || !_tenantContext.IsSuperAdmin && !CanAccessOutlet(outlet)) throw new UnauthorizedAccessException("You cannot bill in this outlet.");
            if (request.Items.Count < 1 || request.Items.Count > 200 || request.Items.Any(x => x.Quantity < 1 || x.Discount != 0)) throw new BusinessRuleException("Add between 1 and 200 valid counter items without discounts.");
            int? clientId = outlet.ClientTenantId ?? _tenantContext.ClientTenantId;
            var profile = await _clientTaxProfileRepository.GetClientTaxProfileAsync(clientId, cancellationToken);
            if (profile.IsGstRegistered && GstStateResolver.FromGstin(profile.Gstin) == null && GstStateResolver.ResolveCode(FirstNonBlank(profile.State, outlet.State)) == null) throw new BusinessRuleException("Configure the supplier GSTIN or state before checkout.");
            var rules = profile.IsGstRegistered ? await _clientTaxProfileRepository.GetTaxRulesAsync(clientId, cancellationToken) : new();
            // Newest effective amendment comes first, with the higher Id winning on the same date,
            // so the FirstOrDefault below picks the latest one in force per product.
            var amendments = profile.IsGstRegistered ? (await _clientTaxProfileRepository.GetGstAmendmentsAsync(clientId, cancellationToken)).Where(x => x.IsActive && x.EffectiveFrom <= DateTime.UtcNow).OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.Id).ToList() : new();
            var quote = new CounterCheckoutQuote { IsGstRegistered = profile.IsGstRegistered };
            // Request lines for the same product and variant are merged, so stock is checked
            // against the combined quantity, e.g. 2 + 3 is checked as 5.
            foreach (var group in request.Items.GroupBy(x => (x.ProductId, x.ProductVariantId)))
            {
                var product = await _productRepository.GetByIdAsync(group.Key.ProductId, cancellationToken) ?? throw new BusinessRuleException("Product no longer available.");
                var variant = group.Key.ProductVariantId is { } vid ? product.Variants.FirstOrDefault(v => v.Id == vid) ?? throw new BusinessRuleException("Variant no longer available.") : null;
                if (!product.IsActive || product.OutletId != outlet.Id || variant?.IsActive == false) throw new BusinessRuleException("An item is not available in this outlet.");
                if (product.TrackingMode is "Serial" or "Batch") throw new BusinessRuleException("Serial and batch checkout must use the existing cashier app until native capture is available.");
                int qty = group.Sum(x => x.Quantity);
                if ((variant?.TrackStock ?? product.TrackStock) && await _stockLedgerRepository.GetBalanceAsync(outlet.Id, product.Id, variant?.Id, cancellationToken) < qty) throw new BusinessRuleException($"Insufficient stock for {product.Name}.");
                if (profile.IsGstRegistered && profile.RequireHsnForGstBilling && string.IsNullOrWhiteSpace(product.HsnCode)) throw new BusinessRuleException($"Map HSN/GST for {product.Name} before checkout.");
                var amendment = amendments.FirstOrDefault(x => x.ProductId == product.Id);
                // A variant price of zero or less falls back to the product price.
                decimal price = variant?.SellingPrice > 0 ? variant.SellingPrice : product.SellingPrice;
                if (price <= 0) throw new BusinessRuleException($"Configure a selling price for {product.Name}.");
                // An active amendment overrides the product's GST rate, cess rate and GST type.
                // Unregistered suppliers always get zero rates.
                var item = new InvoiceItem { TaxableAmount = price * qty, TaxRate = profile.IsGstRegistered ? amendment?.GstPercent ?? product.TaxRate : 0m, CessRate = profile.IsGstRegistered ? amendment?.CessPercent ?? product.CessRate : 0m, GstType = ResolveInvoiceGstType(profile.IsGstRegistered, "Intra-State", amendment?.GstType ?? product.GstType) };
                ApplyGstComponents(item, profile.IsGstRegistered);
                // Line tax and its CGST, SGST, UTGST, IGST and cess parts are added separately, so
                // the quote's parts stay in step with its Tax total.
                quote.SubTotal += item.TaxableAmount; quote.Tax += item.TaxAmount; quote.CgstAmount += item.CgstAmount; quote.SgstAmount += item.SgstAmount; quote.UtgstAmount += item.UtgstAmount; quote.IgstAmount += item.IgstAmount; quote.CessAmount += item.CessAmount;
                quote.Items.Add(new CreateInvoiceItemDto { ProductId = product.Id, ProductVariantId = variant?.Id, Quantity = qty, UnitPrice = price, ProductNameSnapshot = product.Name, VariantNameSnapshot = variant?.Name ?? "" });
            }
            // Discounts are rejected up front, so the grand total is just taxable value plus tax.
            quote.GrandTotal = quote.SubTotal + quote.Tax;
            return quote;
        }
    }
}

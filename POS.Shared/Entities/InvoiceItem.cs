/*
 * One invoice line holding copied names, quantity, unit price and cost, and the tax rule applied,
 * recorded by id, version and name. It also holds the rate and amount of each GST component, the
 * line totals, and the sales commission figures. It links to its invoice, product and optional
 * variant by id, with nullable navigations.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// One invoice line. Names are snapshots taken at sale time; TaxableAmount is the line after
    /// its share of the invoice discount, and the GST components are worked out from it.
    /// </summary>
    public class InvoiceItem
    {
        public int Id { get; set; }
        public int InvoiceId { get; set; }
        public Invoice? Invoice { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int? ProductVariantId { get; set; }
        public ProductVariant? ProductVariant { get; set; }
        public string ProductNameSnapshot { get; set; } = string.Empty;
        public string VariantNameSnapshot { get; set; } = string.Empty;
        public string ReceiptItemNameSnapshot { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal UnitCost { get; set; }
        public decimal Discount { get; set; }
        public string? HsnCode { get; set; }
        public string GstType { get; set; } = "GST";
        /// <summary>
        /// The version and name are stored with the rule id, so the line keeps which form of the
        /// rule was applied.
        /// </summary>
        public int? TaxRuleId { get; set; }
        public int TaxRuleVersion { get; set; }
        public string TaxRuleName { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
        /// <summary>
        /// Each component rate is stored beside its amount, so the split can be read back without
        /// the tax rule.
        /// </summary>
        public decimal TaxableAmount { get; set; }
        public decimal CgstRate { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstRate { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal UtgstRate { get; set; }
        public decimal UtgstAmount { get; set; }
        public decimal IgstRate { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CessRate { get; set; }
        public decimal CessAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal LineTotal { get; set; }
        /// <summary>
        /// Commission is stored as three figures: a percent, the amount it applies to, and the
        /// resulting amount. This class does not compute any of them.
        /// </summary>
        public decimal SalesCommissionPercent { get; set; }
        public decimal CommissionEligibleAmount { get; set; }
        public decimal SalesCommissionAmount { get; set; }
    }
}

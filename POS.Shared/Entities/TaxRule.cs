/*
 * Holds one tax rule: a GST percentage, an optional cess and an effective date range. A new
 * instance is active, named GST Local 18% with type GST, and GstPercent stays 0 until it is set.
 */
namespace POS.Shared.Entities
{
    public class TaxRule
    {
        public int Id { get; set; }
        public string RuleName { get; set; } = "GST Local 18%";
        public string GstType { get; set; } = "GST";
        public decimal GstPercent { get; set; }
        public decimal? CessPercent { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        public string? CreatedBy { get; set; }
        /// <summary>
        /// CreatedAt takes the UTC time at which the object is built.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public bool IsActive { get; set; } = true;
    }
}

namespace POS.Shared.Entities
{
    /// <summary>
    /// One payment mode of a shift's closing settlement: system total against the counted amount.
    /// </summary>
    public class ShiftReconciliationLine
    {
        public int Id { get; set; }
        public int ShiftSessionId { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string PaymentMode { get; set; } = string.Empty;
        public string PaymentLabel { get; set; } = string.Empty;
        public decimal SystemAmount { get; set; }
        public decimal ManualAmount { get; set; }
        public decimal Difference { get; set; }
        public string Note { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}

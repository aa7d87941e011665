namespace POS.Shared.Entities
{
    /// <summary>
    /// A reporting record of an operating expense. OutletIdsCsv holds the outlets wrapped in
    /// commas (",3,7,"); an empty CSV with no OutletId is business-wide. FinancialOperationId links
    /// an expense that is owned by the Accounts ledger.
    /// </summary>
    public class OperatingExpense
    {
        public int Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public string OutletIdsCsv { get; set; } = string.Empty;
        public long? FinancialOperationId { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public DateTime ExpenseDate { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string VendorName { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = "Cash";
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public bool IsRecurring { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public Outlet? Outlet { get; set; }
    }
}

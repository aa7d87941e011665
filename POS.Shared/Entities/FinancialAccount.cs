namespace POS.Shared.Entities
{
    /// <summary>
    /// A ledger account of a tenant. OutletId null means a business-wide account; Code is the
    /// permanent ledger identity (CASH, BANK, RECEIVABLE, ...).
    /// </summary>
    public class FinancialAccount
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        public int? OutletId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = "INR";
        public bool IsSystem { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public Outlet? Outlet { get; set; }
    }
}

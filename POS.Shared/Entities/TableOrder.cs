namespace POS.Shared.Entities
{
    /// <summary>
    /// An order on a dining table. OrderSource is POS for counter orders and QR for digital menu
    /// orders, whose ExternalOrderStatus moves New, Accepted or Rejected, then Food Ready.
    /// </summary>
    public class TableOrder
    {
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public int DiningTableId { get; set; }
        public DiningTable? DiningTable { get; set; }
        public string Token { get; set; } = string.Empty;
        public int? CustomerId { get; set; }
        public string ServiceMode { get; set; } = "Dine In";
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal AmountPaid { get; set; }
        public bool IsSalesReturn { get; set; }
        public string OrderSource { get; set; } = "POS";
        public string ExternalOrderStatus { get; set; } = string.Empty;
        public DateTime? AcceptedAt { get; set; }
        public DateTime? RejectedAt { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public ICollection<TableOrderItem> Items { get; set; } = new List<TableOrderItem>();
    }
}

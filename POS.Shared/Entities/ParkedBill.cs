/*
 * Stores a parked till bill and its lines so a sale can be set aside and taken up again. The
 * header records the customer, the service mode, the staff it is assigned to, and who held,
 * recalled or removed it. It also carries the bill's discount, tax, amount paid and payment
 * method, and Items carries the product lines.
 */
using POS.Shared.Enums;

namespace POS.Shared.Entities
{
    /// <summary>
    /// A bill held at the till. Status moves from Open to Recalled or Removed exactly once.
    /// </summary>
    public class ParkedBill
    {
        /// <summary>
        /// A Guid key; ParkedBillItem.ParkedBillId holds this same Guid to tie each line to its
        /// bill.
        /// </summary>
        public Guid Id { get; set; }
        public int? ClientTenantId { get; set; }
        public int OutletId { get; set; }
        /// <summary>
        /// A plain string with no enum behind it, so "Open", "Recalled" and "Removed" are told
        /// apart only by spelling.
        /// </summary>
        public string Status { get; set; } = "Open";
        public string Token { get; set; } = string.Empty;
        public int? CustomerId { get; set; }
        public Customer? Customer { get; set; }
        /// <summary>
        /// Keeps the customer's name as text on the bill itself, apart from the optional Customer
        /// row.
        /// </summary>
        public string CustomerNameSnapshot { get; set; } = string.Empty;
        public string ServiceMode { get; set; } = "Dine In";
        public string TableCode { get; set; } = string.Empty;
        public string AssignedTo { get; set; } = string.Empty;
        public string AssignedRole { get; set; } = string.Empty;
        public int? AssignedStaffUserId { get; set; }
        public string? AssignedStaffName { get; set; }
        public string HoldReason { get; set; } = string.Empty;
        public int? HeldByUserId { get; set; }
        public int? HeldByStaffUserId { get; set; }
        public string HeldByName { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// The recalled and removed groups are nullable; under the status rule above, a bill
        /// reaches at most one of them.
        /// </summary>
        public int? RecalledByUserId { get; set; }
        public int? RecalledByStaffUserId { get; set; }
        public string? RecalledByName { get; set; }
        public DateTime? RecalledAt { get; set; }
        public int? RemovedByUserId { get; set; }
        public int? RemovedByStaffUserId { get; set; }
        public string? RemovedByName { get; set; }
        public DateTime? RemovedAt { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal AmountPaid { get; set; }
        /// <summary>
        /// Defaults to Cash, value 1 of the PaymentMethod enum.
        /// </summary>
        public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Cash;
        public bool IsSalesReturn { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime ParkedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new bill can take lines without a null check.
        /// </summary>
        public ICollection<ParkedBillItem> Items { get; set; } = new List<ParkedBillItem>();
    }
}

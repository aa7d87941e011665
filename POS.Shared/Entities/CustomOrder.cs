/*
 * Holds one custom order as a single row with six child collections: lines, attachments, payments,
 * status history, production tasks and account entries. Status, source, fulfilment and proof
 * fields are plain strings, so their allowed values and transitions are set by the code that
 * writes them. Money totals are stored as separate decimals next to the lines and payments rather
 * than computed from them, so each total is only as current as its last write.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Entities
{
    /// <summary>
    /// A custom (cake) order of an outlet: the brief, delivery, money totals and proof state.
    /// Its child rows reference it by id, tenant and outlet together.
    /// </summary>
    [Table("CustomOrders", Schema = "outlet")]
    public class CustomOrder
    {
        /// <summary>
        /// The key is a Guid, unlike the int keys of Category and Customer; each child row carries
        /// it in CustomOrderId together with the tenant and outlet.
        /// </summary>
        public Guid Id { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public Guid? SourceSubmissionId { get; set; }
        public Guid CustomerToken { get; set; }
        public string OrderNumber { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string Mobile { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Occasion { get; set; } = string.Empty;
        public string DesignTitle { get; set; } = string.Empty;
        public string Flavour { get; set; } = string.Empty;
        public string Shape { get; set; } = string.Empty;
        public string Finish { get; set; } = string.Empty;
        public string ColourPalette { get; set; } = string.Empty;
        public string DietaryNotes { get; set; } = string.Empty;
        public string CakeMessage { get; set; } = string.Empty;
        public string InternalNotes { get; set; } = string.Empty;
        /// <summary>
        /// Weight in kilograms and servings are independent values, and nothing here links one to
        /// the other.
        /// </summary>
        public decimal WeightKg { get; set; }
        public int Servings { get; set; }
        public DateTime PromiseAtUtc { get; set; }
        public string FulfilmentType { get; set; } = string.Empty;
        public string DeliveryRecipient { get; set; } = string.Empty;
        public string DeliveryMobile { get; set; } = string.Empty;
        public string DeliveryAddressLine1 { get; set; } = string.Empty;
        public string DeliveryAddressLine2 { get; set; } = string.Empty;
        public string DeliveryLandmark { get; set; } = string.Empty;
        public string DeliveryCity { get; set; } = string.Empty;
        public string DeliveryState { get; set; } = string.Empty;
        public string DeliveryPostalCode { get; set; } = string.Empty;
        /// <summary>
        /// DeliveryFee is stored, not derived from DeliveryDistanceKm, so changing the distance
        /// leaves the fee unchanged.
        /// </summary>
        public decimal DeliveryDistanceKm { get; set; }
        public decimal DeliveryFee { get; set; }
        public string DeliveryWindow { get; set; } = string.Empty;
        public string DeliveryInstructions { get; set; } = string.Empty;
        public string DeliveryPartner { get; set; } = string.Empty;
        public string DeliveryTrackingReference { get; set; } = string.Empty;
        /// <summary>
        /// The totals are independent decimals with no check between them here: TotalAmount need
        /// not equal Subtotal minus DiscountAmount plus TaxAmount, and PaidAmount need not equal
        /// the sum of Payments.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// The outstanding balance is not stored and has to be derived; for example, TotalAmount
        /// 1200 with PaidAmount 500 leaves 700.
        /// </summary>
        public decimal AdvanceRequired { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal EstimatedCost { get; set; }
        public string AssignedTo { get; set; } = string.Empty;
        public string ProofStatus { get; set; } = string.Empty;
        public string DesignStatus { get; set; } = string.Empty;
        /// <summary>
        /// The approver and approval time are nullable, unlike ProofStatus, which defaults to an
        /// empty string.
        /// </summary>
        public string? ProofApprovedBy { get; set; }
        public DateTime? ProofApprovedAtUtc { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? ConfirmedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public DateTime? DeletedAt { get; set; }
        /// <summary>
        /// The invoice command id and invoice id are nullable while InvoiceNumber defaults to
        /// empty, so an order without an invoice holds nulls and an empty number.
        /// </summary>
        public Guid? InvoiceCommandId { get; set; }
        public int? InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Child lists start empty rather than null, so code can add to them on a new order without
        /// a null check.
        /// </summary>
        public List<CustomOrderLine> Lines { get; set; } = new();
        public List<CustomOrderAttachment> Attachments { get; set; } = new();
        public List<CustomOrderPayment> Payments { get; set; } = new();
        public List<CustomOrderStatusEvent> StatusEvents { get; set; } = new();
        public List<CustomOrderProductionTask> ProductionTasks { get; set; } = new();
        public List<CustomOrderAccountEntry> AccountEntries { get; set; } = new();
    }
}

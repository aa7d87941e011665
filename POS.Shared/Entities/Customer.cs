/*
 * Holds one customer's master data: contact details, GST and tax identifiers, billing and shipping
 * addresses, credit terms, bank and UPI details, and personal dates. Apart from Name, the text
 * columns are nullable, so an unset field is null rather than an empty string. Copy hands the work
 * to OutletSnapshotScalars.
 */
using POS.Shared.Dtos;

namespace POS.Shared.Entities
{
    public class Customer
    {
        public int Id { get; set; }
        /// <summary>
        /// Each new instance gets a fresh Guid, which gives the customer an identity apart from the
        /// int Id.
        /// </summary>
        public Guid SyncId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// The tenant id is nullable, so a customer row may exist without a tenant.
        /// </summary>
        public int? ClientTenantId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? Gstin { get; set; }
        public string? LegalName { get; set; }
        public string? PlaceOfSupply { get; set; }
        public string? CustomerCode { get; set; }
        public string? CustomerType { get; set; }
        public string? ContactPerson { get; set; }
        public string? AlternatePhoneNumber { get; set; }
        public string? VehicleNumber { get; set; }
        public string? Pan { get; set; }
        public string? GstRegistrationType { get; set; }
        public string? BillingAddressLine2 { get; set; }
        public string? BillingCity { get; set; }
        public string? BillingState { get; set; }
        public string? BillingPostalCode { get; set; }
        public string? BillingCountry { get; set; }
        public string? ShippingAddress { get; set; }
        public string? ShippingCity { get; set; }
        public string? ShippingState { get; set; }
        public string? ShippingPostalCode { get; set; }
        public string? ShippingCountry { get; set; }
        /// <summary>
        /// Credit terms are not nullable and default to 0, so a new customer has zero credit days
        /// and a zero credit limit.
        /// </summary>
        public int CreditDays { get; set; }
        public decimal CreditLimit { get; set; }
        public string? BankAccountHolderName { get; set; }
        public string? BankName { get; set; }
        public string? BankBranch { get; set; }
        public string? BankAccountNumber { get; set; }
        public string? BankAccountType { get; set; }
        public string? BankIfscCode { get; set; }
        public string? UpiId { get; set; }
        public string? Notes { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public DateTime? AnniversaryDate { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Starts as an empty List, so invoices can be added to a new customer without a null
        /// check.
        /// </summary>
        public ICollection<Invoice> Invoices { get; set; } = new List<Invoice>();

        /// <summary>
        /// A detached copy of the columns, without the invoices, for offline sync snapshots.
        /// </summary>
        public Customer Copy() => OutletSnapshotScalars.Copy(this);
    }
}

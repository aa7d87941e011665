/*
 * A repair job's record: customer contact, device details and fault, the money estimated and
 * taken, a status starting at Received, technician notes, unlock details, and an expiry for the
 * customer link. Unlike Invoice, it gives no initializer to PublicToken, CreatedAt or UpdatedAt,
 * so the code that creates a jobsheet must set them.
 */
namespace POS.Shared.Entities
{
    /// <summary>
    /// A device received for repair. PublicToken keys the customer's status page; JobsheetNumber
    /// is unique within the outlet.
    /// </summary>
    public class Jobsheet
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string JobsheetNumber { get; set; } = string.Empty;
        public Guid PublicToken { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string Mobile { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
        public string Brand { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public string SerialOrImei { get; set; } = string.Empty;
        public string ReportedFault { get; set; } = string.Empty;
        public string OtherFault { get; set; } = string.Empty;
        public string Accessories { get; set; } = string.Empty;
        public decimal EstimatedAmount { get; set; }
        public decimal AdvanceAmount { get; set; }
        /// <summary>
        /// Stored as text with a default of "Cash", not as an enum.
        /// </summary>
        public string AdvancePaymentMethod { get; set; } = "Cash";
        public decimal LabourCost { get; set; }
        public string Status { get; set; } = "Received";
        public DateTime ReceivedAt { get; set; }
        public DateTime? ExpectedDeliveryAt { get; set; }
        public string ReceivedBy { get; set; } = string.Empty;
        public string TechnicianNotes { get; set; } = string.Empty;
        /// <summary>
        /// HasDeviceUnlock goes together with DeviceUnlockType and DeviceUnlockValue.
        /// </summary>
        public bool HasDeviceUnlock { get; set; }
        public string DeviceUnlockType { get; set; } = string.Empty;
        public string DeviceUnlockValue { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a customer link may have no expiry.
        /// </summary>
        public DateTime? CustomerLinkExpiresAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public Outlet? Outlet { get; set; }
    }
}

using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// Offline record of a payment collected against an invoice; the invoice is found again by
    /// its public token.
    /// </summary>
    public class OutletPaymentSnapshotDto
    {
        public int OutletId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public Guid InvoicePublicToken { get; set; }
        public Payment Payment { get; set; } = new();
    }

    /// <summary>
    /// A document number (for example a KOT token) reserved on the outlet while offline.
    /// </summary>
    public class OutletOfflineSeriesReservationDto
    {
        public string SeriesType { get; set; } = string.Empty;
        public string LocalNumber { get; set; } = string.Empty;
        public DateTime ReservedAtUtc { get; set; }
    }

    /// <summary>
    /// Full state of a parked bill; every change sends the whole bill.
    /// </summary>
    public class OutletParkedBillSnapshotDto
    {
        public ParkedBill Bill { get; set; } = new();
        public List<ParkedBillItem> Items { get; set; } = new();
        public Guid? CustomerSyncId { get; set; }

        public static OutletParkedBillSnapshotDto Capture(ParkedBill bill) => new()
        {
            Bill = OutletSnapshotScalars.Copy(bill),
            Items = bill.Items.Select(OutletSnapshotScalars.Copy).ToList()
        };
    }

    /// <summary>
    /// A customer before and after a change; Before is null for a new customer and After is null
    /// for a deleted one.
    /// </summary>
    public sealed record OutletCustomerSnapshotDto(Customer? Before, Customer? After);
}

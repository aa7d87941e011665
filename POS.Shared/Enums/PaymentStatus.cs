namespace POS.Shared.Enums
{
    /// <summary>
    /// Stored as int in Invoices.PaymentStatus.
    /// </summary>
    public enum PaymentStatus
    {
        Unpaid = 1,
        Partial = 2,
        Paid = 3,
        Waived = 4,
        Reversed = 5,
        Credit = 6
    }
}

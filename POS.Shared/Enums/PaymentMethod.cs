namespace POS.Shared.Enums
{
    /// <summary>
    /// Stored as int in Payments.Method and Invoices.RefundMethod. Cash, Card and Upi are the
    /// collected tenders; Credit and Split are checkout choices, not collections.
    /// </summary>
    public enum PaymentMethod
    {
        Cash = 1,
        Card = 2,
        Upi = 3,
        UPI = Upi,
        Credit = 4,
        Split = 5,
        Online = 6
    }
}

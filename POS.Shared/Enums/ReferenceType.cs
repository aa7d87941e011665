namespace POS.Shared.Enums
{
    /// <summary>
    /// What a stock movement's ReferenceId points at, stored as int in StockMovements.ReferenceType:
    /// 1 a product (manual count), 2 an invoice, 3 a goods receipt note, 4 a purchase return, 5 a
    /// product moved by a stock transfer. ProductionReceipt is the sale receipt of an invoice.
    /// </summary>
    public enum ReferenceType
    {
        Manual = 1,
        Sale = 2,
        GoodsReceiptNote = 3,
        PurchaseReturn = 4,
        StockTransfer = 5,
        ProductionReceipt = Sale,
        ManualAdjustment = Manual,
        Transfer = StockTransfer,
        Adjustment = StockTransfer
    }
}

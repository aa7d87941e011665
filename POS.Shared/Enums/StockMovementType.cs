namespace POS.Shared.Enums
{
    /// <summary>
    /// Stored as int in StockMovements.MovementType. In adds to the balance, Out subtracts and
    /// Adjustment sets an absolute count; the other names are aliases of those three, so a sale is
    /// an Out movement and a sales return an In movement.
    /// </summary>
    public enum StockMovementType
    {
        In = 1,
        Out = 2,
        Adjustment = 3,
        StockIn = In,
        StockOut = Out,
        StockAdjustment = Adjustment,
        Sale = Out,
        Sales = Out,
        Return = In,
        SalesReturn = In,
        TransferIn = In,
        TransferOut = Out
    }
}

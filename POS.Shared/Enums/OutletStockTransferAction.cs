namespace POS.Shared.Enums
{
    /// <summary>
    /// The step an outlet stock transfer snapshot records.
    /// </summary>
    public enum OutletStockTransferAction
    {
        Dispatch,
        Receive
    }
}

namespace POS.Infrastructure;

/// <summary>
/// The business upload stream that carries a table's outlet changes to the Cloud.
/// </summary>
public enum OutletUploadCoverage
{
    None,
    NotApplicable,
    MissingContract,
    BillingTransactions,
    BillingEffectsOnly,
    CatalogSnapshots,
    FinancialSnapshots,
    GatewaySnapshots,
    GoodsReceiptSnapshots,
    PurchaseOrderSnapshots,
    PurchaseReturnSnapshots,
    JobsheetSnapshots,
    MasterSnapshots,
    ShiftAndSeriesReplay,
    StockTransferSnapshots
}

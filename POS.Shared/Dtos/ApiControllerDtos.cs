namespace POS.Shared.Dtos
{
    public class CaptainSyncRequestDto
    {
        public string SyncCode { get; set; } = string.Empty;

        /// <summary>
        /// The server address the captain app used; the request host is reported when blank.
        /// </summary>
        public string? ServerHint { get; set; }
    }

    public class GrnApprovalRequestDto
    {
        /// <summary>
        /// The UpdatedAt the approver saw; approval is refused when the GRN changed since.
        /// </summary>
        public DateTime? ExpectedUpdatedAt { get; set; }
    }

    public class ProductBarcodeLabelNameDto
    {
        public string LabelName { get; set; } = string.Empty;
    }

    /// <summary>
    /// A printer installed on the Windows host, as Get-Printer reports it.
    /// </summary>
    public class InstalledPrinterDto
    {
        public string Name { get; set; } = string.Empty;

        public string DriverName { get; set; } = string.Empty;

        public string PortName { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public bool IsShared { get; set; }

        public string ShareName { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;
    }

    /// <summary>
    /// One serial item or batch in the retail traceability search; column names match the trace
    /// query.
    /// </summary>
    public class RetailTraceItemDto
    {
        public long Id { get; set; }

        /// <summary>
        /// Serial or Batch.
        /// </summary>
        public string TrackingMode { get; set; } = string.Empty;

        public int OutletId { get; set; }

        public string OutletName { get; set; } = string.Empty;

        public int ProductId { get; set; }

        public int? ProductVariantId { get; set; }

        public string ProductName { get; set; } = string.Empty;

        public string VariantName { get; set; } = string.Empty;

        public string TraceNumber { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public int Quantity { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public DateTime? WarrantyEndsAt { get; set; }

        public string InvoiceNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// Moves a custom order to another stage. CommandId makes a resent request a replay.
    /// ExpectedUpdatedAtUtc, when given, refuses the move if the order changed since it was read.
    /// </summary>
    public record CustomOrderTransitionRequest(
        Guid CommandId,
        Guid OrderId,
        string Status,
        string? Note,
        DateTime? ExpectedUpdatedAtUtc = null);

    /// <summary>
    /// Removes the stored images of orders finished before the cutoff.
    /// </summary>
    public record CustomOrderImageCleanupRequest(DateTime CutoffUtc);

    /// <summary>
    /// An owner's correction of an expense shared by several outlets: the corrected expense and
    /// why. OperationId makes a resent request the same correction.
    /// </summary>
    public class SharedExpenseCorrectionRequest
    {
        public Guid OperationId { get; set; }

        public Guid ExpenseSyncId { get; set; }

        public string Reason { get; set; } = string.Empty;

        public OperatingExpenseUpsertDto After { get; set; } = new();
    }

    /// <summary>
    /// The outlet a captain app's sync code belongs to, and the server it should use.
    /// </summary>
    public class CaptainSyncResultDto
    {
        public int OutletId { get; set; }

        public int? ClientTenantId { get; set; }

        public string OutletCode { get; set; } = string.Empty;

        public string SyncCode { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public string ServerHint { get; set; } = string.Empty;
    }

    /// <summary>
    /// An outlet offered as a stock transfer source or destination.
    /// </summary>
    public record OutletStockOutletDto(int Id, string Name);

    public class SubscriptionPortalDto
    {
        public string Url { get; set; } = string.Empty;
    }

    /// <summary>
    /// The next number drawn from an outlet's series, such as a KOT token.
    /// </summary>
    public class SeriesTokenDto
    {
        public string Token { get; set; } = string.Empty;
    }
}

/*
 * Carries repair jobsheets between client and server. The read models are JobsheetDto with a paged
 * wrapper, a payment summary, a reduced public status view, and a workflow view that adds status
 * history, repaired items and a delivery record. Each change request (intake or edit, unlock
 * details, status change, adding or finalising repair items, and delivery) implements
 * IJobsheetCommand and so carries an OperationId. Series settings hold numbering defaults and
 * template settings hold header, footer, terms and theme text. Fault definitions name selectable
 * faults, and OutletJobsheetStateDto bundles a Jobsheet entity with raw JSON rows from its child
 * tables.
 */
using System.Text.Json;
using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// A jobsheet request that is replay-safe: the same OperationId with the same body is applied
    /// once and a retry returns the accepted result.
    /// </summary>
    public interface IJobsheetCommand
    {
        /// <summary>
        /// This is the only member. Implementers add a setter so the id can be bound from a request
        /// body.
        /// </summary>
        Guid OperationId { get; }
    }

    /// <summary>
    /// Read model of a jobsheet. StatusUrl and QrCodeDataUri are built from the caller's base URL
    /// and the public token on every map.
    /// </summary>
    public class JobsheetDto
    {
        public int Id { get; set; }
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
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
        /// A non-null string here, while JobsheetUpsertDto.AdvancePaymentMethod is nullable with a
        /// "Cash" default.
        /// </summary>
        public string AdvancePaymentMethod { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime ReceivedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ExpectedDeliveryAt { get; set; }
        public string ReceivedBy { get; set; } = string.Empty;
        public string TechnicianNotes { get; set; } = string.Empty;
        /// <summary>
        /// HasDeviceUnlock is a separate bool, so it is not tied to DeviceUnlockType or
        /// DeviceUnlockValue being non-empty.
        /// </summary>
        public bool HasDeviceUnlock { get; set; }
        public string DeviceUnlockType { get; set; } = string.Empty;
        public string DeviceUnlockValue { get; set; } = string.Empty;
        public string StatusUrl { get; set; } = string.Empty;
        public string QrCodeDataUri { get; set; } = string.Empty;
        /// <summary>
        /// These two fields also appear on their own in JobsheetPaymentSummaryDto, keyed there by
        /// JobsheetId.
        /// </summary>
        public decimal OutstandingBalance { get; set; }
        public bool IsPaymentSettled { get; set; }
    }

    /// <summary>
    /// StatusCounts is a count per status tab, independent of the page filters.
    /// </summary>
    public class JobsheetPageDto
    {
        public List<JobsheetDto> Items { get; set; } = new();
        /// <summary>
        /// TotalCount is its own value, not Items.Count.
        /// </summary>
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Built with the default comparer, so status keys match case-sensitively: "Received" and
        /// "received" would be two entries.
        /// </summary>
        public Dictionary<string, int> StatusCounts { get; set; } = new();
    }

    public class JobsheetPaymentSummaryDto
    {
        public int JobsheetId { get; set; }
        public decimal OutstandingBalance { get; set; }
        public bool IsPaymentSettled { get; set; }
    }

    /// <summary>
    /// What the anonymous status page shows: no contact or unlock details.
    /// </summary>
    public class JobsheetPublicStatusDto
    {
        public string JobsheetNumber { get; set; } = string.Empty;
        public string OutletName { get; set; } = string.Empty;
        /// <summary>
        /// Device is one string here, where JobsheetDto keeps DeviceType, Brand and ModelName
        /// apart.
        /// </summary>
        public string Device { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime ReceivedAt { get; set; }
        public DateTime? ExpectedDeliveryAt { get; set; }
        public DateTime LastUpdatedAt { get; set; }
    }

    /// <summary>
    /// Intake or edit of a jobsheet. Id 0 creates one; ReceivedBy is filled by the service.
    /// </summary>
    public class JobsheetUpsertDto : IJobsheetCommand
    {
        public int Id { get; set; }
        public Guid OperationId { get; set; }
        public int OutletId { get; set; }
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
        /// Nullable with a "Cash" default. A body that omits the property keeps "Cash", but an
        /// explicit JSON null stores null.
        /// </summary>
        public string? AdvancePaymentMethod { get; set; } = "Cash";
        /// <summary>
        /// A new intake starts as "Received" unless the body says otherwise.
        /// </summary>
        public string Status { get; set; } = "Received";
        /// <summary>
        /// A plain DateTime, so a body that omits it yields DateTime.MinValue, not null.
        /// </summary>
        public DateTime ReceivedAt { get; set; }
        public DateTime? ExpectedDeliveryAt { get; set; }
        public string ReceivedBy { get; set; } = string.Empty;
        public string TechnicianNotes { get; set; } = string.Empty;
    }

    /// <summary>
    /// UnlockType is Pattern, PIN, Passcode or None.
    /// </summary>
    public class JobsheetStickerUnlockDto : IJobsheetCommand
    {
        public Guid OperationId { get; set; }
        /// <summary>
        /// Both values are nullable, so a body may send a type without a value, or neither.
        /// </summary>
        public string? UnlockType { get; set; }
        public string? UnlockValue { get; set; }
    }

    public class JobsheetSeriesSettingsDto
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public string OutletName { get; set; } = string.Empty;
        /// <summary>
        /// A new series defaults to prefix "JOB", next number 1, padding 4, an empty DateToken and
        /// IsActive true. The numbering format itself is not in this type.
        /// </summary>
        public string Prefix { get; set; } = "JOB";
        public string DateToken { get; set; } = string.Empty;
        public int NextNumber { get; set; } = 1;
        public int NumberPadding { get; set; } = 4;
        public bool IsActive { get; set; } = true;
    }

    public class JobsheetTemplateSettingsDto
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        /// <summary>
        /// Nullable here but a plain int in JobsheetSeriesSettingsDto, so a template can be held
        /// without an outlet while a series always carries an outlet value.
        /// </summary>
        public int? OutletId { get; set; }
        public string HeaderTitle { get; set; } = string.Empty;
        public string BusinessName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string WhatsAppNumber { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string HeaderText { get; set; } = string.Empty;
        public string FooterText { get; set; } = string.Empty;
        /// <summary>
        /// Terms are held twice: TermsAndConditions as one string and Terms as a list, each with
        /// its own default.
        /// </summary>
        public string TermsAndConditions { get; set; } = string.Empty;
        public List<string> Terms { get; set; } = new();
        public string BulletStyle { get; set; } = "Numbered";
        public string Theme { get; set; } = "Premium Emerald";
        public string ContentLayout { get; set; } = "Service Classic";
        public bool ShowQrCode { get; set; } = true;
    }

    /// <summary>
    /// A jobsheet with its repair trail: status history, repaired items, delivery and payments.
    /// </summary>
    public class JobsheetWorkflowDto
    {
        /// <summary>
        /// Jobsheet starts as a new JobsheetDto and the lists start empty. Delivery is the only
        /// nullable part.
        /// </summary>
        public JobsheetDto Jobsheet { get; set; } = new();
        public List<JobsheetStatusHistoryDto> History { get; set; } = new();
        public List<JobsheetRepairItemDto> RepairItems { get; set; } = new();
        public JobsheetDeliveryDto? Delivery { get; set; }
        /// <summary>
        /// Two payment totals kept beside Jobsheet.OutstandingBalance. Nothing in this type relates
        /// them.
        /// </summary>
        public decimal VerifiedGatewayPayments { get; set; }
        public decimal OutstandingPaymentsCollected { get; set; }
    }

    public class JobsheetStatusHistoryDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Both ends of a transition are free-text statuses.
        /// </summary>
        public string FromStatus { get; set; } = string.Empty;
        public string ToStatus { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string UpdatedBy { get; set; } = string.Empty;
    }

    public class JobsheetRepairItemDto
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// LineTotal is stored, not computed here from Quantity and UnitPrice.
        /// </summary>
        public decimal LineTotal { get; set; }
    }

    public class JobsheetDeliveryDto
    {
        public int Id { get; set; }
        public int JobsheetId { get; set; }
        /// <summary>
        /// Each money part (repair, parts, advance adjusted, cash, online, return, bargain and
        /// balance) is stored separately. IsOutstanding and BargainAmount record how any remainder
        /// was handled.
        /// </summary>
        public decimal RepairAmount { get; set; }
        public decimal PartsAmount { get; set; }
        public decimal AdvanceAdjusted { get; set; }
        public decimal CashAmount { get; set; }
        public decimal OnlineAmount { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal BargainAmount { get; set; }
        public decimal BalanceAmount { get; set; }
        public bool IsOutstanding { get; set; }
        public string Comment { get; set; } = string.Empty;
        public DateTime DeliveredAt { get; set; }
        public string DeliveredBy { get; set; } = string.Empty;
    }

    /// <summary>
    /// An in-stock product or variant that can be issued to a repair.
    /// </summary>
    public class JobsheetRepairProductDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        /// <summary>
        /// An int count of units, so partial quantities cannot be shown.
        /// </summary>
        public int AvailableQuantity { get; set; }
        public decimal UnitPrice { get; set; }
    }

    public class JobsheetStatusUpdateDto : IJobsheetCommand
    {
        public Guid OperationId { get; set; }
        public int JobsheetId { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? Comment { get; set; }
        /// <summary>
        /// ObservedFaults, Comment and ExpectedDeliveryAt are nullable, so a status change can send
        /// any of them or none.
        /// </summary>
        public string? ObservedFaults { get; set; }
        public DateTime? ExpectedDeliveryAt { get; set; }
    }

    public class JobsheetRepairItemAddDto : IJobsheetCommand
    {
        public Guid OperationId { get; set; }
        public int JobsheetId { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// A null value names no variant, as in the other repair item shapes.
        /// </summary>
        public int? ProductVariantId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }

    /// <summary>
    /// Final repaired items; serialized as the procedure's ItemsJson.
    /// </summary>
    public class JobsheetRepairFinalizeDto : IJobsheetCommand
    {
        public Guid OperationId { get; set; }
        public int JobsheetId { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? Comment { get; set; }
        public List<JobsheetRepairFinalizeItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// A finalised line carries only product, variant, quantity and price. Unlike
    /// JobsheetRepairItemDto, it has no Id, names or LineTotal.
    /// </summary>
    public class JobsheetRepairFinalizeItemDto
    {
        public int ProductId { get; set; }
        public int? ProductVariantId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }

    /// <summary>
    /// An unpaid remainder is either a bargain discount or left outstanding, never both.
    /// </summary>
    public class JobsheetDeliveryRequestDto : IJobsheetCommand
    {
        public Guid OperationId { get; set; }
        public int JobsheetId { get; set; }
        /// <summary>
        /// Cash, online and return amounts are separate decimals, matched by the same fields on
        /// JobsheetDeliveryDto.
        /// </summary>
        public decimal CashAmount { get; set; }
        public decimal OnlineAmount { get; set; }
        public decimal ReturnAmount { get; set; }
        public bool IsOutstanding { get; set; }
        public decimal BargainAmount { get; set; }
        public string? Comment { get; set; }
    }

    /// <summary>
    /// A payment against an outstanding repair balance; OperationId makes a retry apply once.
    /// </summary>
    public class JobsheetReceivablePaymentDto
    {
        /// <summary>
        /// The class carries OperationId without implementing IJobsheetCommand, so it cannot be
        /// passed where an IJobsheetCommand is required.
        /// </summary>
        public Guid OperationId { get; set; }
        public int JobsheetId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// A string with a "Cash" default, not the PaymentMethod enum that invoice payments use.
        /// </summary>
        public string Method { get; set; } = "Cash";
        public string? ReferenceNumber { get; set; }
    }

    public class RepairFaultDefinitionDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// IsSystem is absent from the create DTO, so a definition created through that shape
        /// cannot set it.
        /// </summary>
        public bool IsSystem { get; set; }
    }

    public class RepairFaultDefinitionCreateDto
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// The locked jobsheet row and every workflow child table (keyed by table name) as raw JSON
    /// rows, captured inside the business transaction for outlet sync.
    /// </summary>
    public class OutletJobsheetStateDto
    {
        /// <summary>
        /// Nullable, so a capture can carry Facts with no jobsheet row.
        /// </summary>
        public Jobsheet? Job { get; set; }
        /// <summary>
        /// Maps a table name to rows, and each row maps a column to a JsonElement; the outer
        /// dictionary uses the default case-sensitive comparer. A JsonElement taken from a
        /// JsonDocument can be read only while that document is alive, so rows kept beyond it must
        /// hold cloned elements.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, JsonElement>>> Facts { get; set; } = new();
    }
}

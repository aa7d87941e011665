/*
 * Data shapes for the custom (cake) order workflow: list and detail views, staff commands that
 * create, quote, proof, pay for, deliver and complete an order, public booking and customer-action
 * requests, channel settings, and report and photo-storage summaries. Most types are positional
 * records, so a value's slot is fixed by constructor order and equality compares members by value.
 * Staff commands carry a CommandId, and several also carry an ExpectedUpdatedAtUtc stamp that can
 * be checked against the stored order. Photos travel inline as base64 text in attachment inputs
 * and in the customer view.
 */
using POS.Shared.Entities;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// One open custom order in the outlet's order list.
    /// </summary>
    public class CustomOrderSummary
    {
        public Guid Id { get; set; }
        public string OrderNumber { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string Mobile { get; set; } = string.Empty;
        public string Occasion { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string DesignStatus { get; set; } = string.Empty;
        public string FulfilmentType { get; set; } = string.Empty;
        public string DeliveryWindow { get; set; } = string.Empty;
        public DateTime PromiseAtUtc { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Both TotalAmount and PaidAmount are carried, so the outstanding sum is their difference:
        /// for example, 1,500 total and 500 paid leaves 1,000.
        /// </summary>
        public decimal PaidAmount { get; set; }
        public string AssignedTo { get; set; } = string.Empty;
        public string DeliveryCity { get; set; } = string.Empty;
    }

    /// <summary>
    /// A custom order with all of its child rows.
    /// </summary>
    public class CustomOrderDetail
    {
        /// <summary>
        /// Order starts as a new CustomOrder and each child list as empty, so the members are never
        /// null after new(), though Order holds only default values until filled.
        /// </summary>
        public CustomOrder Order { get; set; } = new();
        public List<CustomOrderLine> Lines { get; set; } = new();
        public List<CustomOrderAttachment> Attachments { get; set; } = new();
        public List<CustomOrderProductionTask> Tasks { get; set; } = new();
        public List<CustomOrderPayment> Payments { get; set; } = new();
        public List<CustomOrderStatusEvent> StatusEvents { get; set; } = new();
        public List<CustomOrderAccountEntry> AccountEntries { get; set; } = new();
    }

    /// <summary>
    /// ProductId and ProductVariantId are nullable, so a line may carry neither and rest on its
    /// Description alone.
    /// </summary>
    public sealed record CustomOrderLineInput(
        string Description, decimal Quantity, decimal UnitPrice, decimal TaxRate, int? ProductId, int? ProductVariantId);

    /// <summary>
    /// A photo sent with a brief or proof. SizeBytes and Sha256 (hex) describe the decoded content.
    /// </summary>
    public sealed record CustomOrderAttachmentInput(
        string Kind, string StorageKey, string FileName, string ContentType, string Sha256, long SizeBytes, string ContentBase64);

    /// <summary>
    /// Long runs of same-typed string and decimal parameters mean a positional call still compiles
    /// if two values are swapped; named arguments keep each value in its slot. Record equality
    /// compares Lines and Attachments by reference, not by content.
    /// </summary>
    public sealed record CustomOrderCreateRequest(
        Guid CommandId, string CustomerName, string Mobile, string Email, string Occasion, string DesignTitle,
        string Flavour, string Shape, string Finish, string ColourPalette, string DietaryNotes, string CakeMessage,
        string InternalNotes, decimal WeightKg, int Servings, DateTime PromiseAtUtc, string FulfilmentType,
        string DeliveryRecipient, string DeliveryMobile, string DeliveryAddressLine1, string DeliveryAddressLine2,
        string DeliveryLandmark, string DeliveryCity, string DeliveryState, string DeliveryPostalCode,
        decimal DeliveryDistanceKm, decimal DeliveryFee, string DeliveryWindow, string DeliveryInstructions,
        string DeliveryPartner, decimal DiscountAmount, decimal AdvanceRequired, decimal EstimatedCost, string AssignedTo,
        IReadOnlyList<CustomOrderLineInput> Lines, IReadOnlyList<CustomOrderAttachmentInput> Attachments,
        Guid? SourceSubmissionId, string Source);

    /// <summary>
    /// A mutable class rather than a record; if the caller omits ExpectedUpdatedAtUtc, it stays
    /// DateTime.MinValue.
    /// </summary>
    public class CustomOrderQuoteRequest
    {
        public Guid CommandId { get; set; }
        public Guid OrderId { get; set; }
        public DateTime ExpectedUpdatedAtUtc { get; set; }
        public int ProductId { get; set; }
        public decimal Price { get; set; }
        public decimal AdvanceRequired { get; set; }
        public decimal DeliveryFee { get; set; }
        public string AssignedTo { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Action is Submit (with photos) or Approve; ProofStatus is the reviewed state set by the
    /// proof editor.
    /// </summary>
    public sealed record CustomOrderProofRequest(
        Guid CommandId, Guid OrderId, string Note, IReadOnlyList<CustomOrderAttachmentInput> Attachments, string Action,
        DateTime? ExpectedUpdatedAtUtc)
    {
        /// <summary>
        /// ProofStatus is outside the positional parameters, so the constructor and deconstruction
        /// never touch it; it is set only by an object initializer or a with expression and
        /// otherwise stays empty.
        /// </summary>
        public string ProofStatus { get; init; } = string.Empty;
    }

    /// <summary>
    /// Method, Reference and Kind are free strings with no allowed values fixed here; Amount is a
    /// decimal with no range enforced by the class.
    /// </summary>
    public class CustomOrderPaymentRequest
    {
        public Guid CommandId { get; set; }
        public Guid OrderId { get; set; }
        public decimal Amount { get; set; }
        public string Method { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
    }

    /// <summary>
    /// Apart from the two ids, every field defaults to empty text, so an unsent field arrives as
    /// empty rather than null.
    /// </summary>
    public class CustomOrderDeliveryUpdateRequest
    {
        public Guid CommandId { get; set; }
        public Guid OrderId { get; set; }
        public string Status { get; set; } = string.Empty;
        public string DeliveryPartner { get; set; } = string.Empty;
        public string TrackingReference { get; set; } = string.Empty;
        public string DeliveryWindow { get; set; } = string.Empty;
        public string Instructions { get; set; } = string.Empty;
    }

    /// <summary>
    /// Completion carries only the command and order ids; no other input travels with it.
    /// </summary>
    public class CustomOrderCompleteRequest
    {
        public Guid CommandId { get; set; }
        public Guid OrderId { get; set; }
    }

    /// <summary>
    /// SalesByStatus is a mutable Dictionary keyed by status text; as a record member it takes part
    /// in equality by reference, not by its entries.
    /// </summary>
    public sealed record CustomOrderReport(
        int Orders, decimal Sales, decimal Collected, decimal Outstanding, decimal DeliveryFees, decimal EstimatedCost,
        decimal Margin, int PickupOrders, int DeliveryOrders, Dictionary<string, decimal> SalesByStatus);

    /// <summary>
    /// Byte totals are long, so sums above about 2.1 billion bytes do not overflow as an int would;
    /// stored and expired figures are reported side by side with CutoffUtc.
    /// </summary>
    public sealed record CustomOrderStorageSummary(
        int StoredPhotos, long StoredBytes, int ExpiredPhotos, long ExpiredBytes, DateTime CutoffUtc);

    /// <summary>
    /// RemovedBytes is long for the same reason as the storage summary's byte totals.
    /// </summary>
    public sealed record CustomOrderImageCleanupResult(int RemovedPhotos, long RemovedBytes);

    /// <summary>
    /// WeightKg is decimal, so fractional sizes such as 0.5 kg are held exactly.
    /// </summary>
    public sealed record CustomOrderCakeSizeOption(string Label, decimal WeightKg, int SuggestedServings, string Description);

    /// <summary>
    /// One price per flavour and weight pair; the type itself does not stop duplicate pairs in a
    /// list.
    /// </summary>
    public sealed record CustomOrderWeightPrice(string Flavour, decimal WeightKg, decimal Price);

    /// <summary>
    /// An Indian state with its active delivery cities.
    /// </summary>
    public sealed record CustomOrderLocationOption(string StateCode, string StateName, IReadOnlyList<string> Cities);

    /// <summary>
    /// The Ready flags are separate booleans, one per setup area. FlavourPrices, WeightPrices,
    /// MaxOriginalPhotoMb and other limits are nullable here, while the booking profile takes
    /// non-null prices and an int MaxOriginalPhotoMb, so any null must be replaced by a value
    /// wherever a profile is built from these settings.
    /// </summary>
    public sealed record CustomOrderSettingsDto(
        Guid ChannelId, int OutletId, string DisplayName, bool IsActive, int MinimumLeadHours,
        decimal MinimumAdvancePercent, decimal FreeDeliveryRadiusKm, decimal DeliveryFeePerKm, int DailyCapacity,
        bool AllowPickup, bool AllowHomeDelivery, bool ProofApprovalRequired, bool BrandProfileReady,
        bool OrderingRulesReady, bool DeliveryReady, bool PaymentsReady, bool TeamPermissionsReady,
        bool NotificationsReady, bool TestOrderReady, int? DefaultProductId, IReadOnlyList<string> Flavours,
        IReadOnlyList<CustomOrderCakeSizeOption> CakeSizes, IReadOnlyDictionary<string, decimal>? FlavourPrices,
        IReadOnlyList<CustomOrderWeightPrice>? WeightPrices, int? PhotoRetentionHours, int? MaxPhotos,
        int? MaxOriginalPhotoMb, int? DefaultTaxRuleId);

    /// <summary>
    /// Lets the booking page list the channels of several outlets by name and city.
    /// </summary>
    public sealed record CustomOrderBookingOutlet(Guid ChannelId, string OutletName, string City);

    /// <summary>
    /// What the public booking page shows for one channel. BookingUrl is filled by the API.
    /// </summary>
    public sealed record CustomOrderBookingProfile(
        Guid ChannelId, string DisplayName, int MinimumLeadHours, decimal MinimumAdvancePercent,
        decimal FreeDeliveryRadiusKm, decimal DeliveryFeePerKm, int DailyCapacity, bool AllowPickup,
        bool AllowHomeDelivery, bool ProofApprovalRequired, IReadOnlyList<string> Flavours,
        IReadOnlyList<CustomOrderCakeSizeOption> CakeSizes, IReadOnlyList<CustomOrderLocationOption> Locations,
        IReadOnlyDictionary<string, decimal> FlavourPrices, IReadOnlyList<CustomOrderWeightPrice> WeightPrices,
        int? MaxPhotos, int MaxOriginalPhotoMb, IReadOnlyList<CustomOrderBookingOutlet> Outlets, string BookingUrl);

    /// <summary>
    /// Follows the field order of CustomOrderCreateRequest but leaves out internal notes, delivery
    /// distance, fee and partner, discount, advance, estimated cost, assignment, lines and source;
    /// SubmissionId stands in the first slot.
    /// </summary>
    public sealed record CustomOrderPublicRequest(
        Guid SubmissionId, string CustomerName, string Mobile, string Email, string Occasion, string DesignTitle,
        string Flavour, string Shape, string Finish, string ColourPalette, string DietaryNotes, string CakeMessage,
        decimal WeightKg, int Servings, DateTime PromiseAtUtc, string FulfilmentType, string DeliveryRecipient,
        string DeliveryMobile, string DeliveryAddressLine1, string DeliveryAddressLine2, string DeliveryLandmark,
        string DeliveryCity, string DeliveryState, string DeliveryPostalCode, string DeliveryWindow,
        string DeliveryInstructions, IReadOnlyList<CustomOrderAttachmentInput> Attachments);

    /// <summary>
    /// Action is ApproveQuote, ApproveProof or RequestProofChanges.
    /// </summary>
    public sealed record CustomOrderCustomerAction(Guid ActionId, string Action, string Note, DateTime? ExpectedUpdatedAtUtc);

    /// <summary>
    /// Pairs the customer's order token with the action, so one request body carries both.
    /// </summary>
    public sealed record CustomOrderCustomerActionEnvelope(Guid Token, CustomOrderCustomerAction Request);

    /// <summary>
    /// A public submission waiting for import; Kind tells a booking from a customer action.
    /// </summary>
    public sealed record IncomingCustomOrderSubmission(
        Guid Id, string Kind, int ClientTenantId, int OutletId, string PayloadJson, DateTime CreatedAtUtc);

    /// <summary>
    /// Amount and ReceivedAtUtc are the only non-text values; Method and Reference are free text.
    /// </summary>
    public sealed record CustomOrderReceipt(decimal Amount, string Method, string Reference, DateTime ReceivedAtUtc);

    /// <summary>
    /// ContentBase64 holds the whole image as text, about four characters per three bytes, so a 3
    /// MB photo takes roughly 4 MB.
    /// </summary>
    public sealed record CustomOrderPhoto(Guid Id, string FileName, string Kind, string ContentType, string ContentBase64);

    /// <summary>
    /// What the customer sees through their order link.
    /// </summary>
    public sealed record CustomOrderCustomerView(
        Guid CustomerToken, string OrderNumber, string Status, string DesignTitle, DateTime PromiseAtUtc,
        string FulfilmentType, decimal TotalAmount, decimal PaidAmount, string ProofStatus,
        IReadOnlyList<CustomOrderPhoto> Photos);
}

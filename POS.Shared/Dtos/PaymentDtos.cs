/*
 * Defines the payment provider and UPI order data the server works with. A connection is saved
 * with its protected credentials in PaymentProviderConnectionSaveDto. It is shown through
 * PaymentProviderConnectionDto, which swaps each secret for a presence flag. Orders are requested
 * with PaymentOrderCreateDto and returned as PaymentOrderDto, singly or in pages. Staff can
 * confirm an order through PaymentManualConfirmationDto, which names the order by its public id.
 */
namespace POS.Shared.Dtos
{
    /// <summary>
    /// A merchant connection as stored. ApiKey, ApiSecret and WebhookSecret hold protected values
    /// and never leave the server; PaymentProviderConnectionDto is the public view.
    /// </summary>
    public class PaymentProviderConnectionSaveDto
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        /// <summary>
        /// A fresh connection defaults to StandardUPI, the Test environment and active, so a caller
        /// that sets nothing else gets that combination.
        /// </summary>
        public string Provider { get; set; } = "StandardUPI";
        public string DisplayName { get; set; } = string.Empty;
        public string MerchantId { get; set; } = string.Empty;
        public string UpiId { get; set; } = string.Empty;
        public string PayeeName { get; set; } = string.Empty;
        public string Environment { get; set; } = "Test";
        public string ApiKey { get; set; } = string.Empty;
        public string ApiSecret { get; set; } = string.Empty;
        public string WebhookSecret { get; set; } = string.Empty;
        public string CredentialHint { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public bool AutoVerify { get; set; }
        public DateTime? LastWebhookAt { get; set; }
        /// <summary>
        /// OutletIds defaults to an empty list rather than null.
        /// </summary>
        public List<int> OutletIds { get; set; } = new();
    }

    public class PaymentProviderConnectionDto
    {
        public int Id { get; set; }
        public int ClientTenantId { get; set; }
        public string Provider { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string MerchantId { get; set; } = string.Empty;
        public string UpiId { get; set; } = string.Empty;
        public string PayeeName { get; set; } = string.Empty;
        public string Environment { get; set; } = string.Empty;
        public string CredentialHint { get; set; } = string.Empty;
        /// <summary>
        /// HasApiCredential and HasWebhookSecret take the place of ApiKey, ApiSecret and
        /// WebhookSecret, which this class does not carry; CredentialHint is its only credential
        /// text.
        /// </summary>
        public bool HasApiCredential { get; set; }
        public bool HasWebhookSecret { get; set; }
        public bool IsActive { get; set; }
        public bool AutoVerify { get; set; }
        public List<int> OutletIds { get; set; } = new();
        public DateTime? LastWebhookAt { get; set; }
    }

    /// <summary>
    /// A verified UPI payment request for an invoice or jobsheet; OperationId makes a retry return
    /// the same order.
    /// </summary>
    public class PaymentOrderCreateDto
    {
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        /// <summary>
        /// DocumentType defaults to Invoice, so a jobsheet order has to set it explicitly.
        /// </summary>
        public string DocumentType { get; set; } = "Invoice";
        public int DocumentId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public Guid OperationId { get; set; }
    }

    public class PaymentOrderDto
    {
        /// <summary>
        /// Id is a long key while PublicId is the Guid that PaymentManualConfirmationDto uses to
        /// name the order.
        /// </summary>
        public long Id { get; set; }
        public Guid PublicId { get; set; }
        public int ClientTenantId { get; set; }
        public int OutletId { get; set; }
        public int ProviderConnectionId { get; set; }
        public string Provider { get; set; } = string.Empty;
        public string DocumentType { get; set; } = string.Empty;
        public int DocumentId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        /// <summary>
        /// CurrencyCode defaults to INR; PaidAt is nullable and OutletPostingError defaults to an
        /// empty string rather than null.
        /// </summary>
        public string CurrencyCode { get; set; } = "INR";
        public string Status { get; set; } = string.Empty;
        public string UpiUri { get; set; } = string.Empty;
        public string ProviderOrderId { get; set; } = string.Empty;
        public string ProviderTransactionId { get; set; } = string.Empty;
        public string UtrNumber { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? PaidAt { get; set; }
        public string OutletPostingError { get; set; } = string.Empty;
    }

    public class PaymentOrderPageDto
    {
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// TotalCount is held separately from Items, so it can differ from the number of orders in
        /// this page.
        /// </summary>
        public int TotalCount { get; set; }
        public List<PaymentOrderDto> Items { get; set; } = new();
    }

    /// <summary>
    /// Staff confirmation of a payment order from the bank UTR; an Amount of zero or less takes
    /// the order amount.
    /// </summary>
    public class PaymentManualConfirmationDto
    {
        public Guid PublicId { get; set; }
        public decimal Amount { get; set; }
        public string UtrNumber { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }
}

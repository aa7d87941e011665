/*
 * Keeps per-tenant payment provider connections, creates UPI payment orders for invoices and
 * jobsheets, and settles those orders either from a manual bank reference or from a signed
 * provider webhook. Every public method except webhook processing first calls Require for a
 * permission and then ResolveTenant to pick the tenant from the current user. Keys and secrets are
 * encrypted with a data protector before they reach the repository. The webhook path decrypts the
 * secret with the same protector, records the event, and then marks that record Processed or
 * Failed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
using POS.Shared.Helpers;

namespace POS.Application.Services;

public sealed class PaymentProviderService : IPaymentProviderService
{
    /// <summary>
    /// Lookups ignore case, so "phonepe" passes the check in SaveConnectionAsync, but the trimmed
    /// request value is stored with the caller's casing.
    /// </summary>
    private static readonly HashSet<string> Providers = new(StringComparer.OrdinalIgnoreCase)
    {
        "StandardUPI", "PhonePe", "Paytm", "Razorpay", "Cashfree", "BankPSP", "GenericWebhook"
    };
    private readonly IPaymentProviderRepository repository;
    private readonly ICurrentUserContext currentUser;
    private readonly IDataProtector protector;

    public PaymentProviderService(IPaymentProviderRepository repository, ICurrentUserContext currentUser, IDataProtectionProvider protectionProvider)
    {
        this.repository = repository;
        this.currentUser = currentUser;
        // Unprotect only succeeds with a protector built from the same purpose string, so changing
        // it leaves every stored secret unreadable.
        protector = protectionProvider.CreateProtector("GaldaNo.PaymentProviders.v1");
    }

    public async Task<List<PaymentProviderConnectionDto>> GetConnectionsAsync(int? clientTenantId, CancellationToken token = default)
    {
        // Public turns stored connections into DTOs that show whether credentials exist but not
        // their encrypted values.
        Require("accounts.view"); return (await repository.GetConnectionsAsync(ResolveTenant(clientTenantId), token)).Select(Public).ToList();
    }

    public async Task SaveConnectionAsync(PaymentProviderConnectionSaveDto request, CancellationToken token = default)
    {
        Require("accounts.manage");
        // A zero or negative tenant id counts as absent, so a super admin then gets "Select a
        // client"; other users always get their own tenant, whatever the request holds.
        var tenant = ResolveTenant(request.ClientTenantId <= 0 ? null : request.ClientTenantId);
        request.Provider = request.Provider.Trim();
        request.DisplayName = request.DisplayName.Trim();
        request.MerchantId = request.MerchantId.Trim();
        request.UpiId = request.UpiId.Trim();
        request.PayeeName = request.PayeeName.Trim();
        // Any value other than "Live", in any casing and including empty, becomes "Test".
        request.Environment = request.Environment.Equals("Live", StringComparison.OrdinalIgnoreCase) ? "Live" : "Test";
        if (!Providers.Contains(request.Provider)) throw new BusinessRuleException("Select a supported payment provider.");
        if (request.DisplayName.Length < 2) throw new BusinessRuleException("Enter a connection name.");
        if (request.OutletIds.Count == 0) throw new BusinessRuleException("Assign at least one outlet.");
        if (!UpiPaymentQr.IsValidUpiId(request.UpiId)) throw new BusinessRuleException("Enter a valid merchant UPI ID, for example store@bank.");
        // The stored connection is loaded only to fall back on its webhook secret and credential
        // hint when the request leaves them blank.
        var existing = request.Id > 0 ? await repository.GetConnectionAsync(request.Id, token) : null;
        var supportsNativeMerchantApi = !request.Provider.Equals("StandardUPI", StringComparison.OrdinalIgnoreCase);
        if (supportsNativeMerchantApi)
        {
            if (request.MerchantId.Length < 2) throw new BusinessRuleException("Merchant ID is required for verified payments.");
            // When editing, a blank secret is accepted if the stored connection already holds one.
            if (string.IsNullOrWhiteSpace(request.WebhookSecret) && string.IsNullOrWhiteSpace(existing?.WebhookSecret)) throw new BusinessRuleException("Webhook signing secret is required for automatic verification.");
        }
        // This must run before the check below; otherwise a StandardUPI request with AutoVerify
        // set would be rejected instead of downgraded.
        if (request.Provider.Equals("StandardUPI", StringComparison.OrdinalIgnoreCase))
        {
            request.AutoVerify = false;
        }
        // After the reset above, only GenericWebhook may keep AutoVerify on; any other provider
        // asking for it is rejected.
        if (request.AutoVerify && !request.Provider.Equals("GenericWebhook", StringComparison.OrdinalIgnoreCase))
        {
            throw new BusinessRuleException("Automatic verification requires the certified provider adapter. Use manual UTR reconciliation for this merchant connection, or select Generic signed webhook for an approved gateway adapter.");
        }
        request.ClientTenantId = tenant;
        // The hint must be taken from the plaintext before the next lines encrypt the key and
        // secret; otherwise it would show the tail of ciphertext.
        request.CredentialHint = Hint(request.ApiKey, request.ApiSecret, existing?.CredentialHint);
        // Blank values become empty strings; other values are trimmed and then encrypted.
        request.ApiKey = ProtectIfPresent(request.ApiKey);
        request.ApiSecret = ProtectIfPresent(request.ApiSecret);
        request.WebhookSecret = ProtectIfPresent(request.WebhookSecret);
        await repository.SaveConnectionAsync(tenant, request, currentUser.DisplayName, token);
    }

    public async Task<PaymentOrderDto> CreateOrderAsync(PaymentOrderCreateDto request, CancellationToken token = default)
    {
        // Creating an order needs only the view permission, not manage.
        Require("accounts.view"); var tenant = ResolveTenant(request.ClientTenantId <= 0 ? null : request.ClientTenantId);
        if (request.OutletId <= 0 || request.DocumentId <= 0 || request.Amount <= 0) throw new BusinessRuleException("A payable document, outlet and positive amount are required.");
        request.DocumentType = NormalDocumentType(request.DocumentType);
        request.DocumentNumber = request.DocumentNumber.Trim();
        if (request.DocumentNumber.Length == 0) throw new BusinessRuleException("Document number is required.");
        // An empty OperationId is replaced with a new Guid, which then becomes part of the payment
        // reference.
        if (request.OperationId == Guid.Empty) request.OperationId = Guid.NewGuid();
        var connection = await repository.GetConnectionForOutletAsync(tenant, request.OutletId, token) ?? throw new BusinessRuleException("Configure an active payment connection for this outlet before generating a verified payment QR.");
        // For example, Invoice 42 gives "ZB-INV-42-" followed by 32 hex digits. NormalDocumentType
        // only returns "Invoice" or "Jobsheet", so [..3] always has three characters.
        var reference = $"ZB-{request.DocumentType[..3].ToUpperInvariant()}-{request.DocumentId}-{request.OperationId:N}";
        var uri = UpiPaymentQr.BuildUri(connection.UpiId, connection.PayeeName, request.Amount, reference, request.DocumentType + " " + request.DocumentNumber);
        return await repository.CreateOrderAsync(tenant, request, connection.Id, connection.Provider, uri, token);
    }

    public Task<PaymentOrderPageDto> GetOrdersAsync(int? clientTenantId, int? outletId, string status, int page, int pageSize, CancellationToken token = default)
    { Require("accounts.view"); return repository.GetOrdersAsync(ResolveTenant(clientTenantId), outletId, status, page, pageSize, token); }

    public async Task ConfirmManuallyAsync(PaymentManualConfirmationDto request, CancellationToken token = default)
    {
        Require("accounts.reconcile");
        // For a super admin the order's own tenant is used; other users pass their own tenant to
        // CompleteAsync.
        var order = await repository.GetOrderAsync(request.PublicId, token) ?? throw new BusinessRuleException("Payment order was not found.");
        var tenant = ResolveTenant(order.ClientTenantId);
        request.UtrNumber = request.UtrNumber.Trim();
        if (request.UtrNumber.Length < 6) throw new BusinessRuleException("Enter a valid bank UTR or transaction reference.");
        // A zero or negative amount means the full order amount.
        if (request.Amount <= 0) request.Amount = order.Amount;
        await repository.CompleteAsync(tenant, request, "MANUAL:" + request.UtrNumber, currentUser.DisplayName, token);
    }

    /// <summary>
    /// There is no Require call here; the request is accepted only through the connection's state,
    /// its provider name and the HMAC signature.
    /// </summary>
    public async Task ProcessWebhookAsync(string provider, int connectionId, string eventId, string? signature, string payload, CancellationToken token = default)
    {
        var connection = await repository.GetConnectionAsync(connectionId, token) ?? throw new BusinessRuleException("Payment connection was not found.");
        if (!connection.IsActive || !connection.AutoVerify) throw new UnauthorizedAccessException("Automatic payment verification is disabled for this connection.");
        if (!connection.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Webhook provider does not match this connection.");
        // Unprotect returns "" when decryption fails, so an unreadable secret is rejected by the
        // next check.
        var secret = Unprotect(connection.WebhookSecret);
        if (string.IsNullOrWhiteSpace(secret)) throw new UnauthorizedAccessException("Webhook signing secret is not configured.");
        // This is the lowercase hex SHA-256 of the raw body. It stands in as the event id when the
        // provider sends none, so identical bodies share one id.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        eventId = string.IsNullOrWhiteSpace(eventId) ? hash : eventId.Trim();
        // A rejected attempt is recorded before the exception is thrown.
        if (!ValidSignature(payload, signature, secret))
        { await repository.RecordWebhookAsync(connectionId, eventId, false, hash, payload, "Rejected", "Invalid signature", token); throw new UnauthorizedAccessException("Payment provider signature verification failed."); }
        // If the repository returns false, the method returns without touching the order or the
        // webhook record.
        if (!await repository.RecordWebhookAsync(connectionId, eventId, true, hash, payload, "Processing", "", token)) return;
        try
        {
            // JSON is parsed only after the event is recorded, so a malformed body ends as Failed
            // through the catch below.
            using var json = JsonDocument.Parse(payload);
            // Find walks the whole tree, so the first matching property in document order wins,
            // not the first name in this list.
            if (!Guid.TryParse(Find(json.RootElement, "publicId", "payment_order_id", "order_id", "merchantTransactionId", "merchantOrderId", "reference"), out var publicId))
                throw new BusinessRuleException("Webhook does not contain a GaldaNo payment order ID.");
            var order = await repository.GetOrderAsync(publicId, token) ?? throw new BusinessRuleException("Webhook payment order was not found.");
            if (order.ProviderConnectionId != connectionId) throw new UnauthorizedAccessException("Payment order is not owned by this connection.");
            var state = Find(json.RootElement, "status", "state", "event", "result", "payment_status");
            // A missing status gives "", which IsSuccess rejects.
            if (!IsSuccess(state)) throw new BusinessRuleException("Provider payment is not successful (" + state + ").");
            var amount = ParseAmount(Find(json.RootElement, "amount", "paidAmount", "txnAmount", "transactionAmount"), order.Amount);
            var transaction = Find(json.RootElement, "providerTransactionId", "transactionId", "txnId", "payment_id", "bankTransactionId");
            var utr = Find(json.RootElement, "utr", "utrNumber", "bankReference", "rrn");
            // Without a provider transaction id, the provider name and event id form the
            // transaction key, for example "Razorpay:evt_1".
            if (string.IsNullOrWhiteSpace(transaction)) transaction = provider + ":" + eventId;
            // The tenant comes from the connection, because no user context exists for a webhook.
            await repository.CompleteAsync(connection.ClientTenantId, new PaymentManualConfirmationDto { PublicId = publicId, Amount = amount, UtrNumber = utr, Note = "Verified " + provider + " webhook" }, transaction, provider + " webhook", token);
            await repository.UpdateWebhookAsync(connectionId, eventId, "Processed", "", token);
            await repository.TouchWebhookAsync(connectionId, token);
        }
        catch (Exception exception) { await repository.UpdateWebhookAsync(connectionId, eventId, "Failed", exception.Message, token); throw; }
    }

    /// <summary>
    /// Returns the value of the first property, in document order and ignoring case, whose name is
    /// in names. Nested objects and arrays are searched before the next sibling. Non-string values
    /// come back as raw JSON text, so the number 499.5 becomes "499.5". A match with an empty
    /// string ends the search at its own level, but a parent keeps looking when a nested search
    /// returns "".
    /// </summary>
    private static string Find(JsonElement element, params string[] names)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (names.Any(x => x.Equals(property.Name, StringComparison.OrdinalIgnoreCase))) return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? "" : property.Value.ToString();
                var nested = Find(property.Value, names);
                if (nested.Length > 0) return nested;
            }
        }
        if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) { var nested = Find(item, names); if (nested.Length > 0) return nested; }
        return "";
    }
    /// <summary>
    /// An unparseable value falls back to the order amount. A value within one paisa of the order
    /// amount is kept as is. If actual/100 matches instead, that is returned: expected 499.50 and
    /// actual 49950 give 499.50. Any other value is returned unchanged, even when it differs from
    /// the order.
    /// </summary>
    private static decimal ParseAmount(string value, decimal expected)
    {
        if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var actual)) return expected;
        if (Math.Abs(actual - expected) <= 0.01m) return actual;
        // Some providers send paise rather than rupees.
        if (Math.Abs((actual / 100m) - expected) <= 0.01m) return actual / 100m;
        return actual;
    }
    /// <summary>
    /// Both the whole state and the part after its last '.' or '_' are compared. "PAYMENT_SUCCESS"
    /// matches on "SUCCESS", and "order.paid" matches on "paid". An empty state gives an empty tail
    /// and fails.
    /// </summary>
    private static bool IsSuccess(string state)
    {
        var value = state.Trim();
        var last = value[(value.LastIndexOfAny(new[] { '.', '_' }) + 1)..];
        return new[] { "success", "successful", "paid", "payment.success", "payment_success", "completed", "captured" }.Any(x => x.Equals(value, StringComparison.OrdinalIgnoreCase) || x.Equals(last, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// The signature must be the HMAC-SHA256 of the raw UTF-8 body keyed with the secret. It is
    /// read as hex when it is exactly 64 characters long, otherwise as base64. A badly formed value
    /// returns false. The length check comes first because FixedTimeEquals needs equal-length
    /// inputs.
    /// </summary>
    private static bool ValidSignature(string payload, string? signature, string secret)
    {
        if (string.IsNullOrWhiteSpace(signature)) return false;
        var computed = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(payload));
        var candidate = signature.Trim();
        byte[] expected;
        try { expected = candidate.Length == 64 ? Convert.FromHexString(candidate) : Convert.FromBase64String(candidate); } catch { return false; }
        return expected.Length == computed.Length && CryptographicOperations.FixedTimeEquals(expected, computed);
    }
    private string ProtectIfPresent(string? value) => string.IsNullOrWhiteSpace(value) ? "" : protector.Protect(value.Trim());
    /// <summary>
    /// Any failure while decrypting yields "" instead of an exception.
    /// </summary>
    private string Unprotect(string value) { try { return protector.Unprotect(value); } catch { return ""; } }
    /// <summary>
    /// The secret is preferred over the key, and the last four characters are shown: "abcd1234"
    /// becomes "••••1234". A value shorter than four characters is shown whole. If both are blank,
    /// the old hint, or "", is kept.
    /// </summary>
    private static string Hint(string key, string secret, string? old) { var raw = !string.IsNullOrWhiteSpace(secret) ? secret : key; return string.IsNullOrWhiteSpace(raw) ? old ?? "" : "••••" + raw.Trim()[Math.Max(0, raw.Trim().Length - 4)..]; }
    private static PaymentProviderConnectionDto Public(PaymentProviderConnectionSaveDto x) => new()
    { Id = x.Id, ClientTenantId = x.ClientTenantId, Provider = x.Provider, DisplayName = x.DisplayName, MerchantId = x.MerchantId, UpiId = x.UpiId, PayeeName = x.PayeeName, Environment = x.Environment, CredentialHint = x.CredentialHint, HasApiCredential = !string.IsNullOrWhiteSpace(x.ApiKey) || !string.IsNullOrWhiteSpace(x.ApiSecret), HasWebhookSecret = !string.IsNullOrWhiteSpace(x.WebhookSecret), IsActive = x.IsActive, AutoVerify = x.AutoVerify, OutletIds = x.OutletIds, LastWebhookAt = x.LastWebhookAt };
    /// <summary>
    /// Only "invoice" and "jobsheet", in any casing, are accepted; they are returned in a fixed
    /// casing that the order reference relies on.
    /// </summary>
    private static string NormalDocumentType(string value)
        => value.Equals("invoice", StringComparison.OrdinalIgnoreCase) ? "Invoice" : value.Equals("jobsheet", StringComparison.OrdinalIgnoreCase) ? "Jobsheet" : throw new BusinessRuleException("Payment QR supports invoice and jobsheet documents.");
    private int ResolveTenant(int? requested)
    {
        // A super admin must name a tenant with a positive id; a missing or non-positive id
        // throws.
        if (currentUser.IsSuperAdmin) return requested is > 0 ? requested.Value : throw new BusinessRuleException("Select a client.");
        return currentUser.ClientTenantId ?? throw new UnauthorizedAccessException("Client context is required.");
    }
    private void Require(string permission)
    {
        // Super admins and users with the OWNER role skip the permission lookup.
        if (!currentUser.IsSuperAdmin && !currentUser.RoleCode.Equals("OWNER", StringComparison.OrdinalIgnoreCase) && !currentUser.HasPermission(permission)) throw new UnauthorizedAccessException("You do not have permission to manage or reconcile payments.");
    }
}

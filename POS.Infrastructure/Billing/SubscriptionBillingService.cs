/*
 * Runs owner-paid subscription renewal through Razorpay. It prices a plan with GST, stores a
 * checkout row holding a serialized quote and creates the provider order. It then verifies
 * captured payments from a client confirmation, a reconciliation or a signed webhook, and inside a
 * serializable transaction extends the tenant subscription and assigns an invoice number. Raw SQL
 * is built by Command, which binds to the EF connection and to whatever transaction is current
 * when it is called, so a transaction must be begun before the commands meant to join it are
 * created. Checkout rows move through statuses such as Creating, Ready, CreationUnknown,
 * Cancelled, Activated, Refunded and ReviewRequired, and a payment that cannot be settled
 * automatically is parked as ReviewRequired rather than undone.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Utilities;

namespace POS.Infrastructure.Billing;

/// <summary>
/// The three optional dependencies only change environment checks: a non-null hubHost forces hub
/// mode, and runtime and hostEnvironment feed the test-workspace and test-activation rules below.
/// </summary>
public sealed class SubscriptionBillingService(
    PosDbContext db,
    IOwnerAdminRepository subscriptions,
    ICurrentUserContext user,
    ISubscriptionPaymentGateway gateway,
    Microsoft.Extensions.Options.IOptions<SubscriptionRazorpayOptions> settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    IOutletHubTransactionBarrier? hubHost = null,
    IPosDatabaseEnvironment? runtime = null,
    IHostEnvironment? hostEnvironment = null)
{
    /// <summary>
    /// AppSettings key under which the seller billing profile is stored as JSON; ReadProfile reads
    /// it and SaveProfileAsync writes it.
    /// </summary>
    const string ProfileKey = "Platform.SubscriptionBillingProfile.v1";
    private SubscriptionRazorpayOptions Options => settings.Value;
    public string PublicPortalUrl => Options.PortalUrl;
    /// <summary>
    /// Hub mode is on when a transaction barrier is injected or when configuration sets
    /// OutletHub:Enabled; Cloud refuses payment work in that mode.
    /// </summary>
    private bool IsHub => hubHost is not null || configuration.GetValue<bool>("OutletHub:Enabled");
    /// <summary>
    /// True only when the database environment reports a test workspace while the gateway options
    /// are not in test mode; with no runtime it is false.
    /// </summary>
    private bool LiveKeysInTestWorkspace => runtime?.IsTest == true && !Options.TestMode;
    /// <summary>
    /// Decides in ApplyCaptured whether a test-mode payment may really change the subscription: it
    /// needs the option flag plus either a test database or the Development host environment.
    /// </summary>
    private bool TestActivationAllowed => Options.AllowTestActivation && (runtime?.IsTest == true || hostEnvironment?.IsDevelopment() == true);
    /// <summary>
    /// Resolves the tenant a call acts on. A super-admin may name any positive id, and an owner is
    /// pinned to their own tenant. For example, an owner of tenant 7 asking for null or 7 gets 7
    /// and asking for 9 is refused, while a super-admin asking for null gets "Choose a workspace".
    /// </summary>
    private int Tenant(int? requested)
    {
        if (!user.IsSuperAdmin && !user.RoleCode.Equals("OWNER", StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Only the workspace owner can pay for a subscription.");
        if (!user.IsSuperAdmin && requested is not null && requested != user.ClientTenantId) throw new UnauthorizedAccessException("This subscription belongs to another workspace.");
        var id = user.IsSuperAdmin ? requested : user.ClientTenantId;
        // The pattern `id is > 0` fails for both null and non-positive ids, so both throw.
        return id is > 0 ? id.Value : throw new ArgumentException("Choose a workspace.");
    }
    private void Cloud()
    {
        if (IsHub) throw new InvalidOperationException("Renew through GaldaNo Cloud with Internet access. The Hub receives your renewed access through sync.");
    }
    /// <summary>
    /// Cloud runs first, so on a hub the hub message is reported even if the keys are also wrong.
    /// </summary>
    private void PaymentEnvironment()
    {
        Cloud();
        if (LiveKeysInTestWorkspace)
            throw new InvalidOperationException("Test workspaces cannot use live Razorpay keys. Configure an isolated test-mode checkout server.");
    }

    /// <summary>
    /// Tenant runs before the hub shortcut, so authorization is still enforced on a hub even though
    /// only a message is returned there.
    /// </summary>
    public async Task<SubscriptionBillingStatus> StatusAsync(int? requested, CancellationToken token)
    {
        var tenant = Tenant(requested);
        if (IsHub) return new() { Message = "Open GaldaNo Cloud to renew. Your Hub receives the updated subscription after sync." };
        var profile = await ReadProfile(token);
        var invoiceCapacity = await HasInvoiceCapacity(token);
        // CanCheckout needs every condition at once, while Message reports them in a fixed
        // priority. In test mode the test banner therefore appears before any profile or e-invoice
        // problem is named.
        var result = new SubscriptionBillingStatus
        {
            ActiveKeyId = Options.IsConfigured ? Options.KeyId : "", PortalUrl = Options.PortalUrl,
            CanCheckout = invoiceCapacity && Options.IsConfigured && !LiveKeysInTestWorkspace
                && SubscriptionTaxPolicy.ValidProfile(profile) && !profile.RequiresEInvoice,
            IsTestMode = Options.TestMode, InternationalEnabled = Options.InternationalEnabled, Profile = profile,
            Message = LiveKeysInTestWorkspace ? "Test workspaces cannot use live merchant keys. Configure an isolated test-mode checkout server."
                : !invoiceCapacity ? "Online renewal is temporarily unavailable. Contact GaldaNo support."
                : !Options.IsConfigured ? "Online renewal is not configured. Contact GaldaNo support."
                : Options.TestMode ? "Test checkout · no real money is collected"
                : !SubscriptionTaxPolicy.ValidProfile(profile) ? "Live checkout requires Syrenix Software’s confirmed GST billing profile."
                : profile.RequiresEInvoice ? "Platform e-invoice integration is required before this seller can accept subscription payments."
                : "Secure payments by Razorpay"
        };
        // Lists the tenant's 50 newest checkout orders, with Id as tie-breaker for equal creation
        // times.
        await using var command = Command("SELECT TOP(50) * FROM dbo.SubscriptionCheckoutOrders WHERE ClientTenantId=@tenant ORDER BY CreatedAt DESC,Id", ("@tenant", tenant));
        // Command never opens the connection itself, so it is opened here before the reader runs.
        await Open(token);
        await using (var reader = await command.ExecuteReaderAsync(token))
        {
            while (await reader.ReadAsync(token)) result.Payments.Add(Read(reader).Dto);
        }
        // The interpolated SqlQuery turns tenant into a SQL parameter; ProviderReference and
        // HistoryJson are returned as empty constants instead of stored values.
        result.Notifications = await db.Database.SqlQuery<PaymentNotificationDto>($@"SELECT TOP(100) Id,CheckoutId,Channel,Status,Attempts,Detail,N'' ProviderReference,UpdatedAt,N'[]' HistoryJson FROM dbo.SubscriptionPaymentNotifications WHERE ClientTenantId={tenant} ORDER BY UpdatedAt DESC,Id").ToListAsync(token);
        return result;
    }

    /// <summary>
    /// Validates and normalizes the request and replays an earlier call with the same OperationId.
    /// It then prices a quote, inserts a Creating row and asks the gateway for an order, ending in
    /// Ready on success or CreationUnknown on any failure.
    /// </summary>
    public async Task<SubscriptionCheckoutDto> CreateAsync(SubscriptionCheckoutRequest request, CancellationToken token)
    {
        PaymentEnvironment();
        var tenant = Tenant(request.ClientTenantId);
        if (!Options.IsConfigured) throw new InvalidOperationException("Online renewal is not configured.");
        var profile = await ReadProfile(token);
        if (!SubscriptionTaxPolicy.ValidProfile(profile)) throw new InvalidOperationException("Confirm Syrenix Software’s GST billing profile before accepting payments.");
        if (profile.RequiresEInvoice) throw new InvalidOperationException("This seller requires e-invoice registration. Complete the platform IRN integration before accepting subscription payments.");
        // Location is resolved first so the length checks below see canonical country and state
        // names.
        await ResolveLocation(request, token);
        request.BillingName = request.BillingName.Trim();
        request.BillingAddress = request.BillingAddress.Trim();
        request.BillingGstin = request.BillingGstin.Trim().ToUpperInvariant();
        request.BillingEmail = (request.BillingEmail ?? "").Trim();
        // Strips spaces, dashes and brackets, so "+91 (98) 765-43210" becomes "+919876543210"
        // before validation.
        request.BillingMobile = (request.BillingMobile ?? "").Trim()
            .Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
        if (!SubscriptionBillingContact.IsValid(request.BillingEmail, request.BillingMobile))
            throw new ArgumentException("Enter a valid billing email and mobile number with country code (for example +919876543210) before checkout.");
        if (request.BillingName.Length is < 2 or > 160 ||
            request.BillingAddress.Length is < 8 or > 500 || request.BillingCountry.Length is < 2 or > 80)
            throw new ArgumentException("Enter the customer’s legal billing name, address and country.");
        // GSTIN is optional. When given, the state encoded in it must resolve to the same code as
        // the billing state.
        if (request.BillingGstin.Length > 0)
        {
            if (!SubscriptionTaxPolicy.ValidGstin(request.BillingGstin) ||
                GstStateResolver.FromGstin(request.BillingGstin) != GstStateResolver.ResolveCode(request.BillingState))
                throw new ArgumentException("Billing GSTIN and state must match.");
        }
        // OperationId is the idempotency key that lets a retried request return the first checkout
        // instead of creating another.
        if (request.OperationId == Guid.Empty) throw new ArgumentException("A checkout operation ID is required.");
        if (!SubscriptionBillingCycles.Commercial.Contains(request.BillingCycle)) throw new ArgumentException("Choose monthly, quarterly or annual billing.");
        // A replay returns the stored checkout as is; only plan and cycle are compared, so changed
        // contact or address details in the retry are ignored.
        var existing = await FindOperation(tenant, request.OperationId, token);
        if (existing is not null)
        {
            if (existing.Quote.Plan.Code != request.PlanCode || existing.Quote.Cycle != request.BillingCycle)
                throw new ArgumentException("This checkout operation was already used for a different plan.");
            return existing.Dto;
        }
        // Numbering capacity is checked after the replay, so an existing checkout can still be
        // returned when no invoice numbers remain.
        if (!await HasInvoiceCapacity(token)) throw new InvalidOperationException("Online renewal is temporarily unavailable. Contact GaldaNo support.");
        var plans = await subscriptions.GetSubscriptionPlansAsync(token);
        var plan = plans.SingleOrDefault(x => x.Code == request.PlanCode) ?? throw new ArgumentException("This plan is no longer available.");
        if (plan.IsCustomQuote) throw new ArgumentException("Contact GaldaNo for an agreed enterprise offer.");
        var current = await subscriptions.GetSubscriptionAsync(tenant, token);
        if (current.Status is "Suspended" or "Cancelled") throw new ArgumentException("Contact support to resolve the subscription restriction before paying.");
        if (current.PlanCode != plan.Code && current.Status == "Active" && current.EndsAt > DateTime.UtcNow)
            throw new ArgumentException("For a plan change during an active term, contact support. You can renew your current plan here.");
        // Cycles other than Monthly and Quarterly fall to the annual price; the Commercial check
        // above limits which values arrive here.
        decimal? amount = request.BillingCycle switch { "Monthly" => plan.MonthlyPrice, "Quarterly" => plan.QuarterlyPrice, _ => plan.AnnualPrice };
        var renewsCurrentPlan = current.PlanCode == plan.Code;
        // A renewal on the same plan, cycle and currency keeps the stored positive amount. For
        // example, a tenant paying 900 monthly is charged 900 even if the plan now lists 1000.
        if (renewsCurrentPlan && current.BillingCycle == request.BillingCycle && current.Amount is > 0 && current.Currency == plan.Currency) amount = current.Amount;
        // `amount is not > 0` is true for a missing price as well as for zero or negative prices.
        if (amount is not > 0) throw new ArgumentException("A payable price has not been published for this billing cycle.");
        // Together with the next check, INR is the only currency that can pass, even when
        // international payments are enabled.
        if (!Options.Currencies.Contains(plan.Currency, StringComparer.Ordinal) || (plan.Currency != "INR" && !Options.InternationalEnabled))
            throw new ArgumentException("Online payment is not enabled for this plan currency. Contact support.");
        if (plan.Currency != "INR") throw new ArgumentException("Use an INR-priced plan for GST subscription checkout. International cards are supported; foreign-currency tax invoicing requires an approved conversion workflow.");
        // Tax is split by comparing the seller state, taken from the profile GSTIN, with the
        // buyer's country and state.
        var taxes = SubscriptionTaxPolicy.Calculate(amount.Value, profile.GstPercent, GstStateResolver.FromGstin(profile.Gstin), request.BillingCountry, request.BillingState);
        var tax = taxes.Cgst + taxes.Sgst + taxes.Igst;
        var total = amount.Value + tax;
        // The quote freezes everything activation and invoicing need, including prices, limits,
        // issuer and buyer details, so later plan or profile edits do not change a pending order.
        var quote = new BillingQuote
        {
            Plan = plan, Cycle = request.BillingCycle, Subtotal = amount.Value, Tax = tax, Total = total,
            AmountSubunits = RazorpaySubscriptionGateway.ToSubunits(total, plan.Currency),
            SubscriptionId = current.Id, SubscriptionUpdatedAt = current.UpdatedAt,
            BaseEnd = renewsCurrentPlan && current.EndsAt > DateTime.UtcNow ? current.EndsAt : null,
            MaxOutlets = renewsCurrentPlan ? current.MaxOutlets : plan.MaxOutlets,
            MaxUsers = renewsCurrentPlan ? current.MaxUsers : plan.MaxUsers,
            MaxDevices = renewsCurrentPlan ? current.MaxDevicesPerOutlet : plan.MaxDevicesPerOutlet,
            Apps = renewsCurrentPlan ? current.AppEntitlements : SubscriptionAppCodes.All.Select(code => new SubscriptionAppEntitlementDto
            {
                AppCode = code,
                DisplayName = SubscriptionAppCodes.DisplayName(code),
                AllowedCount = plan.AppEntitlements.FirstOrDefault(x => x.AppCode == code)?.AllowedCount ?? 0
            }).ToList(),
            IssuerName = profile.LegalName, IssuerTaxId = profile.Gstin, TaxLabel = "GST", IssuerAddress = profile.Address,
            Cgst = taxes.Cgst, Sgst = taxes.Sgst, Igst = taxes.Igst, StateTaxLabel = taxes.StateTaxLabel, TaxRate = profile.GstPercent,
            BuyerName = request.BillingName, BuyerAddress = request.BillingAddress, BuyerCountry = request.BillingCountry,
            BuyerState = request.BillingState, BuyerGstin = request.BillingGstin, ServiceAccountingCode = profile.ServiceAccountingCode,
            BuyerEmail = request.BillingEmail, BuyerMobile = request.BillingMobile, BuyerCity = request.BillingCity
        };
        // The id also forms the provider receipt "zb_" plus the id without hyphens, which later
        // checks compare against.
        var id = Guid.NewGuid();
        var json = JsonSerializer.Serialize(quote);
        // A plan cannot be downgraded or have enabled modules removed by checkout.
        if (current.OutletCount > quote.MaxOutlets || current.UserCount > quote.MaxUsers ||
            current.Features.Any(x => x.SelectedForBusiness && x.IncludedInPlan && !plan.IncludedFeatureCodes.Contains(x.Code)))
            throw new ArgumentException("Current workspace capacity or enabled modules exceed this plan. Contact support before changing plans.");
        // QuoteJson is rejected above 32,000 characters before anything is written.
        if (json.Length > 32_000) throw new ArgumentException("Plan configuration is too large for checkout.");
        // The insert runs inside this serializable transaction because Command attaches the
        // current transaction when it is built inside the block.
        await using (var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, token))
        {
            // Locking the tenant row with UPDLOCK and HOLDLOCK serializes concurrent creates for
            // one tenant. Any order still in Creating, Ready, CreationUnknown or ReviewRequired
            // blocks a new one, and THROW reaches the caller as a SqlException. Orders expire 30
            // minutes after insertion.
            await using var insert = Command(@"IF NOT EXISTS(SELECT 1 FROM dbo.ClientTenants WITH(UPDLOCK,HOLDLOCK) WHERE Id=@tenant AND IsActive=1)
 THROW 51441,'Workspace is not active.',1;
IF EXISTS(SELECT 1 FROM dbo.SubscriptionCheckoutOrders WHERE ClientTenantId=@tenant AND Status IN('Creating','Ready','CreationUnknown','ReviewRequired'))
 THROW 51441,'An existing payment is awaiting completion or verification. Resume it from Payments.',1;
INSERT dbo.SubscriptionCheckoutOrders(Id,ClientTenantId,OperationId,Status,IsTestMode,KeyId,QuoteJson,ExpiresAt)
VALUES(@id,@tenant,@operation,'Creating',@test,@key,@quote,DATEADD(minute,30,SYSUTCDATETIME()));", ("@id", id), ("@tenant", tenant), ("@operation", request.OperationId), ("@test", Options.TestMode), ("@key", Options.KeyId), ("@quote", json));
            await insert.ExecuteNonQueryAsync(token);
            // The row is committed before the provider call, so an order created remotely always
            // has a local record to reconcile against.
            await tx.CommitAsync(token);
        }
        try
        {
            var order = await gateway.CreateAsync(id, quote.AmountSubunits, plan.Currency, token);
            // The provider order must echo the exact subunit amount, currency and receipt, or it
            // is treated as a failure.
            if (order.Amount != quote.AmountSubunits || order.Currency != plan.Currency || order.Receipt != $"zb_{id:N}")
                throw new InvalidOperationException("The payment provider returned an inconsistent order.");
            // The Status='Creating' guard leaves the row untouched if a recovery has already moved
            // it on.
            await using var store = Command("UPDATE dbo.SubscriptionCheckoutOrders SET ProviderOrderId=@order,Status='Ready' WHERE Id=@id AND Status='Creating'", ("@id", id), ("@order", order.Id));
            await store.ExecuteNonQueryAsync(token);
        }
        catch
        {
            // Any failure, including the consistency check or cancellation, marks the row
            // CreationUnknown. CancellationToken.None lets the mark still be written when the
            // request was cancelled. The row then blocks new checkouts until RecoverOrderAsync
            // settles it.
            await using var unknown = Command("UPDATE dbo.SubscriptionCheckoutOrders SET Status='CreationUnknown',LastError=N'Provider order creation needs reconciliation. Contact support with the receipt reference.' WHERE Id=@id AND Status='Creating'", ("@id", id));
            await unknown.ExecuteNonQueryAsync(CancellationToken.None);
            throw;
        }
        // Re-reads the row so the caller sees the stored status and provider order id.
        return (await Find(id, tenant, token))!.Dto;
    }
    public async Task<List<LocationCountryDto>> CountriesAsync(int? requested, CancellationToken token)
    {
        // The lookups below need only a valid tenant for the caller; the tenant id itself is not
        // used.
        Tenant(requested);
        return await subscriptions.GetCountriesAsync(token);
    }

    public async Task<List<LocationStateDto>> StatesAsync(string countryCode, int? requested, CancellationToken token)
    {
        Tenant(requested);
        return await subscriptions.GetStatesAsync(countryCode, token);
    }

    public async Task<List<LocationCityDto>> CitiesAsync(string countryCode, string stateCode, int? requested, CancellationToken token)
    {
        Tenant(requested);
        // The state code must be one of the chosen country's states before its cities are listed.
        if (!(await subscriptions.GetStatesAsync(countryCode, token)).Any(x => x.Code == stateCode))
            throw new ArgumentException("Select a state belonging to the selected country.");
        return await subscriptions.GetCitiesAsync(stateCode, token);
    }

    /// <summary>
    /// Normalizes the location fields and, when a country code is given, replaces free-text names
    /// with the canonical country and state names.
    /// </summary>
    private async Task ResolveLocation(SubscriptionCheckoutRequest request, CancellationToken token)
    {
        request.BillingCountry = (request.BillingCountry ?? "").Trim();
        request.BillingCountryCode = (request.BillingCountryCode ?? "").Trim().ToUpperInvariant();
        request.BillingStateCode = (request.BillingStateCode ?? "").Trim().ToUpperInvariant();
        request.BillingCity = (request.BillingCity ?? "").Trim();
        request.BillingState = (request.BillingState ?? "").Trim();
        if (request.BillingState.Length > 80) throw new ArgumentException("State must be at most 80 characters.");
        if (request.BillingCity.Length > 100) throw new ArgumentException("City must be at most 100 characters.");
        // A blank country code returns here, before the final state and city check, leaving
        // country, state and city as entered.
        if (string.IsNullOrWhiteSpace(request.BillingCountryCode))
            return;
        // For OTHER, no state code may be sent, and a free-text country must not match a listed
        // country name, which steers such buyers to the list.
        if (request.BillingCountryCode == "OTHER")
        {
            if (request.BillingStateCode.Length > 0)
                throw new ArgumentException("Select a state belonging to the selected country.");
            if ((await subscriptions.GetCountriesAsync(token)).Any(x => x.Name.Equals(
                    request.BillingCountry, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Select the matching country from the list.");
        }
        else
        {
            var country = (await subscriptions.GetCountriesAsync(token)).SingleOrDefault(
                x => x.Code == request.BillingCountryCode) ?? throw new ArgumentException("Select a valid billing country.");
            // The listed country name overwrites whatever text the client sent.
            request.BillingCountry = country.Name;
            var states = await subscriptions.GetStatesAsync(country.Code, token);
            // A country with no listed states accepts no state code, and the free-text state is
            // kept.
            if (states.Count == 0 && request.BillingStateCode.Length > 0)
                throw new ArgumentException("Select a state belonging to the selected country.");
            if (states.Count > 0)
            {
                // Where states exist, the code must match exactly one and its canonical name
                // replaces the client text.
                var state = states.SingleOrDefault(x => x.Code == request.BillingStateCode)
                    ?? throw new ArgumentException("Select a state belonging to the selected country.");
                request.BillingState = state.Name;
            }
        }
        // A city needs at least two characters and the state must not be blank.
        if (request.BillingCity.Length < 2 || string.IsNullOrWhiteSpace(request.BillingState))
            throw new ArgumentException("Enter your billing state and city.");
    }

    public async Task<SubscriptionCheckoutDto> CheckoutAsync(Guid id, int? requested, CancellationToken token)
    {
        Cloud();
        // Find filters by tenant, so an id from another workspace comes back null and reads as not
        // found.
        return (await Find(id, Tenant(requested), token))?.Dto ?? throw new ArgumentException("Checkout was not found in this workspace. Sign in with the account that created it.");
    }

    public async Task<SubscriptionCheckoutDto> ConfirmAsync(SubscriptionPaymentConfirmation request, CancellationToken token)
    {
        PaymentEnvironment();
        var tenant = Tenant(request.ClientTenantId);
        var checkout = await Find(request.CheckoutId, tenant, token) ?? throw new ArgumentException("Checkout was not found.");
        // Checks the checkout signature, an HMAC over "orderId|paymentId" with the key secret.
        // VerifyAndApply still fetches the payment from the provider before anything changes.
        if (!RazorpaySubscriptionGateway.Verify(checkout.Dto.ProviderOrderId + "|" + request.PaymentId, request.Signature, Options.KeySecret))
            throw new UnauthorizedAccessException("Payment signature could not be verified.");
        return await VerifyAndApply(checkout, request.PaymentId, token);
    }

    /// <summary>
    /// Unlike ConfirmAsync this skips the client signature. It relies on VerifyAndApply fetching
    /// the payment and matching its order, amount and currency.
    /// </summary>
    public async Task<SubscriptionCheckoutDto> ReconcileAsync(SubscriptionPaymentConfirmation request, CancellationToken token)
    {
        PaymentEnvironment();
        var checkout = await Find(request.CheckoutId, Tenant(request.ClientTenantId), token) ?? throw new ArgumentException("Checkout was not found.");
        return await VerifyAndApply(checkout, request.PaymentId, token);
    }

    // Administrator reconciliation for an order created at the provider but not recorded locally. The persisted
    // checkout supplies the exact amount and currency; the provider order must match it.
    public async Task<SubscriptionCheckoutDto> RecoverOrderAsync(Guid id, int? requested, string orderId, CancellationToken token)
    {
        PaymentEnvironment();
        if (!user.IsSuperAdmin) throw new UnauthorizedAccessException();
        var checkout = await Find(id, Tenant(requested), token) ?? throw new ArgumentException("Checkout was not found.");
        // Order fetches use the current credentials, so the stored key and mode must match the
        // running configuration.
        if (checkout.Dto.KeyId != Options.KeyId || checkout.Dto.IsTestMode != Options.TestMode)
            throw new ArgumentException("Gateway configuration changed; restore the matching key before reconciliation.");
        var order = await gateway.FetchOrderAsync(orderId, token);
        if (order.Receipt != $"zb_{id:N}" || order.Amount != checkout.Quote.AmountSubunits || order.Currency != checkout.Quote.Plan.Currency)
            throw new ArgumentException("Provider order does not match this stored checkout.");
        // Only Creating or CreationUnknown rows move to Ready. The row count is not checked, so
        // the re-read returns whatever status the row already had.
        await using var command = Command(@"UPDATE dbo.SubscriptionCheckoutOrders SET ProviderOrderId=@order,Status='Ready',LastError=N'' WHERE Id=@id AND ClientTenantId=@tenant AND Status IN('Creating','CreationUnknown')",
            ("@order", order.Id), ("@id", id), ("@tenant", checkout.Tenant));
        await command.ExecuteNonQueryAsync(token);
        checkout = await Find(id, checkout.Tenant, token);
        return checkout!.Dto;
    }

    /// <summary>
    /// An owner may cancel only a Ready order with no recorded payment; otherwise the THROW reports
    /// that nothing was updated.
    /// </summary>
    public async Task CancelAsync(Guid id, int? requested, CancellationToken token)
    {
        Cloud();
        var tenant = Tenant(requested);
        await using var command = Command(@"UPDATE dbo.SubscriptionCheckoutOrders SET Status='Cancelled',LastError=N'Checkout cancelled locally by owner. Any later captured payment requires support review.'
WHERE Id=@id AND ClientTenantId=@tenant AND Status='Ready' AND PaymentId IS NULL;
IF @@ROWCOUNT=0 THROW 51441,'This order cannot be cancelled. Refresh payment status before retrying.',1;", ("@id", id), ("@tenant", tenant));
        // The connection is opened explicitly because Command does not open it.
        await Open(token); await command.ExecuteNonQueryAsync(token);
    }
    public async Task WebhookAsync(string body, string signature, CancellationToken token)
    {
        PaymentEnvironment();
        // Both the current and the previous webhook secret are accepted, so deliveries signed
        // before a secret rotation still verify.
        if (!Options.IsConfigured ||
            (!RazorpaySubscriptionGateway.Verify(body, signature, Options.WebhookSecret) &&
             !RazorpaySubscriptionGateway.Verify(body, signature, Options.PreviousWebhookSecret)))
            throw new UnauthorizedAccessException("Invalid webhook signature.");
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        var eventName = root.GetProperty("event").GetString();
        // Other events return without error, so the sender treats them as delivered and does not
        // retry.
        if (eventName is not ("payment.captured" or "order.paid" or "refund.processed")) return;
        var payload = root.GetProperty("payload");
        string? orderId = null;
        string paymentId;
        // Refund payloads are read for the payment id only, and the order id is then fetched from
        // the provider payment.
        if (eventName == "refund.processed")
        {
            paymentId = payload.GetProperty("refund").GetProperty("entity").GetProperty("payment_id").GetString()!;
            orderId = (await gateway.FetchAsync(paymentId, token)).OrderId;
        }
        else
        {
            var paymentEntity = payload.GetProperty("payment").GetProperty("entity");
            paymentId = paymentEntity.GetProperty("id").GetString()!;
            orderId = paymentEntity.GetProperty("order_id").GetString();
        }
        // Looks the order up by provider order id, or by recorded payment id when no order id is
        // known.
        await using var cmd = Command("SELECT * FROM dbo.SubscriptionCheckoutOrders WHERE (@order IS NOT NULL AND ProviderOrderId=@order) OR (@order IS NULL AND PaymentId=@payment)", ("@order", orderId), ("@payment", paymentId));
        await Open(token);
        BillingRow? row;
        await using (var reader = await cmd.ExecuteReaderAsync(token))
        {
            row = await reader.ReadAsync(token) ? Read(reader) : null;
        }
        // Throwing makes the webhook fail, so the sender can redeliver once the order is
        // registered locally.
        if (row is null) throw new InvalidOperationException("Payment order is not registered. Retain and retry the webhook.");
        await VerifyAndApply(row, paymentId, token);
    }
    public async Task<string> ReceiptAsync(Guid id, int? requested, CancellationToken token)
    {
        var row = await ReceiptRow(id, requested, token);
        return SubscriptionInvoiceRenderer.Html(row.Quote, row.Dto);
    }

    public async Task<byte[]> ReceiptPdfAsync(Guid id, int? requested, CancellationToken token)
    {
        var row = await ReceiptRow(id, requested, token);
        return SubscriptionInvoiceRenderer.Pdf(row.Quote, row.Dto);
    }

    /// <summary>
    /// Invoices exist only for Activated or Refunded orders that have an invoice number; a refund
    /// recorded before activation has none and is refused.
    /// </summary>
    private async Task<BillingRow> ReceiptRow(Guid id, int? requested, CancellationToken token)
    {
        Cloud();
        var row = await Find(id, Tenant(requested), token) ?? throw new ArgumentException("Payment was not found.");
        if (row.Dto.Status is not ("Activated" or "Refunded") || row.Dto.InvoiceNumber.Length == 0)
            throw new ArgumentException("An invoice is available after payment verification and activation.");
        return row;
    }

    /// <summary>
    /// Fetches the payment from the provider, checks it against the stored order, and applies it
    /// with retries. Invoice numbering errors park the order for review instead of failing the
    /// captured payment.
    /// </summary>
    private async Task<SubscriptionCheckoutDto> VerifyAndApply(BillingRow initial, string paymentId, CancellationToken token)
    {
        if (initial.Dto.IsTestMode != Options.TestMode || initial.Dto.KeyId != Options.KeyId)
            throw new InvalidOperationException("This payment belongs to a different gateway configuration.");
        var payment = await gateway.FetchAsync(paymentId, token);
        // Rejects refund data that cannot be true. For example, a payment of 118000 subunits
        // reporting 200000 refunded, or status refunded with nothing refunded, is refused.
        if (payment.RefundedAmount < 0 || payment.RefundedAmount > payment.Amount || (payment.Status == "refunded" && payment.RefundedAmount == 0))
            throw new InvalidOperationException("Provider refund evidence is inconsistent. Retain the payment for reconciliation.");
        if (payment.Id != paymentId || payment.OrderId != initial.Dto.ProviderOrderId ||
            payment.Amount != initial.Quote.AmountSubunits || payment.Currency != initial.Quote.Plan.Currency)
            throw new InvalidOperationException("Payment amount, currency or order does not match the subscription.");
        // An uncaptured payment changes nothing in the database; only the returned DTO message is
        // set.
        if (payment.Status != "captured" && payment.Status != "refunded")
        {
            initial.Dto.Message = "Payment is not captured yet. Access will update after verification.";
            return initial.Dto;
        }
        // Deadlock victims (error 1205) are retried after 150 ms and then 300 ms; a third
        // deadlock, at attempt 2, propagates.
        for (var attempt = 0;; attempt++)
        {
            try { return await ApplyCaptured(initial, payment, paymentId, token); }
            catch (SqlException e) when (e.Number is 11728 or 51446)
            {
                // Numbering must never roll back a captured payment. Isolate the payment for review.
                await using var review = Command(@"UPDATE dbo.SubscriptionCheckoutOrders SET PaymentId=@payment,PaidAt=COALESCE(PaidAt,SYSUTCDATETIME()),
 Status='ReviewRequired',LastError=N'Invoice numbering needs administrator attention. Captured payment retained for support review; subscription access was not changed.'
WHERE Id=@id AND ClientTenantId=@tenant AND Status NOT IN('Activated','Refunded')
 AND (PaymentId IS NULL OR PaymentId=@payment);", ("@payment", paymentId), ("@id", initial.Dto.Id), ("@tenant", initial.Tenant));
                // Records the payment on the order and sets ReviewRequired, unless the order is
                // already Activated or Refunded or holds a different payment.
                await review.ExecuteNonQueryAsync(token);
                var reviewed = await Find(initial.Dto.Id, initial.Tenant, token);
                return reviewed!.Dto;
            }
            catch (SqlException e) when (e.Number == 1205 && attempt < 2)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(150 * (attempt + 1)), token);
            }
        }
    }

    /// <summary>
    /// Applies one captured or refunded payment inside a serializable transaction and returns the
    /// order as stored after commit.
    /// </summary>
    private async Task<SubscriptionCheckoutDto> ApplyCaptured(BillingRow initial, RazorpaySubscriptionPayment payment, string paymentId, CancellationToken token)
    {
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, token);
        // Takes the same tenant row lock as CreateAsync, so activations and checkout creation for
        // one tenant run one at a time.
        await using (var lockTenant = Command("SELECT Id FROM dbo.ClientTenants WITH(UPDLOCK,HOLDLOCK) WHERE Id=@tenant", ("@tenant", initial.Tenant)))
        {
            await lockTenant.ExecuteScalarAsync(token);
        }
        // Re-reads the order under lock, because the row passed in may be stale by now.
        var row = await Find(initial.Dto.Id, initial.Tenant, token, true);
        // An order accepts one payment; a second, different payment id is refused.
        if (row!.Dto.PaymentId.Length > 0 && row.Dto.PaymentId != paymentId) throw new InvalidOperationException("A different payment is already recorded for this order.");
        // The refunded amount only ever grows, so a delayed, older fetch cannot lower it.
        await using (var record = Command(@"UPDATE dbo.SubscriptionCheckoutOrders SET RefundedAmountSubunits=CASE WHEN RefundedAmountSubunits IS NULL OR RefundedAmountSubunits<@refund THEN @refund ELSE RefundedAmountSubunits END,
 ProviderVerifiedAt=SYSUTCDATETIME() WHERE Id=@id AND ClientTenantId=@tenant;", ("@refund", payment.RefundedAmount), ("@id", row.Dto.Id), ("@tenant", row.Tenant)))
        {
            await record.ExecuteNonQueryAsync(token);
        }
        // Any refund marks the order Refunded and leaves subscription access unchanged. This also
        // applies to an already Activated order, whose invoice number remains.
        if (payment.RefundedAmount > 0 || payment.Status == "refunded")
        {
            await using var refunded = Command(@"UPDATE dbo.SubscriptionCheckoutOrders SET Status='Refunded',PaymentId=@payment,PaidAt=COALESCE(PaidAt,SYSUTCDATETIME()),LastError=N'Refund recorded. Subscription access requires an administrator review.' WHERE Id=@id", ("@payment", paymentId), ("@id", row.Dto.Id));
            await refunded.ExecuteNonQueryAsync(token);
            await tx.CommitAsync(token);
            row = await Find(row.Dto.Id, row.Tenant, token);
            return row!.Dto;
        }
        // An already activated order is returned unchanged, so repeated confirmations and webhooks
        // are harmless.
        if (row.Dto.Status == "Activated")
        {
            await tx.CommitAsync(token); return row.Dto;
        }
        // Refunded orders and orders parked for other reasons stay as they are. Only an order
        // parked because the subscription changed after checkout, matched by its exact message
        // text, is tried again.
        if (row.Dto.Status == "Refunded" || (row.Dto.Status == "ReviewRequired" && row.Dto.Message != "Subscription changed after checkout. Payment retained for support review."))
        {
            await tx.CommitAsync(token);
            return row.Dto;
        }
        var quote = row.Quote;
        // The new term starts at BaseEnd if it is still in the future, otherwise now. For example,
        // BaseEnd ten days ahead on a Quarterly cycle gives an end of BaseEnd plus three months.
        var start = quote.BaseEnd > DateTime.UtcNow ? quote.BaseEnd.Value : DateTime.UtcNow;
        // Any cycle other than Monthly or Quarterly is treated as twelve months.
        var months = quote.Cycle == "Monthly" ? 1 : quote.Cycle == "Quarterly" ? 3 : 12;
        var end = start.AddMonths(months);
        // The script checks, in order, whether the subscription still has the UpdatedAt captured
        // at checkout, then cancellation, test-only mode, restriction, workspace activity, usage
        // above capacity, and modules the new plan lacks. Each later match overwrites the reason.
        // With no reason, it draws an invoice number in the form ZB, month and two-digit year in
        // India time, then the sequence (101 gives ZB-MMyy-101), outside 101 to 99999999 it throws
        // 51446, and it updates subscription, tenant, alerts and events. The order row is updated
        // either way.
        await using var apply = Command(@"DECLARE @reason nvarchar(500)=N'',@from nvarchar(30),@fromPlan nvarchar(80),@version bigint,@paidAt datetime2=SYSUTCDATETIME();
SELECT @from=Status,@fromPlan=PlanCode,@version=Version FROM dbo.TenantSubscriptions WITH(UPDLOCK,HOLDLOCK)
 WHERE Id=@subscription AND ClientTenantId=@tenant AND COALESCE(UpdatedAt,StartsAt)=@updated;
IF @version IS NULL SET @reason=N'Subscription changed after checkout. Payment retained for support review.';
IF @cancelled=1 SET @reason=N'Payment captured after checkout cancellation. Support must reconcile it before changing access.';
IF @testOnly=1 SET @reason=N'Test payment verified. Test activation is disabled on this server; no live subscription was changed.';
IF @from IN('Suspended','Cancelled') SET @reason=N'Subscription was restricted after checkout. Payment retained for review.';
IF NOT EXISTS(SELECT 1 FROM dbo.ClientTenants WHERE Id=@tenant AND IsActive=1) SET @reason=N'Workspace was deactivated. Payment retained for review.';
IF (SELECT COUNT(*) FROM dbo.Outlets WHERE ClientTenantId=@tenant AND IsActive=1)>@outlets OR
 (SELECT COUNT(*) FROM dbo.AuthUsers WHERE ClientTenantId=@tenant AND IsActive=1)>@users
 SET @reason=N'Current workspace usage exceeds the purchased capacity.';
IF EXISTS(SELECT 1 FROM dbo.TenantFeatures f WHERE f.ClientTenantId=@tenant AND f.IsEnabled=1
 AND EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures currentGrant WHERE currentGrant.PlanCode=@fromPlan AND currentGrant.FeatureCode=f.FeatureCode AND currentGrant.IsIncluded=1)
 AND NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures p WHERE p.PlanCode=@plan AND p.FeatureCode=f.FeatureCode AND p.IsIncluded=1))
 SET @reason=N'Enabled modules exceed the purchased plan. Payment retained for support review.';
IF @reason=N''
BEGIN
 DECLARE @invoiceSequence bigint=NEXT VALUE FOR dbo.SubscriptionBillingInvoiceSequence;
 DECLARE @invoiceDate datetimeoffset=@paidAt AT TIME ZONE 'UTC' AT TIME ZONE 'India Standard Time';
 IF @invoiceSequence<101 OR @invoiceSequence>99999999 THROW 51446,'Subscription invoice numbering requires the current migration or a reviewed replacement series.',1;
 DECLARE @invoiceNumber nvarchar(16)=CONCAT('ZB-',FORMAT(@invoiceDate,'MMyy','en-US'),'-',CONVERT(varchar(8),@invoiceSequence));
 UPDATE dbo.TenantSubscriptions SET PlanCode=@plan,Status='Active',BillingCycle=@cycle,Amount=@subtotal,Currency=@currency,
 StartsAt=CASE WHEN PlanCode=@plan AND EndsAt>SYSUTCDATETIME() THEN StartsAt ELSE SYSUTCDATETIME() END,
 EndsAt=@end,GraceEndsAt=NULL,CancelledAt=NULL,CancellationReason=N'',CancelAtPeriodEnd=0,AutoRenew=0,
 MaxOutlets=@outlets,MaxUsers=@users,MaxDevicesPerOutlet=@devices,AppEntitlementsJson=@apps,
 ExternalReference=@payment,UpdatedAt=SYSUTCDATETIME(),Version=Version+1 WHERE Id=@subscription AND ClientTenantId=@tenant;
 UPDATE dbo.ClientTenants SET SubscriptionStatus='Active',UpdatedAt=SYSUTCDATETIME() WHERE Id=@tenant;
 UPDATE dbo.TenantSubscriptionAlerts SET ReadAt=COALESCE(ReadAt,SYSUTCDATETIME()) WHERE ClientTenantId=@tenant AND AlertType='Lifecycle';
 INSERT dbo.TenantSubscriptionEvents(ClientTenantId,TenantSubscriptionId,EventType,FromStatus,ToStatus,PlanCode,PlanName,BillingCycle,
 Amount,Currency,StartsAt,EndsAt,PaymentStatus,PaymentReference,Reason,ActorName)
 VALUES(@tenant,@subscription,'PaymentRecorded',@from,'Active',@plan,@name,@cycle,@total,@currency,@start,@end,'Captured',@payment,N'Razorpay verified subscription payment',N'Razorpay');
END;
UPDATE dbo.SubscriptionCheckoutOrders SET PaymentId=@payment,PaidAt=@paidAt,
 Status=CASE WHEN @reason=N'' THEN 'Activated' ELSE 'ReviewRequired' END,
 ServiceEndsAt=CASE WHEN @reason=N'' THEN @end ELSE NULL END,InvoiceNumber=CASE WHEN @reason=N'' THEN @invoiceNumber ELSE NULL END,LastError=@reason WHERE Id=@id;",
            ("@id", row.Dto.Id), ("@tenant", row.Tenant), ("@subscription", quote.SubscriptionId), ("@updated", quote.SubscriptionUpdatedAt),
            ("@plan", quote.Plan.Code), ("@name", quote.Plan.Name), ("@cycle", quote.Cycle), ("@subtotal", quote.Subtotal),
            ("@total", quote.Total), ("@currency", quote.Plan.Currency), ("@start", start), ("@end", end),
            ("@payment", paymentId), ("@outlets", quote.MaxOutlets), ("@users", quote.MaxUsers), ("@devices", quote.MaxDevices),
            ("@apps", JsonSerializer.Serialize(quote.Apps)),
            ("@testOnly", Options.TestMode && !TestActivationAllowed),
            ("@cancelled", row.Dto.Status == "Cancelled"));
        await apply.ExecuteNonQueryAsync(token);
        // The notification is queued before commit whether the order ended Activated or
        // ReviewRequired.
        await PaymentNotificationService.EnqueueAsync(db, row.Dto.Id, row.Tenant, token);
        await tx.CommitAsync(token);
        // Re-reads after commit so the returned DTO shows the final status, invoice number and
        // service end.
        row = await Find(row.Dto.Id, row.Tenant, token);
        return row!.Dto;
    }

    /// <summary>
    /// Returns the tenant's order for an idempotency key, or null when none exists.
    /// </summary>
    private async Task<BillingRow?> FindOperation(int tenant, Guid operation, CancellationToken token)
    {
        await using var cmd = Command("SELECT * FROM dbo.SubscriptionCheckoutOrders WHERE ClientTenantId=@tenant AND OperationId=@operation", ("@tenant", tenant), ("@operation", operation));
        await Open(token);
        await using var reader = await cmd.ExecuteReaderAsync(token);
        return await reader.ReadAsync(token) ? Read(reader) : null;
    }
    private async Task<BillingRow?> Find(Guid id, int tenant, CancellationToken token, bool locked = false)
    {
        // The optional UPDLOCK and HOLDLOCK hint holds the row until the surrounding transaction
        // ends; it is used only by ApplyCaptured.
        await using var cmd = Command("SELECT * FROM dbo.SubscriptionCheckoutOrders " + (locked ? "WITH(UPDLOCK,HOLDLOCK)" : "") + " WHERE Id=@id AND ClientTenantId=@tenant", ("@id", id), ("@tenant", tenant));
        await Open(token);
        await using var reader = await cmd.ExecuteReaderAsync(token);
        return await reader.ReadAsync(token) ? Read(reader) : null;
    }

    private DbCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        // Use EF's actual connection and current transaction.
        var connection = db.Database.GetDbConnection();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Allows each command up to 120 seconds before it times out.
        command.CommandTimeout = 120;
        // Attaches EF's current transaction, if any, so a command built inside a
        // BeginTransactionAsync block runs in that transaction.
        command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        foreach (var (name, value) in parameters)
        {
            // Null values are sent as DBNull, which the webhook lookup relies on for its "@order
            // IS NULL" branch.
            var parameter = new SqlParameter(name, value ?? DBNull.Value);
            // DateTime values are sent as datetime2 so full precision survives, which the exact
            // UpdatedAt comparison in the activation script depends on.
            if (value is DateTime) parameter.SqlDbType = System.Data.SqlDbType.DateTime2;
            command.Parameters.Add(parameter);
        }
        return command;
    }
    private async Task Open(CancellationToken token)
    {
        // Opens only when closed; once opened here, EF leaves the connection open for the
        // following commands.
        if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Open) await db.Database.OpenConnectionAsync(token);
    }

    /// <summary>
    /// Reports whether the invoice sequence is still below 99,999,999; a missing sequence yields
    /// null, which becomes 0 and reads as no capacity.
    /// </summary>
    private async Task<bool> HasInvoiceCapacity(CancellationToken token)
    {
        // Capacity is fixed at 99,999,999 invoice numbers.
        await Open(token);
        await using var command = Command("SELECT CASE WHEN CONVERT(bigint,current_value)<99999999 THEN 1 ELSE 0 END FROM sys.sequences WHERE object_id=OBJECT_ID('dbo.SubscriptionBillingInvoiceSequence')");
        return Convert.ToInt32(await command.ExecuteScalarAsync(token) ?? 0) == 1;
    }

    /// <summary>
    /// Pairs an order row's tenant with its deserialized quote and the DTO returned to callers.
    /// </summary>
    private sealed record BillingRow(int Tenant, BillingQuote Quote, SubscriptionCheckoutDto Dto);
    private static BillingRow Read(System.Data.Common.DbDataReader r)
    {
        // Most DTO fields come from the stored quote rather than from columns, so the quote is the
        // source of truth for prices and buyer details.
        var quote = JsonSerializer.Deserialize<BillingQuote>((string)r["QuoteJson"])!;
        return new(Convert.ToInt32(r["ClientTenantId"]), quote, new()
        {
            Id = (Guid)r["Id"], PlanName = quote.Plan.Name, BillingCycle = quote.Cycle, Currency = quote.Plan.Currency,
            Subtotal = quote.Subtotal, Tax = quote.Tax, Total = quote.Total, BillingName = quote.BuyerName,
            BillingEmail = quote.BuyerEmail, BillingMobile = quote.BuyerMobile,
            Cgst = quote.Cgst, Sgst = quote.Sgst, Igst = quote.Igst, StateTaxLabel = quote.StateTaxLabel,
            AmountSubunits = quote.AmountSubunits, KeyId = (string)r["KeyId"], ProviderOrderId = r["ProviderOrderId"] as string ?? "",
            PaymentId = r["PaymentId"] as string ?? "", InvoiceNumber = r["InvoiceNumber"] as string ?? "",
            Status = (string)r["Status"], Message = (string)r["LastError"], IsTestMode = (bool)r["IsTestMode"],
            CreatedAt = (DateTime)r["CreatedAt"],
            RefundedTotal = r["RefundedAmountSubunits"] is long refund && quote.AmountSubunits > 0
                ? quote.Total * refund / quote.AmountSubunits : (string)r["Status"] == "Refunded" ? null : 0,
            ExpiresAt = (DateTime)r["ExpiresAt"], PaidAt = r["PaidAt"] as DateTime?,
            ServiceEndsAt = r["ServiceEndsAt"] as DateTime?
        });
    }
    private async Task<SubscriptionBillingProfile> ReadProfile(CancellationToken token)
    {
        // A missing profile row yields a default profile, while a row holding JSON null throws.
        var json = await db.AppSettings.AsNoTracking().Where(x => x.Key == ProfileKey).Select(x => x.Value).SingleOrDefaultAsync(token);
        return json is null ? new() : JsonSerializer.Deserialize<SubscriptionBillingProfile>(json) ?? throw new InvalidOperationException("Billing profile is invalid.");
    }
    /// <summary>
    /// Saves the seller billing profile with optimistic concurrency on Revision. If two admins load
    /// revision A and the first saves it as B, the second save still carries A and is refused.
    /// </summary>
    public async Task<SubscriptionBillingProfile> SaveProfileAsync(SubscriptionBillingProfile request, CancellationToken token)
    {
        Cloud();
        if (!user.IsSuperAdmin) throw new UnauthorizedAccessException();
        request.Gstin = request.Gstin.Trim().ToUpperInvariant();
        if (!SubscriptionTaxPolicy.ValidProfile(request))
            throw new ArgumentException("Confirm a valid legal name, full registered address, GSTIN and GST rate. Seller state is derived from the GSTIN.");
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, token);
        // Reads the setting row with UPDLOCK and HOLDLOCK inside a serializable transaction, so
        // two saves cannot both pass the revision check.
        var existing = await db.AppSettings.FromSqlInterpolated($"SELECT * FROM dbo.AppSettings WITH(UPDLOCK,HOLDLOCK) WHERE [Key]={ProfileKey}").SingleOrDefaultAsync(token);
        var current = existing is null ? new() : JsonSerializer.Deserialize<SubscriptionBillingProfile>(existing.Value)!;
        if (current.Revision != request.Revision) throw new ArgumentException("The billing profile changed. Reload before saving.");
        // Each successful save issues a new revision, which is returned to the caller for the next
        // save.
        request.Revision = Guid.NewGuid();
        if (existing is null) db.AppSettings.Add(existing = new AppSetting { Key = ProfileKey });
        existing.Value = JsonSerializer.Serialize(request); existing.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(token); await tx.CommitAsync(token); return request;
    }
    /// <summary>
    /// Serialized with System.Text.Json into QuoteJson and read back for every later step, so
    /// renaming or removing a property breaks stored orders.
    /// </summary>
    public sealed class BillingQuote
    {
        public SubscriptionPlanDto Plan { get; set; } = new();
        public string Cycle { get; set; } = "";
        public decimal Subtotal { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// The amount sent to the provider, which every later order or payment check compares
        /// exactly.
        /// </summary>
        public long AmountSubunits { get; set; }
        // Captured when checkout is created and enforced at activation to prevent stale renewals overwriting newer service dates.
        public int SubscriptionId { get; set; }
        /// <summary>
        /// Must equal COALESCE(UpdatedAt,StartsAt) on the subscription at activation, or the
        /// payment is parked for review.
        /// </summary>
        public DateTime SubscriptionUpdatedAt { get; set; }
        /// <summary>
        /// Null means the new term starts from the payment time instead of extending the current
        /// term.
        /// </summary>
        public DateTime? BaseEnd { get; set; }
        public int MaxOutlets { get; set; }
        public int MaxUsers { get; set; }
        public int MaxDevices { get; set; }
        public List<SubscriptionAppEntitlementDto> Apps { get; set; } = [];
        public string IssuerName { get; set; } = ""; public string IssuerTaxId { get; set; } = "";
        public string TaxLabel { get; set; } = "";
        public string IssuerAddress { get; set; } = ""; public string BuyerName { get; set; } = "";
        public string BuyerAddress { get; set; } = ""; public string BuyerCountry { get; set; } = "";
        public string BuyerState { get; set; } = ""; public string BuyerGstin { get; set; } = ""; public string BuyerEmail { get; set; } = "";
        public string BuyerMobile { get; set; } = ""; public string BuyerCity { get; set; } = "";
        public decimal Cgst { get; set; } public decimal Sgst { get; set; } public decimal Igst { get; set; }
        public string StateTaxLabel { get; set; } = "SGST";
        public decimal TaxRate { get; set; }
        /// <summary>
        /// Default service accounting code, overwritten from the profile when a quote is built.
        /// </summary>
        public string ServiceAccountingCode { get; set; } = "9983";
    }
}

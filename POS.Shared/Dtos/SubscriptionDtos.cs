/*
 * Describes tenant subscriptions for the shared layers: the current plan, its limits and usage
 * counts, change requests, an event history, alerts and the plan catalog. Most types are property
 * bags with no behaviour. The logic sits in the two static classes: SubscriptionAppCodes holds the
 * licensable app codes and maps them to display names, and SubscriptionStatuses lists the status
 * strings. Status, BillingCycle and PlanCode travel as free strings on the other types.
 */
namespace POS.Shared.Dtos
{
    public class TenantSubscriptionDto
    {
        public int Id { get; set; }

        public int ClientTenantId { get; set; }

        public string ClientCode { get; set; } = string.Empty;

        public string ClientName { get; set; } = string.Empty;

        public string PlanCode { get; set; } = string.Empty;

        public string PlanName { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string BillingCycle { get; set; } = string.Empty;

        public decimal? Amount { get; set; }

        /// <summary>
        /// Currency defaults to INR on both TenantSubscriptionDto and SubscriptionChangeDto,
        /// whereas SubscriptionEventDto starts with an empty currency.
        /// </summary>
        public string Currency { get; set; } = "INR";

        public DateTime StartsAt { get; set; }

        public DateTime? EndsAt { get; set; }

        public DateTime? GraceEndsAt { get; set; }

        public bool AutoRenew { get; set; }

        public bool CancelAtPeriodEnd { get; set; }

        public DateTime? CancelledAt { get; set; }

        public string CancellationReason { get; set; } = string.Empty;

        public string ExternalReference { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// The Max fields hold plan limits and the Count fields further down hold current usage;
        /// this class does not compare them.
        /// </summary>
        public int MaxOutlets { get; set; }

        public int MaxUsers { get; set; }

        public int MaxDevicesPerOutlet { get; set; }

        public List<SubscriptionAppEntitlementDto> AppEntitlements { get; set; } = new();

        public DateTime UpdatedAt { get; set; }

        public int OutletCount { get; set; }

        public int UserCount { get; set; }

        public int RegisteredDeviceCount { get; set; }

        public List<SubscriptionFeatureDto> Features { get; set; } = new();
    }

    public class SubscriptionFeatureDto
    {
        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public bool SelectedForBusiness { get; set; }

        public bool IncludedInPlan { get; set; }
    }

    public class SubscriptionChangeDto
    {
        public int ClientTenantId { get; set; }

        public string PlanCode { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string BillingCycle { get; set; } = string.Empty;

        public decimal? Amount { get; set; }

        public string Currency { get; set; } = "INR";

        /// <summary>
        /// StartsAt is nullable here but not on TenantSubscriptionDto, so a change request may
        /// leave the start date out.
        /// </summary>
        public DateTime? StartsAt { get; set; }

        public DateTime? EndsAt { get; set; }

        public DateTime? GraceEndsAt { get; set; }

        public bool AutoRenew { get; set; }

        public bool CancelAtPeriodEnd { get; set; }

        /// <summary>
        /// Reason is the only free-text field on a change, while TenantSubscriptionDto keeps
        /// separate CancellationReason and Notes fields.
        /// </summary>
        public string Reason { get; set; } = string.Empty;
    }

    public class SubscriptionEventDto
    {
        /// <summary>
        /// Event and alert ids are long, while the subscription and tenant ids they point to are
        /// int.
        /// </summary>
        public long Id { get; set; }

        public int ClientTenantId { get; set; }

        public int? TenantSubscriptionId { get; set; }

        public string EventType { get; set; } = string.Empty;

        public string FromStatus { get; set; } = string.Empty;

        public string ToStatus { get; set; } = string.Empty;

        public string PlanCode { get; set; } = string.Empty;

        public string PlanName { get; set; } = string.Empty;

        public string BillingCycle { get; set; } = string.Empty;

        public decimal? Amount { get; set; }

        public string Currency { get; set; } = string.Empty;

        public DateTime? StartsAt { get; set; }

        public DateTime? EndsAt { get; set; }

        public string PaymentStatus { get; set; } = string.Empty;

        public string PaymentReference { get; set; } = string.Empty;

        public string Reason { get; set; } = string.Empty;

        public string ActorName { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }
    }

    public class SubscriptionAlertDto
    {
        public long Id { get; set; }

        public int ClientTenantId { get; set; }

        public string AlertType { get; set; } = string.Empty;

        public string Severity { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public string ActionLabel { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// A null ReadAt is the only field on this type that can mark the alert as unread.
        /// </summary>
        public DateTime? ReadAt { get; set; }
    }

    public class SubscriptionPlanCatalogDto
    {
        public List<SubscriptionPlanDto> Plans { get; set; } = new();
    }

    /// <summary>
    /// The applications a subscription can license, with their display names.
    /// </summary>
    public static class SubscriptionAppCodes
    {
        public const string WindowsPos = "WINDOWS_POS";
        public const string Captain = "CAPTAIN";
        public const string PrintBridge = "PRINT_BRIDGE";
        public const string OutletHub = "OUTLET_HUB";
        public const string TabletPos = "TABLET_POS";
        public const string Reports = "REPORTS";
        public const string FutureApp = "FUTURE_APP";

        /// <summary>
        /// All lists the seven codes in declaration order. A new code must be added both here and
        /// in DisplayName, or DisplayName will echo the raw code.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { WindowsPos, Captain, PrintBridge, OutletHub, TabletPos, Reports, FutureApp };

        /// <summary>
        /// Normalises the code before matching: null becomes empty, then the value is trimmed and
        /// upper-cased, so " captain " gives "Captain app". An unmatched code falls through to var
        /// other, which returns the normalised form, so "print_x" comes back as "PRINT_X" rather
        /// than in the caller's spelling.
        /// </summary>
        public static string DisplayName(string? appCode) => (appCode ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            WindowsPos => "Windows POS",
            Captain => "Captain app",
            PrintBridge => "Print Bridge",
            OutletHub => "Outlet Hub",
            TabletPos => "Tablet POS",
            Reports => "Reports app",
            FutureApp => "Future apps",
            var other => other
        };
    }

    /// <summary>
    /// The lifecycle states of a tenant subscription.
    /// </summary>
    public static class SubscriptionStatuses
    {
        /// <summary>
        /// Seven statuses in this order. The strings are mixed case, so a case-sensitive lookup
        /// against All needs exactly "PastDue" or "GracePeriod", not the upper-case style used by
        /// the app codes.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { "Trial", "Active", "PastDue", "GracePeriod", "Suspended", "Cancelled", "Expired" };
    }
}

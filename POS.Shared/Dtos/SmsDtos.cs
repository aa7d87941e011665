/*
 * Describes the SMS feature. It covers superadmin access grants per client, module and outlet;
 * client operations such as spend limit, usage and per-outlet preferences; an owner-facing usage
 * view; the provider connection and template routes; one-time-password challenges and password
 * resets; delivery receipts; and credit-approval codes relayed from an outlet hub. SmsSetupDto
 * gathers the client list, the chosen client's service and operations views, sender registration
 * fields, templates and recent outbox items into one payload. This using directive supplies
 * NotMapped, which tells Entity Framework to skip SmsPlanLimitDto's two extra properties if that
 * type is mapped.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// One shape serves client access, the access save request and plan modules, each as a list of
    /// code and flag pairs.
    /// </summary>
    public class SmsModuleGrantDto
    {
        public string ModuleCode { get; set; } = string.Empty;
        public bool Granted { get; set; }
    }

    /// <summary>
    /// Enabled and ScheduledEnabled are separate per-outlet switches, in parallel with the
    /// service-level Granted and ScheduledGranted pair.
    /// </summary>
    public class SmsOutletSettingDto
    {
        public int OutletId { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public bool ScheduledEnabled { get; set; }
    }

    /// <summary>
    /// The superadmin's switches for one client: service and scheduled grants, modules and outlets.
    /// </summary>
    public class SmsServiceSettingsDto
    {
        /// <summary>
        /// ClientTenantId is nullable here but required in SmsAccessSaveDto, so a settings view can
        /// exist with no client chosen.
        /// </summary>
        public int? ClientTenantId { get; set; }
        public bool Granted { get; set; }
        /// <summary>
        /// The save request carries only Granted, ScheduledGranted and Modules. Enabled,
        /// SubscriptionAllowed, ScheduledSubscriptionAllowed and AutomaticRemindersEnabled cannot
        /// be written through SmsAccessSaveDto.
        /// </summary>
        public bool Enabled { get; set; }
        public bool SubscriptionAllowed { get; set; }
        public bool ScheduledGranted { get; set; }
        public bool ScheduledSubscriptionAllowed { get; set; }
        public bool AutomaticRemindersEnabled { get; set; }
        public List<SmsModuleGrantDto> Modules { get; set; } = new();
        public List<SmsOutletSettingDto> Outlets { get; set; } = new();
    }

    public class SmsAccessSaveDto
    {
        public int ClientTenantId { get; set; }
        public bool Granted { get; set; }
        public bool ScheduledGranted { get; set; }
        public List<SmsModuleGrantDto> Modules { get; set; } = new();
    }

    /// <summary>
    /// The DLT registration of one notification template.
    /// </summary>
    public class SmsTemplateSettingDto
    {
        public string Code { get; set; } = string.Empty;
        public string DltTemplateId { get; set; } = string.Empty;
        public bool Enabled { get; set; }
    }

    public class SmsClientOptionDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// One outbox message; the recipient is masked to its last four characters.
    /// </summary>
    public class SmsQueueItemDto
    {
        /// <summary>
        /// Id is a long, unlike the int client ids elsewhere. IsTest and CanRetry are independent
        /// flags, and ExpiresAt sits beside CreatedAt.
        /// </summary>
        public long Id { get; set; }
        public int ClientTenantId { get; set; }
        public string TemplateCode { get; set; } = string.Empty;
        public bool IsTest { get; set; }
        public bool CanRetry { get; set; }
        public string Recipient { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    public class SmsPreferenceDto
    {
        public string TemplateCode { get; set; } = string.Empty;
        /// <summary>
        /// A preference is keyed by template code and outlet together, so the same template can
        /// carry a different Enabled value at each outlet.
        /// </summary>
        public int OutletId { get; set; }
        public bool Enabled { get; set; }
    }

    public class SmsAuditDto
    {
        public string Actor { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// A subscription plan's SMS allowance and per-segment price; a null price is unconfigured.
    /// PlanModules and ScheduledIncluded are left unchanged on save when null.
    /// </summary>
    public class SmsPlanLimitDto
    {
        public string PlanCode { get; set; } = string.Empty;
        public int MonthlySegments { get; set; }
        public decimal? SegmentPrice { get; set; }
        /// <summary>
        /// Nullable so that a save can tell "not sent" apart from an empty list or false. NotMapped
        /// keeps both properties out of any entity mapping.
        /// </summary>
        [NotMapped]
        public List<SmsModuleGrantDto>? PlanModules { get; set; }
        [NotMapped]
        public bool? ScheduledIncluded { get; set; }
    }

    /// <summary>
    /// A client's plan allowance, budget, current month usage, preferences and audit trail.
    /// </summary>
    public class SmsOperationsDto
    {
        public int ClientTenantId { get; set; }
        public string PlanCode { get; set; } = string.Empty;
        public int MonthlySegments { get; set; }
        public decimal? SegmentPrice { get; set; }
        public List<SmsModuleGrantDto> PlanModules { get; set; } = new();
        public bool ScheduledIncluded { get; set; }
        /// <summary>
        /// The spend limit and reserved cost are money, while the segment fields are counts.
        /// Nothing here compares them or works out what remains.
        /// </summary>
        public decimal MonthlySpendLimit { get; set; }
        public int UsedSegments { get; set; }
        public decimal ReservedCost { get; set; }
        public List<SmsPreferenceDto> Preferences { get; set; } = new();
        public List<SmsAuditDto> Audit { get; set; } = new();
    }

    /// <summary>
    /// Writes only the spend limit and preferences. Plan allowance, usage and audit from
    /// SmsOperationsDto cannot be changed through it.
    /// </summary>
    public class SmsOperationsSaveDto
    {
        public int? ClientTenantId { get; set; }
        public decimal MonthlySpendLimit { get; set; }
        public List<SmsPreferenceDto> Preferences { get; set; } = new();
    }

    public class SmsSetupDto
    {
        public List<SmsClientOptionDto> Clients { get; set; } = new();
        /// <summary>
        /// Service and Operations are nullable, so setup can be returned before a client is
        /// selected. The lists start empty rather than null.
        /// </summary>
        public SmsServiceSettingsDto? Service { get; set; }
        public SmsOperationsDto? Operations { get; set; }
        public string PublicBaseUrl { get; set; } = string.Empty;
        public string Header { get; set; } = string.Empty;
        public string EntityId { get; set; } = string.Empty;
        public bool DeliveryAvailable { get; set; }
        public bool LocalTesting { get; set; }
        public bool CanManageRegistration { get; set; }
        public List<SmsTemplateSettingDto> Templates { get; set; } = new();
        public List<SmsQueueItemDto> RecentMessages { get; set; } = new();
    }

    public class SmsTestRequestDto
    {
        public int? ClientTenantId { get; set; }
        public int? OutletId { get; set; }
    }

    public class SmsOwnerNotificationDto
    {
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; }
    }

    public class SmsOwnerModuleDto
    {
        public string Name { get; set; } = string.Empty;
        public List<SmsOwnerNotificationDto> Notifications { get; set; } = new();
    }

    /// <summary>
    /// OutletId 0 is the client account itself.
    /// </summary>
    public class SmsOwnerScopeDto
    {
        public int OutletId { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        /// <summary>
        /// Nesting runs scope, module, notification. Scopes and notifications have their own
        /// Enabled flag, but modules carry none.
        /// </summary>
        public List<SmsOwnerModuleDto> Modules { get; set; } = new();
    }

    public class SmsOwnerMessageDto
    {
        public string Notification { get; set; } = string.Empty;
        public string Recipient { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    public class SmsOwnerUsageDto
    {
        /// <summary>
        /// Enabled, SubscriptionAllowed and ProviderAvailable are separate flags. The counts and
        /// money figures mirror those in SmsOperationsDto.
        /// </summary>
        public bool Enabled { get; set; }
        public bool SubscriptionAllowed { get; set; }
        public bool ProviderAvailable { get; set; }
        public string PlanCode { get; set; } = string.Empty;
        public int MonthlySegments { get; set; }
        public int UsedSegments { get; set; }
        public decimal MonthlySpendLimit { get; set; }
        public decimal ReservedCost { get; set; }
        public List<SmsOwnerScopeDto> Scopes { get; set; } = new();
        public List<SmsOwnerMessageDto> Messages { get; set; } = new();
    }

    public class SmsReminderPolicyDto
    {
        public bool Enabled { get; set; }
        public bool Allowed { get; set; }
        /// <summary>
        /// Outlets are listed as strings, not as int ids.
        /// </summary>
        public List<string> AssignedOutlets { get; set; } = new();
    }

    /// <summary>
    /// One notification's provider template and the provider's variable names, in template order.
    /// </summary>
    public class SmsProviderRouteDto
    {
        public string Code { get; set; } = string.Empty;
        public string ProviderTemplateId { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        /// <summary>
        /// Starts as an empty array from a collection expression, so a route without variables is
        /// not null unless set so.
        /// </summary>
        public string[] VariableNames { get; set; } = [];
    }

    /// <summary>
    /// The SMS provider connection. ApiKey is write-only: a blank key keeps the stored one.
    /// </summary>
    public class SmsProviderConfigDto
    {
        public List<string> AvailableProviders { get; set; } = new();
        public string Provider { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public string ApiKey { get; set; } = string.Empty;
        /// <summary>
        /// HasApiKey reports whether a key is stored without sending it back. Enabled and
        /// LocalOverride are independent of Provider.
        /// </summary>
        public bool HasApiKey { get; set; }
        public bool LocalOverride { get; set; }
        public List<SmsProviderRouteDto> Routes { get; set; } = new();
    }

    public class SmsOtpRequestDto
    {
        public string Purpose { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Always returned with a fresh id, whether or not a code was sent.
    /// </summary>
    public class SmsOtpChallengeDto
    {
        public Guid ChallengeId { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class SmsPasswordResetDto
    {
        /// <summary>
        /// The code and the new password are tied to the ChallengeId issued in SmsOtpChallengeDto.
        /// </summary>
        public Guid ChallengeId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// A provider delivery receipt: Delivered or Undeliverable with a short reason code.
    /// </summary>
    public class SmsReceiptDto
    {
        /// <summary>
        /// EventId and ProviderReference are separate strings, one naming the receipt event and one
        /// the sent message. Status and ReasonCode are free text.
        /// </summary>
        public string EventId { get; set; } = string.Empty;
        public string ProviderReference { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string ReasonCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// A credit-approval code relayed between an outlet hub and the cloud SMS queue.
    /// </summary>
    public sealed record HubCreditSmsDto(Guid ApprovalId, string Otp, decimal Amount, DateTime ExpiresAt, int ApproverRoleId);
}

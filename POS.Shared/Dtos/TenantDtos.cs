/*
 * Describes client tenants for the platform's admin and dashboard views. ClientTenantDto is a wide
 * read model. It combines the tenant profile, GST settings, owner account, subscription summary,
 * onboarding counts, hub health, and the latest invoice, GRN, shift and approval.
 * ClientTenantUpsertDto carries only the editable profile, the feature codes and the owner
 * credentials. ClientTaxProfileDto is a narrow GST slice of the same tenant. The fleet dashboard
 * nests tenants and then hubs, and the owner dashboard holds sales and table figures.
 */
namespace POS.Shared.Dtos
{
    public class ClientTenantDto
    {
        public int Id { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string LegalName { get; set; } = string.Empty;

        public string ContactName { get; set; } = string.Empty;

        public string ContactPhone { get; set; } = string.Empty;

        public string ContactEmail { get; set; } = string.Empty;

        public string Country { get; set; } = "India";

        public string State { get; set; } = string.Empty;

        public string City { get; set; } = string.Empty;

        /// <summary>
        /// IsGstRegistered starts true here but false on ClientTenantUpsertDto, so a freshly
        /// constructed read DTO and upsert start with opposite values.
        /// </summary>
        public bool IsGstRegistered { get; set; } = true;

        public string Gstin { get; set; } = string.Empty;

        public bool RequireHsnForGstBilling { get; set; }

        /// <summary>
        /// The profile defaults are GENERAL_RETAIL with the Retail experience, with retail POS
        /// allowed and food POS not; the upsert type starts from the same values.
        /// </summary>
        public string BusinessProfileCode { get; set; } = "GENERAL_RETAIL";

        public string PreferredPosExperience { get; set; } = "Retail";

        public bool CanUseFoodPos { get; set; }

        public bool CanUseRetailPos { get; set; } = true;

        /// <summary>
        /// ProvisioningStatus and SubscriptionStatus are free strings; SubscriptionStatus can be
        /// checked against SubscriptionStatuses.All.
        /// </summary>
        public string ProvisioningStatus { get; set; } = string.Empty;

        public string SubscriptionStatus { get; set; } = string.Empty;

        public string SubscriptionPlanName { get; set; } = string.Empty;

        public DateTime? TrialEndsAt { get; set; }

        public List<string> EnabledFeatureCodes { get; set; } = new();

        public bool IsActive { get; set; }

        /// <summary>
        /// OwnerAuthUserId is nullable. The owner fields after it are plain values that the type
        /// does not tie to it.
        /// </summary>
        public int? OwnerAuthUserId { get; set; }

        public string OwnerUserName { get; set; } = string.Empty;

        public string OwnerDisplayName { get; set; } = string.Empty;

        public bool OwnerIsActive { get; set; }

        public DateTime? OwnerLinkedAt { get; set; }

        public DateTime? OwnerLastLoginAt { get; set; }

        /// <summary>
        /// Each count pairs a total with an active figure, for example OutletCount 5 and
        /// ActiveOutletCount 3. The type does not enforce that the active figure is the smaller
        /// one.
        /// </summary>
        public int OutletCount { get; set; }

        public int ActiveOutletCount { get; set; }

        public int StaffUserCount { get; set; }

        public int ActiveStaffUserCount { get; set; }

        public int MenuCount { get; set; }

        public int ActiveMenuCount { get; set; }

        public DateTime? FirstOutletCreatedAt { get; set; }

        public DateTime? FirstStaffUserCreatedAt { get; set; }

        public DateTime? FirstMenuCreatedAt { get; set; }

        /// <summary>
        /// These catalog counts are independent fields. No relation between them, such as
        /// PricedProductCount not exceeding ActiveProductCount, is enforced here.
        /// </summary>
        public int ActiveCategoryCount { get; set; }

        public int ActiveProductCount { get; set; }

        public int PricedProductCount { get; set; }

        public int HsnMappedProductCount { get; set; }

        public int UomConfiguredProductCount { get; set; }

        public int CostedProductCount { get; set; }

        public int ReorderConfiguredProductCount { get; set; }

        public int CommissionProductCount { get; set; }

        public int StockedProductCount { get; set; }

        public int ActiveSupplierCount { get; set; }

        public int CompletedGrnCount { get; set; }

        public int ActiveCustomerCount { get; set; }

        public int OperatingExpenseCount { get; set; }

        public int VariantProductCount { get; set; }

        public int SerialTrackedProductCount { get; set; }

        public int AvailableSerialCount { get; set; }

        public int BatchTrackedProductCount { get; set; }

        public int ActiveBatchCount { get; set; }

        public int PrintRouteCount { get; set; }

        public int OnlinePrintBridgeCount { get; set; }

        public int RegisteredHubCount { get; set; }

        public int HubCoveredOutletCount { get; set; }

        public int OperationalHubCount { get; set; }

        public int OnlineHubCount { get; set; }

        /// <summary>
        /// Pending uploads and failed operations are long here but int on PlatformFleetDashboardDto
        /// and PlatformFleetHubDto, so copying between them needs an explicit conversion.
        /// </summary>
        public long PendingHubUploadCount { get; set; }

        public long FailedHubOperationCount { get; set; }

        public DateTime? LastHubSeenAt { get; set; }

        /// <summary>
        /// HubLastError is a single string for the whole tenant, while PlatformFleetHubDto keeps
        /// one LastError per hub.
        /// </summary>
        public string HubLastError { get; set; } = string.Empty;

        public string SubscriptionPlanCode { get; set; } = string.Empty;

        public string SubscriptionBillingCycle { get; set; } = string.Empty;

        public DateTime? SubscriptionEndsAt { get; set; }

        public DateTime? SubscriptionGraceEndsAt { get; set; }

        /// <summary>
        /// The same three limits appear as MaxOutlets, MaxUsers and MaxDevicesPerOutlet on
        /// TenantSubscriptionDto.
        /// </summary>
        public int SubscriptionMaxOutlets { get; set; }

        public int SubscriptionMaxUsers { get; set; }

        public int SubscriptionMaxDevicesPerOutlet { get; set; }

        /// <summary>
        /// Each Latest group is a flat set of fields for one record. Its date and total are
        /// nullable, so an empty group can be sent.
        /// </summary>
        public string LatestInvoiceNumber { get; set; } = string.Empty;

        public string LatestInvoiceOutletName { get; set; } = string.Empty;

        public decimal? LatestInvoiceTotal { get; set; }

        public DateTime? LatestInvoiceAt { get; set; }

        public string LatestGrnNumber { get; set; } = string.Empty;

        public string LatestGrnOutletName { get; set; } = string.Empty;

        public string LatestGrnStatus { get; set; } = string.Empty;

        public DateTime? LatestGrnAt { get; set; }

        public string LatestShiftNumber { get; set; } = string.Empty;

        public string LatestShiftOutletName { get; set; } = string.Empty;

        public string LatestShiftStatus { get; set; } = string.Empty;

        public DateTime? LatestShiftAt { get; set; }

        public string LatestApprovalActionName { get; set; } = string.Empty;

        public string LatestApprovalOutletName { get; set; } = string.Empty;

        /// <summary>
        /// bool? gives three states: true, false, or null when no approval result is carried.
        /// </summary>
        public bool? LatestApprovalIsApproved { get; set; }

        public DateTime? LatestApprovalAt { get; set; }

        public DateTime CreatedAt { get; set; }
    }

    public class ClientTenantUpsertDto
    {
        public int Id { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string LegalName { get; set; } = string.Empty;

        public string ContactName { get; set; } = string.Empty;

        public string ContactPhone { get; set; } = string.Empty;

        public string ContactEmail { get; set; } = string.Empty;

        public string Country { get; set; } = "India";

        public string State { get; set; } = string.Empty;

        public string City { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;

        public bool IsGstRegistered { get; set; }

        public string Gstin { get; set; } = string.Empty;

        public bool RequireHsnForGstBilling { get; set; }

        public string BusinessProfileCode { get; set; } = "GENERAL_RETAIL";

        public string PreferredPosExperience { get; set; } = "Retail";

        public bool CanUseFoodPos { get; set; }

        public bool CanUseRetailPos { get; set; } = true;

        public List<string> EnabledFeatureCodes { get; set; } = new();

        public string OwnerUserName { get; set; } = string.Empty;

        public string OwnerDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// OwnerPassword is nullable, so an upsert can omit it; the other owner fields are non-null
        /// strings.
        /// </summary>
        public string? OwnerPassword { get; set; }
    }

    public class ClientTaxProfileDto
    {
        /// <summary>
        /// Repeats the GST fields of ClientTenantDto, keyed by ClientTenantId rather than Id.
        /// </summary>
        public int ClientTenantId { get; set; }

        public string LegalName { get; set; } = string.Empty;

        public string State { get; set; } = string.Empty;

        public bool IsGstRegistered { get; set; }

        public string Gstin { get; set; } = string.Empty;

        public bool RequireHsnForGstBilling { get; set; }
    }

    /// <summary>
    /// Super Admin view of every tenant's Outlet Hubs and app installations.
    /// </summary>
    public class PlatformFleetDashboardDto
    {
        public DateTime GeneratedAtUtc { get; set; }

        /// <summary>
        /// CurrentHubVersion is a plain string. Each hub's IsOutdated flag is a stored value, and
        /// no version comparison happens in these classes.
        /// </summary>
        public string CurrentHubVersion { get; set; } = string.Empty;

        public int TenantCount { get; set; }

        public int ActiveTenantCount { get; set; }

        public int HubCount { get; set; }

        public int OnlineHubCount { get; set; }

        /// <summary>
        /// The online, attention and outdated counts are separate fields. A hub's flags are
        /// independent, so the counts need not add up to HubCount.
        /// </summary>
        public int AttentionHubCount { get; set; }

        public int OutdatedHubCount { get; set; }

        public int PendingUploadCount { get; set; }

        public int FailedOperationCount { get; set; }

        public int RegisteredAppCount { get; set; }

        public int OnlineAppCount { get; set; }

        public List<PlatformFleetTenantDto> Tenants { get; set; } = new();
    }

    public class PlatformFleetTenantDto
    {
        public int ClientTenantId { get; set; }

        public string ClientName { get; set; } = string.Empty;

        public string ClientCode { get; set; } = string.Empty;

        public string BusinessProfileCode { get; set; } = string.Empty;

        public string SubscriptionStatus { get; set; } = string.Empty;

        public string SubscriptionPlanName { get; set; } = string.Empty;

        public bool IsActive { get; set; }

        public int OutletCount { get; set; }

        public int HubCount { get; set; }

        public int OnlineHubCount { get; set; }

        public int AttentionHubCount { get; set; }

        public int OutdatedHubCount { get; set; }

        /// <summary>
        /// Hubs and AppEntitlements start as empty, non-null lists.
        /// </summary>
        public List<PlatformFleetHubDto> Hubs { get; set; } = new();

        public List<SubscriptionAppEntitlementDto> AppEntitlements { get; set; } = new();
    }

    public class PlatformFleetHubDto
    {
        public int Id { get; set; }

        public int ClientTenantId { get; set; }

        public int OutletId { get; set; }

        public string ClientName { get; set; } = string.Empty;

        public string ClientCode { get; set; } = string.Empty;

        public string OutletName { get; set; } = string.Empty;

        public string OutletCode { get; set; } = string.Empty;

        /// <summary>
        /// HubId is a string identifier distinct from the int Id.
        /// </summary>
        public string HubId { get; set; } = string.Empty;

        public string HubName { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;

        public bool IsEnabled { get; set; }

        public bool OperationalDataReady { get; set; }

        public DateTime? EntitlementExpiresAtUtc { get; set; }

        public int PendingUploadCount { get; set; }

        public int FailedOperationCount { get; set; }

        public DateTime? LastSeenAtUtc { get; set; }

        public string LastError { get; set; } = string.Empty;

        /// <summary>
        /// IsOnline, IsOutdated and HealthStatus are stored results; this class does not derive
        /// them from LastSeenAtUtc or AppVersion.
        /// </summary>
        public bool IsOnline { get; set; }

        public bool IsOutdated { get; set; }

        public string HealthStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sales and table figures for the owner dashboard, with one summary per active tenant.
    /// </summary>
    public class OwnerDashboardDto
    {
        /// <summary>
        /// TotalSales and TotalOrders sit beside the dine-in, delivery and takeaway splits, and the
        /// type does not require the splits to add up to the totals.
        /// </summary>
        public decimal TotalSales { get; set; }

        public decimal DineInSales { get; set; }

        public decimal DeliverySales { get; set; }

        public decimal TakeAwaySales { get; set; }

        public int TotalOrders { get; set; }

        public int DineInOrders { get; set; }

        public int DeliveryOrders { get; set; }

        public int TakeAwayOrders { get; set; }

        public int ActiveOutlets { get; set; }

        /// <summary>
        /// ActiveTables and RunningTables are separate counts with no relation enforced between
        /// them.
        /// </summary>
        public int ActiveTables { get; set; }

        public int RunningTables { get; set; }

        public decimal Taxes { get; set; }

        public decimal Discounts { get; set; }

        public List<OwnerTenantSummaryDto> Tenants { get; set; } = new();

        /// <summary>
        /// TotalTenants is its own field and is not computed from the Tenants list.
        /// </summary>
        public int TotalTenants { get; set; }
    }
}

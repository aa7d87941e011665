/*
 * Shapes the owner workspace payload. OwnerWorkspaceSummaryDto bundles one OwnerAdminSummaryDto of
 * headline counts with lists of control areas, client exceptions and outlet exceptions. The
 * summary and all lists start as new empty objects, and most strings start as empty text, so a
 * consumer can read a freshly built object without null checks. Client and outlet exception rows
 * both carry ClientTenantId, and outlet rows also carry OutletId, so rows from either list can be
 * related to the same client.
 */
namespace POS.Shared.Dtos
{
    public class OwnerWorkspaceSummaryDto
    {
        public OwnerAdminSummaryDto Summary { get; set; } = new();

        public List<OwnerControlAreaDto> ControlAreas { get; set; } = new();

        public List<OwnerClientExceptionDto> ClientExceptions { get; set; } = new();

        public List<OwnerOutletExceptionDto> OutletExceptions { get; set; } = new();
    }

    /// <summary>
    /// Plain int counters that start at 0. The type does not enforce how the counts relate, for
    /// example whether owner and manager users add up to TotalUsers.
    /// </summary>
    public class OwnerAdminSummaryDto
    {
        public int TotalUsers { get; set; }

        public int OwnerUsers { get; set; }

        public int ManagerUsers { get; set; }

        public int PendingClients { get; set; }

        public int ActiveClients { get; set; }

        public int SuspendedClients { get; set; }

        public int TotalOutlets { get; set; }

        public int ActiveSubscriptions { get; set; }

        public int AccessAttentionCount { get; set; }

        public int OrphanedAccountCount { get; set; }

        public int MenuAttentionCount { get; set; }

        public int MenuConflictCount { get; set; }

        public int OperationsAttentionCount { get; set; }

        public int MasterDataAttentionCount { get; set; }

        public int CommerceAttentionCount { get; set; }

        public int HardwareAttentionCount { get; set; }

        public int GoLiveBlockerCount { get; set; }
    }

    /// <summary>
    /// One control area, named by AreaCode, with two separate counts, AttentionCount and
    /// BlockedClientCount, that the type does not tie together.
    /// </summary>
    public class OwnerControlAreaDto
    {
        public string AreaCode { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public int AttentionCount { get; set; }

        public int BlockedClientCount { get; set; }
    }

    /// <summary>
    /// One client row that combines profile, subscription, setup progress and latest activity. Many
    /// setup figures come in pairs, such as OutletCount with ActiveOutletCount, StaffUserCount with
    /// ActiveStaffUserCount, and MenuCount with ActiveMenuCount.
    /// </summary>
    public class OwnerClientExceptionDto
    {
        public int ClientTenantId { get; set; }

        public string ClientName { get; set; } = string.Empty;

        public string LegalName { get; set; } = string.Empty;

        public string Gstin { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to GENERAL_RETAIL, as ClientTenantHealthSnapshot does. ProvisioningStatus and
        /// the subscription strings default to empty here, not to the snapshot's PendingSetup and
        /// trial values.
        /// </summary>
        public string BusinessProfileCode { get; set; } = "GENERAL_RETAIL";

        public string ProvisioningStatus { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to false here, whereas ClientTenantHealthSnapshot.IsGstRegistered defaults to
        /// true, so a DTO built without copying the flag reports the client as not registered.
        /// </summary>
        public bool IsGstRegistered { get; set; }

        public string SubscriptionStatus { get; set; } = string.Empty;

        public string SubscriptionPlanCode { get; set; } = string.Empty;

        public string SubscriptionPlanName { get; set; } = string.Empty;

        public string SubscriptionBillingCycle { get; set; } = string.Empty;

        public DateTime? SubscriptionEndsAt { get; set; }

        public DateTime? SubscriptionGraceEndsAt { get; set; }

        public DateTime? TrialEndsAt { get; set; }

        public int SubscriptionMaxOutlets { get; set; }

        public int SubscriptionMaxUsers { get; set; }

        public int SubscriptionMaxDevicesPerOutlet { get; set; }

        public List<string> EnabledFeatureCodes { get; set; } = new();

        public int OutletCount { get; set; }

        public int ActiveOutletCount { get; set; }

        public DateTime? FirstOutletCreatedAt { get; set; }

        /// <summary>
        /// FirstOutletDays, OwnerAccessDays and MenuSetupDays are text, not numbers, and the
        /// snapshot has no fields of these names.
        /// </summary>
        public string FirstOutletDays { get; set; } = string.Empty;

        public int StaffUserCount { get; set; }

        public int ActiveStaffUserCount { get; set; }

        public DateTime? FirstStaffUserCreatedAt { get; set; }

        public DateTime? OwnerLinkedAt { get; set; }

        public DateTime? OwnerLastLoginAt { get; set; }

        public string OwnerAccessDays { get; set; } = string.Empty;

        public int MenuCount { get; set; }

        public int ActiveMenuCount { get; set; }

        public DateTime? FirstMenuCreatedAt { get; set; }

        public string MenuSetupDays { get; set; } = string.Empty;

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

        public bool RequireHsnForGstBilling { get; set; }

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
        /// Hub queue counts are long, matching the snapshot.
        /// </summary>
        public long PendingHubUploadCount { get; set; }

        public long FailedHubOperationCount { get; set; }

        public DateTime? LastHubSeenAt { get; set; }

        public string HubLastError { get; set; } = string.Empty;

        public DateTime? LatestInvoiceAt { get; set; }

        public decimal? LatestInvoiceTotal { get; set; }

        public string LatestInvoiceNumber { get; set; } = string.Empty;

        public string LatestInvoiceOutletName { get; set; } = string.Empty;

        public DateTime? LatestGrnAt { get; set; }

        public string LatestGrnNumber { get; set; } = string.Empty;

        public string LatestGrnOutletName { get; set; } = string.Empty;

        public string LatestGrnStatus { get; set; } = string.Empty;

        public DateTime? LatestShiftAt { get; set; }

        public string LatestShiftNumber { get; set; } = string.Empty;

        public string LatestShiftOutletName { get; set; } = string.Empty;

        public string LatestShiftStatus { get; set; } = string.Empty;

        public DateTime? LatestApprovalAt { get; set; }

        public string LatestApprovalActionName { get; set; } = string.Empty;

        public string LatestApprovalOutletName { get; set; } = string.Empty;

        /// <summary>
        /// A three-state approval flag: null stays distinct from false.
        /// </summary>
        public bool? LatestApprovalIsApproved { get; set; }

        /// <summary>
        /// The snapshot has no LastTransactionAt field of the same name.
        /// </summary>
        public DateTime? LastTransactionAt { get; set; }
    }

    /// <summary>
    /// One outlet row. Its live-menu and CSV fields share names with OutletMenuHealthSnapshot, and
    /// it adds MenuCount, identity fields, OutletType and ProvisioningStatus.
    /// </summary>
    public class OwnerOutletExceptionDto
    {
        public int ClientTenantId { get; set; }

        public string ClientName { get; set; } = string.Empty;

        public int OutletId { get; set; }

        public string OutletName { get; set; } = string.Empty;

        public string OutletCode { get; set; } = string.Empty;

        public int MenuCount { get; set; }

        public int LiveMenuCount { get; set; }

        public int LiveConflictCount { get; set; }

        public string OutletType { get; set; } = string.Empty;

        /// <summary>
        /// Each Csv field is a single comma-joined string, not a list.
        /// </summary>
        public string ServiceModesCsv { get; set; } = string.Empty;

        public string LiveServiceModesCsv { get; set; } = string.Empty;

        public string MenuPreviewCsv { get; set; } = string.Empty;

        public string LiveMenuPreviewCsv { get; set; } = string.Empty;

        public string LiveConflictModesCsv { get; set; } = string.Empty;

        public string ProvisioningStatus { get; set; } = string.Empty;
    }
}

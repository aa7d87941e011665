/*
 * Declares the single contract through which the application layer reaches owner and platform
 * administration data, returning Shared DTOs rather than entities. Most areas follow a Get-list,
 * Save-upsert-request, Delete-by-id pattern, and the Save methods return the resulting DTO so
 * callers need not re-read. Several reads take an optional clientTenantId or outletId that
 * defaults to null. Sessions are identified by a string the caller passes as sessionTokenHash.
 * LoginAsync also receives the expiry, and the same string is later used to look up or end the
 * session.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Repositories;

/// <summary>
/// Owner and platform administration contract covering outlets, locations, tables, menus, coupons,
/// taxes, subscriptions, staff, approvals and sessions. Every method takes an optional
/// cancellation token.
/// </summary>
public interface IOwnerAdminRepository
{
    Task<OwnerDashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default);
    Task<List<OutletDto>> GetOutletsAsync(CancellationToken cancellationToken = default);
    Task<OutletDto> SaveOutletAsync(OutletUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns no result. A caller that needs the outlet list afterwards must read it again, for
    /// example through GetOutletsAsync.
    /// </summary>
    Task DeleteOutletAsync(int outletId, bool forceArchive, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the whole OutletDto rather than only the new code, so a caller can replace its copy
    /// of the outlet in one step.
    /// </summary>
    Task<OutletDto> RegenerateCaptainSyncCodeAsync(int outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Location lookups cascade. States are requested by a country code string and cities by a
    /// state code string, so callers go from GetCountriesAsync to GetStatesAsync to GetCitiesAsync.
    /// </summary>
    Task<List<LocationCountryDto>> GetCountriesAsync(CancellationToken cancellationToken = default);
    Task<List<LocationStateDto>> GetStatesAsync(string countryCode, CancellationToken cancellationToken = default);
    Task<List<LocationCityDto>> GetCitiesAsync(string stateCode, CancellationToken cancellationToken = default);
    Task<List<AdminDiningTableDto>> GetTablesAsync(int outletId, CancellationToken cancellationToken = default);
    Task<AdminDiningTableDto> SaveTableAsync(DiningTableUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteTableAsync(int id, CancellationToken cancellationToken = default);
    Task<List<AdminMenuDto>> GetMenusAsync(int outletId, CancellationToken cancellationToken = default);
    Task<AdminMenuDto> SaveMenuAsync(MenuUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteMenuAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Assignments are read by menu id and saved as one MenuAssignmentUpsertDto. The save returns
    /// the resulting MenuAssignmentsDto.
    /// </summary>
    Task<MenuAssignmentsDto> GetMenuAssignmentsAsync(int menuId, CancellationToken cancellationToken = default);
    Task<MenuAssignmentsDto> SaveMenuAssignmentsAsync(MenuAssignmentUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The currency code is a single string with no tenant or outlet argument, and
    /// SaveCurrencyCodeAsync returns the stored string.
    /// </summary>
    Task<string> GetCurrencyCodeAsync(CancellationToken cancellationToken = default);
    Task<string> SaveCurrencyCodeAsync(string currencyCode, CancellationToken cancellationToken = default);
    Task<CreditPolicySettingsDto> GetCreditPolicySettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike most Save methods here, this one takes and returns the same DTO type rather than a
    /// separate upsert DTO, as SaveSubscriptionPlanAsync also does.
    /// </summary>
    Task<CreditPolicySettingsDto> SaveCreditPolicySettingsAsync(CreditPolicySettingsDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// With activeOnly false and outletId null, no filter is applied by these arguments; outletId
    /// can be null.
    /// </summary>
    Task<List<DiscountCouponDto>> GetDiscountCouponsAsync(bool activeOnly = false, int? outletId = null, CancellationToken cancellationToken = default);
    Task<DiscountCouponDto> SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteDiscountCouponAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Quoting and redemption are separate members. This one returns a DiscountCouponDto for a
    /// quote request, with bestOffer defaulting to false. MarkCouponRedeemedAsync takes the coupon
    /// code string and an outlet id rather than a coupon id.
    /// </summary>
    Task<DiscountCouponDto> QuoteCouponRedemptionAsync(CouponRedemptionQuoteDto request, bool bestOffer = false, CancellationToken cancellationToken = default);
    Task MarkCouponRedeemedAsync(string code, int outletId, CancellationToken cancellationToken = default);
    Task<List<InvoiceSeriesSettingsDto>> GetInvoiceSeriesSettingsAsync(CancellationToken cancellationToken = default);
    Task<InvoiceSeriesSettingsDto> SaveInvoiceSeriesSettingsAsync(InvoiceSeriesSettingsUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Tax rules, GST amendments, the client tax profile and the subscription reads all accept a
    /// nullable clientTenantId defaulting to null, so a caller may omit the tenant.
    /// </summary>
    Task<List<TaxRuleDto>> GetTaxRulesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<TaxRuleDto> SaveTaxRuleAsync(TaxRuleUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteTaxRuleAsync(int id, CancellationToken cancellationToken = default);
    Task<List<GstAmendmentDto>> GetGstAmendmentsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<GstAmendmentDto> SaveGstAmendmentAsync(GstAmendmentUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The amendment id is a long, unlike the int ids used for most other entities here. The action
    /// and note arrive as free strings.
    /// </summary>
    Task<GstAmendmentDto> TransitionGstAmendmentAsync(long id, string action, string note, CancellationToken cancellationToken = default);
    /// <summary>
    /// Simulation and application both take only the amendment id and return different result DTOs,
    /// so a caller can preview with SimulateGstAmendmentAsync before calling
    /// ApplyGstAmendmentToProductsAsync.
    /// </summary>
    Task<GstAmendmentSimulationDto> SimulateGstAmendmentAsync(long id, CancellationToken cancellationToken = default);
    Task<GstAmendmentApplyResultDto> ApplyGstAmendmentToProductsAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both scopes are optional on the read. The save takes only the settings DTO, so any outlet or
    /// tenant scope for saving must travel inside that DTO.
    /// </summary>
    Task<ReceiptTemplateSettingsDto> GetReceiptTemplateSettingsAsync(int? outletId = null, int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<ReceiptTemplateSettingsDto> SaveReceiptTemplateSettingsAsync(ReceiptTemplateSettingsDto request, CancellationToken cancellationToken = default);
    Task<List<PrintRouteDto>> GetPrintRoutesAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<PrintRouteDto> SavePrintRouteAsync(PrintRouteUpsertDto request, CancellationToken cancellationToken = default);
    Task DeletePrintRouteAsync(int id, CancellationToken cancellationToken = default);
    Task<List<ClientTenantDto>> GetClientsAsync(CancellationToken cancellationToken = default);
    Task<PlatformFleetDashboardDto> GetPlatformFleetAsync(CancellationToken cancellationToken = default);
    Task<ClientTenantDto> SaveClientAsync(ClientTenantUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken cancellationToken = default);
    Task<SubscriptionPlanCatalogDto> GetSubscriptionPlanCatalogAsync(CancellationToken cancellationToken = default);
    Task<SubscriptionPlanDto> SaveSubscriptionPlanAsync(SubscriptionPlanDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable return allows a tenant without a subscription record to yield null.
    /// </summary>
    Task<TenantSubscriptionDto?> GetSubscriptionAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<SubscriptionEventDto>> GetSubscriptionEventsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<SubscriptionAlertDto>> GetSubscriptionAlertsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Alerts are addressed by a long id. Nothing is returned, so a refreshed list comes from
    /// GetSubscriptionAlertsAsync.
    /// </summary>
    Task MarkSubscriptionAlertReadAsync(long alertId, CancellationToken cancellationToken = default);
    Task<TenantSubscriptionDto> ChangeSubscriptionAsync(SubscriptionChangeDto request, CancellationToken cancellationToken = default);
    Task<ClientTaxProfileDto> GetClientTaxProfileAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<PermissionDto>> GetPermissionsAsync(CancellationToken cancellationToken = default);
    Task<List<RoleDto>> GetRolesAsync(CancellationToken cancellationToken = default);
    Task<RoleDto> SaveRoleAsync(RoleUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<StaffUserDto>> GetStaffUsersAsync(CancellationToken cancellationToken = default);
    Task<StaffUserDto> SaveStaffUserAsync(StaffUserUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteStaffUserAsync(int id, CancellationToken cancellationToken = default);
    Task<List<ApprovalRuleDto>> GetApprovalRulesAsync(CancellationToken cancellationToken = default);
    Task<ApprovalRuleDto> SaveApprovalRuleAsync(ApprovalRuleUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// There are two approval paths. In the OTP path, CreateApprovalOtpAsync comes first, then
    /// ValidateApprovalOtpAsync, with open requests listed by GetPendingApprovalOtpsAsync. The
    /// other path is ValidateApprovalAsync with a general request. Both validators return
    /// ApprovalValidationResultDto.
    /// </summary>
    Task<ApprovalOtpRequestDto> CreateApprovalOtpAsync(ApprovalOtpCreateDto request, CancellationToken cancellationToken = default);
    Task<ApprovalValidationResultDto> ValidateApprovalOtpAsync(ApprovalOtpValidateDto request, CancellationToken cancellationToken = default);
    Task<List<ApprovalOtpRequestDto>> GetPendingApprovalOtpsAsync(CancellationToken cancellationToken = default);
    Task<ApprovalValidationResultDto> ValidateApprovalAsync(ApprovalValidationRequestDto request, CancellationToken cancellationToken = default);
    Task<List<ApprovalAuditLogDto>> GetApprovalAuditLogsAsync(ApprovalAuditFilterDto filter, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller computes the token hash and the expiry, so the token itself and its lifetime are
    /// decided outside this repository.
    /// </summary>
    Task<LoginResultDto> LoginAsync(LoginRequestDto request, string sessionTokenHash, DateTime expiresAt, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable return lets a hash with no matching user yield null.
    /// </summary>
    Task<AuthUserDto?> GetSessionUserAsync(string sessionTokenHash, CancellationToken cancellationToken = default);
    Task LogoutAsync(string sessionTokenHash, CancellationToken cancellationToken = default);
}

/*
 * Declares a broad administrative contract. It covers outlets and location lookups, dining tables
 * and menus, currency and credit policy, discount coupons, invoice series, tax rules and GST
 * amendments, receipt templates and print routes, client tenants and subscriptions, roles, staff,
 * approval rules and OTPs, and session login and logout. Most groups follow a Get/Save/Delete
 * pattern, where Save takes an upsert DTO and returns the stored DTO. Several reads take an
 * optional clientTenantId that defaults to null. Every member is asynchronous with an optional
 * CancellationToken.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IOwnerAdminService
{
    Task<OwnerDashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default);
    Task<List<OutletDto>> GetOutletsAsync(CancellationToken cancellationToken = default);
    Task<OutletDto> SaveOutletAsync(OutletUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// forceArchive has no default, so each caller must choose it explicitly.
    /// </summary>
    Task DeleteOutletAsync(int outletId, bool forceArchive, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the full OutletDto rather than a bare code value.
    /// </summary>
    Task<OutletDto> RegenerateCaptainSyncCodeAsync(int outletId, CancellationToken cancellationToken = default);
    Task<List<LocationCountryDto>> GetCountriesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Location lookups chain together: states are fetched by a country code and cities by a state
    /// code. A picker therefore loads countries first, then states, then cities.
    /// </summary>
    Task<List<LocationStateDto>> GetStatesAsync(string countryCode, CancellationToken cancellationToken = default);
    Task<List<LocationCityDto>> GetCitiesAsync(string stateCode, CancellationToken cancellationToken = default);
    Task<List<AdminDiningTableDto>> GetTablesAsync(int outletId, CancellationToken cancellationToken = default);
    Task<AdminDiningTableDto> SaveTableAsync(DiningTableUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteTableAsync(int id, CancellationToken cancellationToken = default);
    Task<List<AdminMenuDto>> GetMenusAsync(int outletId, CancellationToken cancellationToken = default);
    Task<AdminMenuDto> SaveMenuAsync(MenuUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteMenuAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Assignments are read by menuId but saved through a MenuAssignmentUpsertDto, and the save
    /// returns the resulting MenuAssignmentsDto.
    /// </summary>
    Task<MenuAssignmentsDto> GetMenuAssignmentsAsync(int menuId, CancellationToken cancellationToken = default);
    Task<MenuAssignmentsDto> SaveMenuAssignmentsAsync(MenuAssignmentUpsertDto request, CancellationToken cancellationToken = default);
    Task<CurrencySettingsDto> GetCurrencySettingsAsync(CancellationToken cancellationToken = default);
    Task<CurrencySettingsDto> SaveCurrencySettingsAsync(CurrencySettingsUpsertDto request, CancellationToken cancellationToken = default);
    Task<CreditPolicySettingsDto> GetCreditPolicySettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the currency pair, credit policy is saved with the same DTO type it is read as.
    /// </summary>
    Task<CreditPolicySettingsDto> SaveCreditPolicySettingsAsync(CreditPolicySettingsDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both filters default to off: activeOnly is false and outletId is null.
    /// </summary>
    Task<List<DiscountCouponDto>> GetDiscountCouponsAsync(bool activeOnly = false, int? outletId = null, CancellationToken cancellationToken = default);
    Task<DiscountCouponDto> SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteDiscountCouponAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result means a quote can yield no coupon, and bestOffer defaults to false.
    /// </summary>
    Task<DiscountCouponDto?> QuoteCouponRedemptionAsync(CouponRedemptionQuoteDto request, bool bestOffer = false, CancellationToken cancellationToken = default);
    Task<List<InvoiceSeriesSettingsDto>> GetInvoiceSeriesSettingsAsync(CancellationToken cancellationToken = default);
    Task<InvoiceSeriesSettingsDto> SaveInvoiceSeriesSettingsAsync(InvoiceSeriesSettingsUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<TaxRuleDto>> GetTaxRulesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<TaxRuleDto> SaveTaxRuleAsync(TaxRuleUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteTaxRuleAsync(int id, CancellationToken cancellationToken = default);
    Task<List<GstAmendmentDto>> GetGstAmendmentsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<GstAmendmentDto> SaveGstAmendmentAsync(GstAmendmentUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Amendments use long ids, unlike most int ids here. They are saved with an upsert DTO and
    /// submitted by id. They are approved or rejected through a GstAmendmentDecisionDto, and can be
    /// simulated or applied to products by id, each step returning its own result DTO.
    /// </summary>
    Task<GstAmendmentDto> SubmitGstAmendmentAsync(long id, CancellationToken cancellationToken = default);
    Task<GstAmendmentDto> ApproveGstAmendmentAsync(GstAmendmentDecisionDto request, CancellationToken cancellationToken = default);
    Task<GstAmendmentDto> RejectGstAmendmentAsync(GstAmendmentDecisionDto request, CancellationToken cancellationToken = default);
    Task<GstAmendmentSimulationDto> SimulateGstAmendmentAsync(long id, CancellationToken cancellationToken = default);
    Task<GstAmendmentApplyResultDto> ApplyGstAmendmentToProductsAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both outletId and clientTenantId are optional, and the save takes the same
    /// ReceiptTemplateSettingsDto.
    /// </summary>
    Task<ReceiptTemplateSettingsDto> GetReceiptTemplateSettingsAsync(int? outletId = null, int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<ReceiptTemplateSettingsDto> SaveReceiptTemplateSettingsAsync(ReceiptTemplateSettingsDto request, CancellationToken cancellationToken = default);
    Task<List<PrintRouteDto>> GetPrintRoutesAsync(int? outletId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Resolves a single route for an outlet and a print type string. The result is nullable, so
    /// callers must handle the case where no route comes back.
    /// </summary>
    Task<PrintRouteDto?> ResolvePrintRouteAsync(int? outletId, string printType, CancellationToken cancellationToken = default);
    Task<PrintRouteDto> SavePrintRouteAsync(PrintRouteUpsertDto request, CancellationToken cancellationToken = default);
    Task DeletePrintRouteAsync(int id, CancellationToken cancellationToken = default);
    Task<List<ClientTenantDto>> GetClientsAsync(CancellationToken cancellationToken = default);
    Task<PlatformFleetDashboardDto> GetPlatformFleetAsync(CancellationToken cancellationToken = default);
    Task<ClientTenantDto> SaveClientAsync(ClientTenantUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken cancellationToken = default);
    Task<SubscriptionPlanCatalogDto> GetSubscriptionPlanCatalogAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Plans are saved with the same SubscriptionPlanDto that is read, while the catalog comes as a
    /// separate SubscriptionPlanCatalogDto.
    /// </summary>
    Task<SubscriptionPlanDto> SaveSubscriptionPlanAsync(SubscriptionPlanDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable, so a tenant may come back with no subscription.
    /// </summary>
    Task<TenantSubscriptionDto?> GetSubscriptionAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<SubscriptionEventDto>> GetSubscriptionEventsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<SubscriptionAlertDto>> GetSubscriptionAlertsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Alert ids are long, unlike most ids here.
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
    /// An approval OTP is created from an ApprovalOtpCreateDto and checked with
    /// ValidateApprovalOtpAsync. ValidateApprovalAsync is a separate check that takes an
    /// ApprovalValidationRequestDto, and both validators return an ApprovalValidationResultDto.
    /// </summary>
    Task<ApprovalOtpRequestDto> CreateApprovalOtpAsync(ApprovalOtpCreateDto request, CancellationToken cancellationToken = default);
    Task<ApprovalValidationResultDto> ValidateApprovalOtpAsync(ApprovalOtpValidateDto request, CancellationToken cancellationToken = default);
    Task<List<ApprovalOtpRequestDto>> GetPendingApprovalOtpsAsync(CancellationToken cancellationToken = default);
    Task<ApprovalValidationResultDto> ValidateApprovalAsync(ApprovalValidationRequestDto request, CancellationToken cancellationToken = default);
    Task<List<ApprovalAuditLogDto>> GetApprovalAuditLogsAsync(ApprovalAuditFilterDto filter, CancellationToken cancellationToken = default);
    Task<LoginResultDto> LoginAsync(LoginRequestDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both this and LogoutAsync take a plain sessionToken string. The user lookup is nullable, so
    /// callers must handle null.
    /// </summary>
    Task<AuthUserDto?> GetSessionUserAsync(string sessionToken, CancellationToken cancellationToken = default);
    Task LogoutAsync(string sessionToken, CancellationToken cancellationToken = default);
}

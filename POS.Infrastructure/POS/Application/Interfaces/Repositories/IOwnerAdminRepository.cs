/*
 * Declares the asynchronous data operations behind the owner/admin back office: roles and the
 * permission catalog, the workspace summary, login and tokens, credit policy settings, users,
 * subscription plans, discount coupons and print routes. Every method takes an optional
 * cancellation token, and OwnerAdminRepository implements it.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Repositories
{
    public interface IOwnerAdminRepository
    {
        Task<List<RoleDto>> GetRolesAsync(CancellationToken ct = default);
        Task UpsertRoleAsync(UpsertRoleRequestDto request, CancellationToken ct = default);
        Task<List<PermissionDefinitionDto>> GetPermissionCatalogAsync(CancellationToken ct = default);
        Task RefreshUserPermissionCacheAsync(CancellationToken ct = default);

        Task<OwnerWorkspaceSummaryDto> GetWorkspaceSummaryAsync(CancellationToken ct = default);

        /// <summary>
        /// AuthenticateAsync and RefreshLoginAsync both return LoginResultDto, which reports the
        /// outcome through IsSuccess and Message. ValidateTokenAsync and GetAuthUserByNameAsync
        /// return a nullable AuthUserDto, so callers must check for null.
        /// </summary>
        Task<LoginResultDto> AuthenticateAsync(LoginRequestDto request, CancellationToken ct = default);
        Task<LoginResultDto> RefreshLoginAsync(string refreshToken, CancellationToken ct = default);
        Task<AuthUserDto?> ValidateTokenAsync(string accessToken, CancellationToken ct = default);
        Task<AuthUserDto?> GetAuthUserByNameAsync(string userName, CancellationToken ct = default);

        Task<CreditPolicySettingsDto> GetCreditPolicySettingsAsync(CancellationToken ct = default);
        Task SaveCreditPolicySettingsAsync(CreditPolicySettingsDto settings, CancellationToken ct = default);

        Task<List<UserDto>> GetUsersAsync(CancellationToken ct = default);
        Task UpsertUserAsync(UpsertUserRequestDto request, CancellationToken ct = default);
        Task ResetUserPasswordAsync(ResetUserPasswordRequestDto request, CancellationToken ct = default);
        Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken ct = default);
        /// <summary>
        /// Leaving outletId at its null default asks for coupons without naming a single outlet.
        /// </summary>
        Task<List<DiscountCouponDto>> GetDiscountCouponsAsync(int? outletId = null, CancellationToken ct = default);
        Task SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken ct = default);
        /// <summary>
        /// Changing status needs only the id and the new flag, apart from the full save.
        /// </summary>
        Task SetDiscountCouponStatusAsync(int id, bool isActive, CancellationToken ct = default);
        Task<List<PrintRouteDto>> GetPrintRoutesAsync(CancellationToken ct = default);
        Task CreatePrintRouteAsync(PrintRouteUpsertDto request, CancellationToken ct = default);
        Task DeletePrintRouteAsync(int id, CancellationToken ct = default);
    }
}

/*
 * Carries access-control data as plain property bags with no behaviour: roles and permissions,
 * login with an optional SMS second step, token refresh, subscription plans with per-app
 * entitlements, credit policy, and user maintenance. Every non-nullable string starts as an empty
 * string or a fixed literal, and every list starts as a new empty list, so a freshly built
 * instance has no null there. Only the properties declared nullable can be null. UserDto and
 * RoleDto hold fuller views with role names and permission codes, while the Upsert and Reset
 * request types carry only the fields a change needs.
 */
namespace POS.Shared.Dtos
{
    public class RoleDto
    {
        public int Id { get; set; }

        public string RoleCode { get; set; } = string.Empty;

        public string RoleName { get; set; } = string.Empty;

        public bool IsActive { get; set; }

        /// <summary>
        /// Code and Name are separate from RoleCode and RoleName, and nothing in this type copies
        /// one pair into the other, so each pair must be filled on its own.
        /// </summary>
        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public bool IsSystem { get; set; }

        public int UserCount { get; set; }

        public List<string> PermissionCodes { get; set; } = new();
    }

    public class PermissionDefinitionDto
    {
        public int Id { get; set; }

        public string ModuleName { get; set; } = string.Empty;

        public string PermissionCode { get; set; } = string.Empty;

        public string PermissionName { get; set; } = string.Empty;

        public string? Description { get; set; }

        public bool IsActive { get; set; }
    }

    public class LoginRequestDto
    {
        public string UserName { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string AppCode { get; set; } = string.Empty;

        public string? DeviceId { get; set; }

        public string? DeviceName { get; set; }

        public string? Platform { get; set; }

        public string? AppVersion { get; set; }

        public string? HubRole { get; set; }

        /// <summary>
        /// Set on the second step of an SMS-verified login.
        /// </summary>
        public Guid? SmsChallengeId { get; set; }

        /// <summary>
        /// Nullable like SmsChallengeId, so a first-step request can leave both unset.
        /// </summary>
        public string? SmsOtpCode { get; set; }
    }

    public class SubscriptionAppEntitlementDto
    {
        public string AppCode { get; set; } = string.Empty;

        /// <summary>
        /// The maximum devices allowed for this app.
        /// </summary>
        public int MaxDevices { get; set; }

        /// <summary>
        /// Defaults to true, so an entitlement built without setting this value counts as required.
        /// </summary>
        public bool IsRequired { get; set; } = true;

        public int DisplayOrder { get; set; }

        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Installations of this app the subscription allows.
        /// </summary>
        public int AllowedCount { get; set; }

        /// <summary>
        /// RegisteredCount and OnlineCount are independent integers, and nothing in this type ties
        /// them to AllowedCount or MaxDevices.
        /// </summary>
        public int RegisteredCount { get; set; }

        public int OnlineCount { get; set; }
    }

    /// <summary>
    /// Defaults match the read fallbacks: customer mobile and approval are required, a reason is
    /// not, and the max amount is 0.
    /// </summary>
    public class CreditPolicySettingsDto
    {
        public bool RequireCustomerMobile { get; set; } = true;

        public bool RequireApproval { get; set; } = true;

        public bool RequireReason { get; set; }

        public decimal MaxCreditAmount { get; set; }
    }

    public class SubscriptionPlanDto
    {
        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Each price is nullable, so a billing period with no price stays null instead of reading
        /// as 0.
        /// </summary>
        public decimal? MonthlyPrice { get; set; }

        public decimal? QuarterlyPrice { get; set; }

        public decimal? AnnualPrice { get; set; }

        /// <summary>
        /// Defaults to INR when unset; the reader overwrites it with an empty string if the column
        /// is null.
        /// </summary>
        public string Currency { get; set; } = "INR";

        public int MaxOutlets { get; set; }

        public int MaxUsers { get; set; }

        public int MaxDevicesPerOutlet { get; set; }

        /// <summary>
        /// IsActive and IsPublished both start true, so a new plan is active and published unless a
        /// caller clears them, while IsFeatured and IsCustomQuote start false.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public bool IsPublished { get; set; } = true;

        public bool IsFeatured { get; set; }

        public bool IsCustomQuote { get; set; }

        public string BadgeText { get; set; } = string.Empty;

        public string OfferText { get; set; } = string.Empty;

        /// <summary>
        /// CallToActionText and AccentTheme start with fixed literals rather than empty strings, so
        /// a plan left unset still carries button text and a theme name.
        /// </summary>
        public string CallToActionText { get; set; } = "Request access";

        public string AccentTheme { get; set; } = "OceanMist";

        public int DisplayOrder { get; set; }

        public List<string> IncludedFeatureCodes { get; set; } = new();

        public List<SubscriptionAppEntitlementDto> AppEntitlements { get; set; } = new();
    }

    public class RefreshTokenRequestDto
    {
        public string RefreshToken { get; set; } = string.Empty;
    }

    public class AuthUserDto
    {
        public int UserId { get; set; }

        /// <summary>
        /// StaffUserId and ClientTenantId are nullable, unlike UserId, so either can be absent for
        /// an authenticated user.
        /// </summary>
        public int? StaffUserId { get; set; }

        public int? ClientTenantId { get; set; }

        public string UserName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string RoleCode { get; set; } = string.Empty;

        public string RoleName { get; set; } = string.Empty;

        public string UserType { get; set; } = string.Empty;

        /// <summary>
        /// Parsed from the CSV in the auth row; an empty CSV gives an empty list.
        /// </summary>
        public List<int> OutletIds { get; set; } = new();

        public List<string> PermissionCodes { get; set; } = new();

        public string RuntimeEnvironment { get; set; } = string.Empty;
    }

    public class LoginResultDto
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; } = string.Empty;

        public string AccessToken { get; set; } = string.Empty;

        public string RefreshToken { get; set; } = string.Empty;

        /// <summary>
        /// The raw session token handed to the client; only its hash is stored.
        /// </summary>
        public string SessionToken { get; set; } = string.Empty;

        /// <summary>
        /// This flag is separate from IsSuccess. SmsChallengeId below has the same Guid? type as
        /// LoginRequestDto.SmsChallengeId, which carries the challenge on the second login step.
        /// </summary>
        public bool RequiresSmsCode { get; set; }

        public Guid? SmsChallengeId { get; set; }

        /// <summary>
        /// DateTime.MinValue when the row had no expiry.
        /// </summary>
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// Set only when IsSuccess is true.
        /// </summary>
        public AuthUserDto? User { get; set; }
    }

    public class UserDto
    {
        public int Id { get; set; }

        public int RoleId { get; set; }

        public string RoleCode { get; set; } = string.Empty;

        public string RoleName { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string? Email { get; set; }

        public string? Phone { get; set; }

        /// <summary>
        /// Defaults to the literal "Staff", as UpsertUserRequestDto.UserType does.
        /// </summary>
        public string UserType { get; set; } = "Staff";

        /// <summary>
        /// Has no initializer, so it starts false here, whereas UpsertUserRequestDto.IsActive
        /// starts true.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Nullable, so a user with no recorded login can carry null.
        /// </summary>
        public DateTime? LastLoginAt { get; set; }

        public List<int> OutletIds { get; set; } = new();

        public List<string> PermissionCodes { get; set; } = new();
    }

    public class UpsertUserRequestDto
    {
        public int Id { get; set; }

        public int RoleId { get; set; }

        public string UserName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string? Email { get; set; }

        public string? Phone { get; set; }

        public string UserType { get; set; } = "Staff";

        public bool IsActive { get; set; } = true;

        public List<int> OutletIds { get; set; } = new();

        /// <summary>
        /// Optional on update.
        /// </summary>
        public string? Password { get; set; }
    }

    public class ResetUserPasswordRequestDto
    {
        public int UserId { get; set; }

        public string NewPassword { get; set; } = string.Empty;
    }

    public class UpsertRoleRequestDto
    {
        public int Id { get; set; }

        public string RoleCode { get; set; } = string.Empty;

        public string RoleName { get; set; } = string.Empty;

        /// <summary>
        /// Starts true, unlike RoleDto.IsActive, which starts false.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public List<string> PermissionCodes { get; set; } = new();
    }
}

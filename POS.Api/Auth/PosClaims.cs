using System.Security.Claims;
using POS.Shared.Dtos;

namespace POS.Api.Auth;

/// <summary>
/// The claims of a signed-in POS user, in the shape the workspace's authentication state uses:
/// name identifier, name, role (the role code), role_name, user_type, client_tenant_id, one
/// permission claim per permission code and one outlet claim per outlet.
/// </summary>
public static class PosClaims
{
    public const string RoleName = "role_name";
    public const string UserType = "user_type";
    public const string ClientTenantId = "client_tenant_id";
    public const string StaffUserId = "staff_user_id";
    public const string Permission = "permission";
    public const string Outlet = "outlet";

    /// <summary>
    /// Grants every permission, as the session of an owner account carries.
    /// </summary>
    public const string AllPermissions = "*";

    /// <summary>
    /// The role that [Authorize(Roles = ...)] names for super admins.
    /// </summary>
    public const string SuperAdminRole = "SuperAdmin";

    public static ClaimsPrincipal CreatePrincipal(AuthUserDto user, string authenticationType)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.UserId.ToString()),
            new(ClaimTypes.Name, user.DisplayName),
            new(ClaimTypes.Role, user.RoleCode),
            new(RoleName, user.RoleName),
            new(UserType, user.UserType)
        };

        // The tenant and staff claims are added only when the id is present and positive.
        if (user.ClientTenantId is > 0)
        {
            claims.Add(new Claim(ClientTenantId, user.ClientTenantId.Value.ToString()));
        }

        if (user.StaffUserId is > 0)
        {
            claims.Add(new Claim(StaffUserId, user.StaffUserId.Value.ToString()));
        }

        claims.AddRange(user.PermissionCodes.Select(permission => new Claim(Permission, permission)));
        claims.AddRange(user.OutletIds.Select(outlet => new Claim(Outlet, outlet.ToString())));
        var identity = new ClaimsIdentity(claims, authenticationType);
        var principal = new ClaimsPrincipal(identity);
        // Role checks name the super admin role "SuperAdmin", whichever spelling the account's
        // role code uses; the role code stays the first role claim.
        if (IsSuperAdmin(principal) && !principal.IsInRole(SuperAdminRole))
        {
            identity.AddClaim(new Claim(ClaimTypes.Role, SuperAdminRole));
        }

        return principal;
    }

    /// <summary>
    /// The same rule as the login's super admin check: the role code, role name or user type
    /// names a super admin.
    /// </summary>
    public static bool IsSuperAdmin(ClaimsPrincipal user)
    {
        var roleCode = user.FindFirst(ClaimTypes.Role)?.Value;
        return string.Equals(roleCode, "SUPERADMIN", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(roleCode, "SUPER_ADMIN", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(user.FindFirst(RoleName)?.Value, "Super Admin", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(user.FindFirst(UserType)?.Value, "SuperAdmin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An authenticated super admin, or a user holding the code itself or the "*" grant, has the
    /// permission; anonymous callers have none.
    /// </summary>
    public static bool HasPermission(ClaimsPrincipal user, string permissionCode)
    {
        if (user.Identity?.IsAuthenticated != true || string.IsNullOrWhiteSpace(permissionCode))
        {
            return false;
        }

        return IsSuperAdmin(user) || user.FindAll(Permission).Any(claim =>
            claim.Value == AllPermissions ||
            string.Equals(claim.Value, permissionCode, StringComparison.OrdinalIgnoreCase));
    }
}

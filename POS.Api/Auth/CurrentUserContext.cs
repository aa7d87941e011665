using System.Globalization;
using System.Security.Claims;
using POS.Application.Interfaces.Services;

namespace POS.Api.Auth;

/// <summary>
/// The signed-in caller of the current request, read from the claims that the PosSession scheme
/// (or an outlet replay) put on HttpContext.User. Every member reads the current principal, so a
/// principal swapped during the request is seen at once.
/// </summary>
public sealed class CurrentUserContext : ICurrentUserContext
{
    private readonly IHttpContextAccessor _accessor;

    public CurrentUserContext(IHttpContextAccessor accessor)
    {
        _accessor = accessor;
    }

    private ClaimsPrincipal User => _accessor.HttpContext?.User ?? new ClaimsPrincipal(new ClaimsIdentity());

    private bool IsAuthenticated => User.Identity?.IsAuthenticated == true;

    public bool IsSuperAdmin => IsAuthenticated && PosClaims.IsSuperAdmin(User);

    public int? UserId => ReadInt(ClaimTypes.NameIdentifier);

    public int? StaffUserId => ReadInt(PosClaims.StaffUserId);

    public string? RoleCode => IsAuthenticated ? User.FindFirst(ClaimTypes.Role)?.Value : null;

    public string? DisplayName => IsAuthenticated ? User.FindFirst(ClaimTypes.Name)?.Value : null;

    public int? ClientTenantId => ReadInt(PosClaims.ClientTenantId);

    public IReadOnlyList<int> OutletIds => IsAuthenticated
        ? User.FindAll(PosClaims.Outlet)
            .Select(claim => int.TryParse(claim.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList()
        : [];

    public IReadOnlyList<string> PermissionCodes => IsAuthenticated
        ? User.FindAll(PosClaims.Permission).Select(claim => claim.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        : [];

    public bool HasPermission(string permissionCode) => PosClaims.HasPermission(User, permissionCode);

    private int? ReadInt(string claimType)
    {
        if (!IsAuthenticated)
        {
            return null;
        }

        var value = User.FindFirst(claimType)?.Value;
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
    }
}

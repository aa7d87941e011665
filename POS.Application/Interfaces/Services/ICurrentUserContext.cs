/*
 * Describes the current caller: super-admin flag, user or staff identity, role, tenant, allowed
 * outlets and permission codes, with HasPermission for checking a single code.
 */
namespace POS.Application.Interfaces.Services;

public interface ICurrentUserContext
{
    bool IsSuperAdmin { get; }
    int? UserId { get; }
    int? StaffUserId { get; }
    string? RoleCode { get; }
    string? DisplayName { get; }
    int? ClientTenantId { get; }
    IReadOnlyList<int> OutletIds { get; }
    IReadOnlyList<string> PermissionCodes { get; }
    bool HasPermission(string permissionCode);
}

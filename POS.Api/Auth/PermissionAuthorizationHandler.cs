using Microsoft.AspNetCore.Authorization;

namespace POS.Api.Auth;

/// <summary>
/// Grants a permission requirement from the user's permission claims: the code itself, the "*"
/// grant of an owner session, or a super admin. Otherwise the requirement stays unmet and the
/// request is refused with 403.
/// </summary>
public sealed class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        if (PosClaims.HasPermission(context.User, requirement.PermissionCode))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}

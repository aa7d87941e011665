/*
 * Checks how a bearer session becomes the signed-in user and how permission policies are decided.
 * SessionAuthenticationHandler runs against a fake owner-admin service that returns a chosen
 * session user, and its principal is read back through CurrentUserContext;
 * PosClaims.CreatePrincipal builds principals directly for the role and policy tests. The
 * authorization tests wire PermissionPolicyProvider and PermissionAuthorizationHandler into a real
 * IAuthorizationService, so a policy named "permission:" plus a code is resolved and evaluated
 * through the standard authorization path.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using POS.Api.Auth;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Tests.Admin;

namespace POS.Tests.Api;

/// <summary>
/// The request's context for one CurrentUserContext. HttpContextAccessor keeps a single
/// async-local context, so two of them in one test would share the last request.
/// </summary>
internal sealed class RequestAccessor(HttpContext context) : IHttpContextAccessor
{
    public HttpContext? HttpContext { get; set; } = context;
}

public class SessionAuthorizationTests
{
    /// <summary>
    /// AuthenticationHandler needs an options monitor; this one hands back the same default options
    /// for every scheme name and registers no change listener.
    /// </summary>
    private sealed class SchemeOptions : IOptionsMonitor<AuthenticationSchemeOptions>
    {
        public AuthenticationSchemeOptions CurrentValue { get; } = new();
        public AuthenticationSchemeOptions Get(string? name) => CurrentValue;
        public IDisposable? OnChange(Action<AuthenticationSchemeOptions, string?> listener) => null;
    }

    /// <summary>
    /// Two outlets and two lower-case permission codes, so tests can check outlet order and
    /// case-insensitive permission matching.
    /// </summary>
    private static readonly AuthUserDto Cashier = new()
    {
        UserId = 41, StaffUserId = 41, ClientTenantId = 7, UserName = "9000000001", DisplayName = "Asha",
        RoleCode = "CASHIER", RoleName = "Cashier", UserType = "Staff",
        OutletIds = [3, 5], PermissionCodes = ["pos.bill.create", "grn.receive"]
    };

    /// <summary>
    /// Returns the handler's result together with the fake, so a test can check whether the session
    /// lookup ran and with which token.
    /// </summary>
    private static async Task<(AuthenticateResult Result, Fake<IOwnerAdminService> Sessions)> AuthenticateAsync(
        string? authorization, AuthUserDto? sessionUser)
    {
        var sessions = Fake<IOwnerAdminService>.Create();
        sessions.On[nameof(IOwnerAdminService.GetSessionUserAsync)] = _ => sessionUser;
        var context = new DefaultHttpContext { RequestServices = new ServiceCollection().BuildServiceProvider() };
        if (authorization is not null) context.Request.Headers.Authorization = authorization;
        var handler = new SessionAuthenticationHandler(new SchemeOptions(), NullLoggerFactory.Instance, UrlEncoder.Default, sessions.Object);
        // InitializeAsync binds the scheme and the request context to the handler and has to run
        // before AuthenticateAsync.
        await handler.InitializeAsync(new AuthenticationScheme(SessionAuthenticationHandler.SchemeName, null, typeof(SessionAuthenticationHandler)), context);
        return (await handler.AuthenticateAsync(), sessions);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Basic dXNlcjpwYXNz")]
    [InlineData("Bearer   ")]
    public async Task A_request_without_a_bearer_session_is_anonymous_and_never_looked_up(string? authorization)
    {
        // A missing header, another scheme, or Bearer followed only by spaces gives None rather
        // than a failure, and the session service is never called.
        var (result, sessions) = await AuthenticateAsync(authorization, Cashier);

        Assert.True(result.None);
        Assert.Empty(sessions.Calls);
    }

    [Fact]
    public async Task An_unknown_revoked_or_expired_session_fails_authentication()
    {
        // usp_Auth_GetSessionUser returns no user for a token whose session is unknown, revoked
        // or past ExpiresAt.
        var (result, sessions) = await AuthenticateAsync("Bearer expired-token", null);

        // A bearer token with no session user is a failure, not None; the lookup still runs once
        // and receives the token without the Bearer prefix.
        Assert.False(result.Succeeded);
        Assert.NotNull(result.Failure);
        Assert.Equal("expired-token", Assert.Single(sessions.CallsTo(nameof(IOwnerAdminService.GetSessionUserAsync)))[0]);
    }

    [Fact]
    public async Task A_valid_session_becomes_the_current_user_with_its_tenant_outlets_and_permissions()
    {
        // Extra spaces around the token still authenticate. The claims carry staff id, tenant,
        // role code, display name and outlets in their given order, and HasPermission matches
        // "GRN.RECEIVE" against the stored lower-case code.
        var (result, _) = await AuthenticateAsync("Bearer  live-token ", Cashier);

        Assert.True(result.Succeeded);
        var user = new CurrentUserContext(new RequestAccessor(new DefaultHttpContext { User = result.Principal! }));
        Assert.Equal(41, user.UserId);
        Assert.Equal(41, user.StaffUserId);
        Assert.Equal(7, user.ClientTenantId);
        Assert.Equal("CASHIER", user.RoleCode);
        Assert.Equal("Asha", user.DisplayName);
        Assert.Equal(new[] { 3, 5 }, user.OutletIds.ToArray());
        Assert.False(user.IsSuperAdmin);
        Assert.True(user.HasPermission("GRN.RECEIVE"));
        Assert.False(user.HasPermission("subscription.manage"));
    }

    [Fact]
    public void Without_a_signed_in_user_the_current_user_has_no_identity_or_permissions()
    {
        // A context with no principal gives null ids, no outlets and no permissions instead of
        // throwing.
        var user = new CurrentUserContext(new RequestAccessor(new DefaultHttpContext()));

        Assert.Null(user.UserId);
        Assert.Null(user.ClientTenantId);
        Assert.Empty(user.OutletIds);
        Assert.False(user.IsSuperAdmin);
        Assert.False(user.HasPermission("pos.bill.create"));
    }

    /// <summary>
    /// Every principal here is user 1 in tenant 7, with the role code reused as the role name.
    /// </summary>
    private static ClaimsPrincipal Signed(string roleCode, string userType, params string[] permissions) =>
        PosClaims.CreatePrincipal(new AuthUserDto
        {
            UserId = 1, ClientTenantId = 7, DisplayName = "User", RoleCode = roleCode, RoleName = roleCode,
            UserType = userType, PermissionCodes = [.. permissions]
        }, SessionAuthenticationHandler.SchemeName);

    /// <summary>
    /// The wildcard "*" and the SuperAdmin role each pass without holding grn.receive; an identity
    /// built with no authentication type is unauthenticated and refused.
    /// </summary>
    public static TheoryData<string, ClaimsPrincipal, bool> PermissionCases => new()
    {
        { "holds the code", Signed("CASHIER", "Staff", "pos.bill.create", "grn.receive"), true },
        { "owner session grant", Signed("OWNER", "Owner", "*"), true },
        { "super admin", Signed("SuperAdmin", "SuperAdmin"), true },
        { "other permissions only", Signed("CASHIER", "Staff", "pos.bill.create"), false },
        { "anonymous", new ClaimsPrincipal(new ClaimsIdentity()), false },
    };

    [Theory]
    [MemberData(nameof(PermissionCases))]
    public async Task A_permission_policy_is_granted_only_by_the_users_permissions(string _, ClaimsPrincipal user, bool allowed)
    {
        // The services are joined as Program.cs joins them.
        var services = new ServiceCollection().AddLogging().AddAuthorization()
            .AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>()
            .AddSingleton<IAuthorizationHandler, PermissionAuthorizationHandler>()
            .BuildServiceProvider();
        var authorization = services.GetRequiredService<IAuthorizationService>();

        // The text after "permission:" is the code the user must hold, here grn.receive.
        var result = await authorization.AuthorizeAsync(user, null, "permission:grn.receive");

        Assert.Equal(allowed, result.Succeeded);
    }

    [Fact]
    public void A_super_admin_holds_the_SuperAdmin_role_whatever_the_role_code_spelling()
    {
        // Role code SUPER_ADMIN with user type Platform still yields the SuperAdmin role claim
        // while RoleCode keeps the spelling given; an owner with the wildcard grant is not in that
        // role.
        var superAdmin = Signed("SUPER_ADMIN", "Platform");
        var owner = Signed("OWNER", "Owner", "*");

        Assert.True(superAdmin.IsInRole("SuperAdmin"));
        Assert.Equal("SUPER_ADMIN", new CurrentUserContext(new RequestAccessor(new DefaultHttpContext { User = superAdmin })).RoleCode);
        Assert.False(owner.IsInRole("SuperAdmin"));
    }

    [Fact]
    public async Task Policies_other_than_permission_policies_come_from_the_standard_provider()
    {
        var options = Options.Create(new AuthorizationOptions());
        options.Value.AddPolicy("owners", policy => policy.RequireRole("OWNER"));
        // Names without the permission prefix, and the prefix with an empty code, fall through to
        // policies registered in AuthorizationOptions, so an unregistered name yields null.
        var provider = new PermissionPolicyProvider(options);

        Assert.NotNull(await provider.GetPolicyAsync("owners"));
        Assert.Null(await provider.GetPolicyAsync("unknown"));
        Assert.Null(await provider.GetPolicyAsync("permission:"));
    }
}

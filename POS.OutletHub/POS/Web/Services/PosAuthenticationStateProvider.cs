/*
 * Turns the signed-in user of one browser tab into a ClaimsPrincipal for Blazor authorization. It
 * looks for the user first in its own cache, then in the shared AuthSessionState, and last in
 * protected session storage, after deleting the local-storage keys. NotifyUserChanged, called by
 * ClientAuthService, sets both caches and raises the authentication-state change. Any failure
 * while reading storage yields an anonymous user.
 */
using POS.Shared.Dtos;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using System.Security.Claims;

namespace POS.Web.Services;

public class PosAuthenticationStateProvider : AuthenticationStateProvider
{
    private readonly ProtectedLocalStorage _localStorage;
    private readonly ProtectedSessionStorage _sessionStorage;
    private readonly AuthSessionState _sessionState;
    private const string UserKey = "pos.session.user";
    private const string TokenKey = "pos.session.token";
    /// <summary>
    /// This cache is filled by the first successful lookup or by NotifyUserChanged. A cached null
    /// does not stop later storage reads.
    /// </summary>
    private AuthUserDto? _currentUser;

    public PosAuthenticationStateProvider(
        ProtectedLocalStorage localStorage,
        ProtectedSessionStorage sessionStorage,
        AuthSessionState sessionState)
    {
        _localStorage = localStorage;
        _sessionStorage = sessionStorage;
        _sessionState = sessionState;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        try
        {
            if (_currentUser is not null)
            {
                return new AuthenticationState(ToPrincipal(_currentUser));
            }

            // The user is adopted from the shared state, which is set by ClientAuthService after
            // login or a storage read.
            if (_sessionState.CurrentUser is not null)
            {
                _currentUser = _sessionState.CurrentUser;
                return new AuthenticationState(ToPrincipal(_currentUser));
            }

            // Clear any legacy browser-profile session and read only this browser tab.
            await _localStorage.DeleteAsync(UserKey);
            await _localStorage.DeleteAsync(TokenKey);
            // The token is loaded into the shared state as well, so ClientAuthService can use it
            // without reading storage again.
            var stored = await _sessionStorage.GetAsync<AuthUserDto>(UserKey);
            var token = await _sessionStorage.GetAsync<string>(TokenKey);
            _sessionState.SessionToken = token.Success ? token.Value : null;
            _currentUser = stored.Success ? stored.Value : null;
            _sessionState.CurrentUser = _currentUser;

            return new AuthenticationState(ToPrincipal(_currentUser));
        }
        catch
        {
            // When storage access throws, the caches are not updated, so the next call tries
            // storage again.
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }
    }

    /// <summary>
    /// Passing null signs the tab out in both caches and announces an anonymous principal.
    /// </summary>
    public void NotifyUserChanged(AuthUserDto? user)
    {
        _currentUser = user;
        _sessionState.CurrentUser = user;
        NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(ToPrincipal(user))));
    }

    private static ClaimsPrincipal ToPrincipal(AuthUserDto? user)
    {
        // An identity with no authentication type is not authenticated. Only the "PosSession"
        // identity below reports IsAuthenticated as true.
        if (user is null)
        {
            return new ClaimsPrincipal(new ClaimsIdentity());
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.UserId.ToString()),
            new(ClaimTypes.Name, user.DisplayName),
            new(ClaimTypes.Role, user.RoleCode),
            new("role_name", user.RoleName),
            new("user_type", user.UserType)
        };

        // The pattern skips both null and values of zero or less.
        if (user.ClientTenantId is > 0)
        {
            claims.Add(new Claim("client_tenant_id", user.ClientTenantId.Value.ToString()));
        }

        // One claim is added per entry. For example, outlets 3 and 7 give two "outlet" claims, "3"
        // and "7".
        claims.AddRange(user.PermissionCodes.Select(permission => new Claim("permission", permission)));
        claims.AddRange(user.OutletIds.Select(outlet => new Claim("outlet", outlet.ToString())));

        return new ClaimsPrincipal(new ClaimsIdentity(claims, "PosSession"));
    }
}

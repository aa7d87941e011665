/*
 * Manages one browser tab's sign-in session. The token and user live in a shared AuthSessionState,
 * are stored in protected session storage and are pushed to PosAuthenticationStateProvider through
 * NotifyAuthChanged. LoginAsync writes a session; LogoutAsync and any 401 from MeAsync clear it;
 * GetCurrentUserAsync and RevalidateAsync check it against MeAsync. A session epoch, raised by
 * login and logout, lets reads still in flight notice a newer session and stop. Each verified or
 * signed-out change updates SessionStatus and raises SessionChanged.
 */
using System.Net.Http;
using POS.Shared.Dtos;
using POS.Shared.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

namespace POS.Web.Services;

/// <summary>
/// This holder is shared with PosAuthenticationStateProvider, so both read the same token and user.
/// </summary>
public class AuthSessionState
{
    public string? SessionToken { get; set; }
    public AuthUserDto? CurrentUser { get; set; }
}

public class ClientAuthService : IClientAuthService
{
    private readonly ProtectedLocalStorage _localStorage;
    private readonly ProtectedSessionStorage _sessionStorage;
    private readonly AuthApiClient _authApiClient;
    private readonly AuthenticationStateProvider _authenticationStateProvider;
    private readonly AuthSessionState _sessionState;
    private readonly IOutletConnectivityService _connectivity;
    private const string TokenKey = "pos.session.token";
    private const string UserKey = "pos.session.user";
    /// <summary>
    /// Reads capture this counter before awaiting. For example, GetCurrentUserAsync captures 3,
    /// LoginAsync runs meanwhile and raises it to 4, so the read returns the current state and does
    /// not write its stale result.
    /// </summary>
    private int _sessionEpoch;

    public ClientAuthService(
        ProtectedLocalStorage localStorage,
        ProtectedSessionStorage sessionStorage,
        AuthApiClient authApiClient,
        AuthenticationStateProvider authenticationStateProvider,
        AuthSessionState sessionState,
        IOutletConnectivityService connectivity)
    {
        _localStorage = localStorage;
        _sessionStorage = sessionStorage;
        _authApiClient = authApiClient;
        _authenticationStateProvider = authenticationStateProvider;
        _sessionState = sessionState;
        _connectivity = connectivity;
        SessionStatus = new ClientSessionStatusDto();
    }

    public event Action? SessionChanged;
    public ClientSessionStatusDto SessionStatus { get; }

    public async Task<AuthUserDto?> GetCurrentUserAsync()
    {
        var epoch = _sessionEpoch;

        // When both the user and the token are in memory, the method returns at once with no
        // storage read or network call.
        if (_sessionState.CurrentUser is not null && !string.IsNullOrWhiteSpace(_sessionState.SessionToken))
        {
            return _sessionState.CurrentUser;
        }

        var storedUser = await GetStoredUserAsync();
        var storedToken = await GetStoredTokenAsync();
        if (epoch != _sessionEpoch)
        {
            return _sessionState.CurrentUser;
        }

        // A failed storage read keeps the existing in-memory value instead of clearing it.
        _sessionState.SessionToken = storedToken.Success ? storedToken.Value : _sessionState.SessionToken;
        _sessionState.CurrentUser = storedUser.Success ? storedUser.Value : _sessionState.CurrentUser;
        if (storedUser.Success && storedUser.Value is not null)
        {
            NotifyAuthChanged(storedUser.Value);
        }

        // Background reconciliation only. Never let connectivity uncertainty clear an
        // existing session; a stale cache may be displayed until a definitive 401.
        if (string.IsNullOrWhiteSpace(_sessionState.SessionToken))
        {
            return storedUser.Success ? storedUser.Value : null;
        }

        try
        {
            // MeAsync is the server check of the token. The result depends on its outcome:
            // success, a 401, or anything else, which keeps the stored user.
            var me = await _authApiClient.MeAsync(_sessionState.SessionToken);
            if (epoch != _sessionEpoch)
            {
                return _sessionState.CurrentUser;
            }

            if (me.IsSuccess)
            {
                var liveUser = me.Data;
                // A user counts as valid only when UserId is above zero. Success with a null user
                // or an id of zero falls through to the 401 check.
                if (liveUser is not null && liveUser.UserId > 0)
                {
                    // The refreshed user is written back to storage, so a reload of the tab sees
                    // the latest details.
                    await _sessionStorage.SetAsync(UserKey, liveUser);
                    _sessionState.CurrentUser = liveUser;
                    NotifyAuthChanged(liveUser);
                    SetVerifiedSession();
                    return liveUser;
                }
            }

            if (IsUnauthorized(me))
            {
                await ClearStoredSessionAsync();
                return null;
            }

            // Forbidden or transport error keeps the last known identity for now;
            // callers can still decide feature availability without losing the UI session.
        }
        catch
        {
        }

        // This is reached after a forbidden response, another error or an exception. The stored
        // user is announced again and kept.
        if (storedUser.Success && storedUser.Value is not null)
        {
            NotifyAuthChanged(storedUser.Value);
        }

        return storedUser.Success ? storedUser.Value : null;
    }

    public async Task<string?> GetSessionTokenAsync()
    {
        // A token read from storage here is returned but not copied into the shared state.
        if (!string.IsNullOrWhiteSpace(_sessionState.SessionToken))
        {
            return _sessionState.SessionToken;
        }

        var storedToken = await GetStoredTokenAsync();
        return storedToken.Success ? storedToken.Value : null;
    }

    public async Task<LoginResultDto> LoginAsync(LoginRequestDto request)
    {
        // Raising the epoch before the first await makes any earlier read that is still running
        // discard its result.
        _sessionEpoch++;
        // These fields are always overwritten, whatever the caller sent. DeviceName defaults only
        // when it is blank.
        request.AppCode = "WEB";
        request.Platform = "Web browser";
        request.DeviceName = string.IsNullOrWhiteSpace(request.DeviceName)
            ? "Web browser"
            : request.DeviceName;

        var response = await _authApiClient.LoginAsync(request);
        // A null Data becomes a failed result that carries the API error message, or "Login
        // failed." when there is none.
        var login = response.Data ?? new LoginResultDto
        {
            IsSuccess = false,
            Message = response.ErrorMessage ?? "Login failed."
        };

        // The login is treated as failed unless it succeeded and has both a token and a user.
        // Nothing is stored in that case.
        if (!login.IsSuccess || string.IsNullOrWhiteSpace(login.SessionToken) || login.User is null)
        {
            return login;
        }

        // Delete any browser-profile session before writing the verified session.
        await _localStorage.DeleteAsync(TokenKey);
        await _localStorage.DeleteAsync(UserKey);
        // The session is written only to session storage, so it is scoped to this tab.
        await _sessionStorage.SetAsync(TokenKey, login.SessionToken);
        await _sessionStorage.SetAsync(UserKey, login.User);
        _sessionState.SessionToken = login.SessionToken;
        _sessionState.CurrentUser = login.User;
        NotifyAuthChanged(login.User);
        // The login expiry is recorded as the offline-access expiry.
        SetVerifiedSession(login.ExpiresAt);
        return login;
    }

    public async Task RevalidateAsync(CancellationToken cancellationToken = default)
    {
        var epoch = _sessionEpoch;
        if (string.IsNullOrWhiteSpace(_sessionState.SessionToken))
        {
            return;
        }

        var me = await _authApiClient.MeAsync(_sessionState.SessionToken, cancellationToken);
        // A login or logout during MeAsync makes this result stale, so it is dropped.
        if (epoch != _sessionEpoch)
        {
            return;
        }

        if (me.IsSuccess && me.Data is { UserId: > 0 } liveUser)
        {
            _sessionState.CurrentUser = liveUser;
            await _sessionStorage.SetAsync(UserKey, liveUser);
            NotifyAuthChanged(liveUser);
            SetVerifiedSession();
        }
        else if (IsUnauthorized(me))
        {
            // Only an unauthorized result clears the session. Other failures leave it untouched.
            await ClearStoredSessionAsync();
        }
    }

    public async Task LogoutAsync()
    {
        _sessionEpoch++;
        var token = _sessionState.SessionToken;
        // Local state is cleared before the server call, so the user is signed out even if that
        // call fails.
        await ClearStoredSessionAsync();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            if (!string.IsNullOrWhiteSpace(token))
            {
                // WaitAsync also caps the wait at three seconds if the client ignores the token.
                // Exceptions other than cancellation and HTTP errors still propagate after the
                // local clear.
                await _authApiClient.LogoutAsync(token, timeout.Token).WaitAsync(timeout.Token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException)
        {
            // Logout cannot be held hostage by a slow or dead LAN. Local data is
            // cleared immediately.
        }
    }

    private async Task ClearStoredSessionAsync()
    {
        // The keys are deleted from both local and session storage.
        await _localStorage.DeleteAsync(TokenKey);
        await _localStorage.DeleteAsync(UserKey);
        await _sessionStorage.DeleteAsync(TokenKey);
        await _sessionStorage.DeleteAsync(UserKey);
        _sessionState.SessionToken = null;
        _sessionState.CurrentUser = null;
        NotifyAuthChanged(null);
        SetSessionStatus("SignedOut", false, "Signed out.");
    }

    private static bool IsUnauthorized<T>(ApiResult<T> result)
        => string.Equals(result.ErrorTitle, "Unauthorized", StringComparison.OrdinalIgnoreCase)
           || result.ErrorMessage?.Contains("401", StringComparison.OrdinalIgnoreCase) == true
           || result.ErrorMessage?.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) == true;

    private async Task<ProtectedBrowserStorageResult<AuthUserDto>> GetStoredUserAsync()
    {
        return await _sessionStorage.GetAsync<AuthUserDto>(UserKey);
    }

    private async Task<ProtectedBrowserStorageResult<string>> GetStoredTokenAsync()
    {
        return await _sessionStorage.GetAsync<string>(TokenKey);
    }

    private void NotifyAuthChanged(AuthUserDto? user)
    {
        // Notification happens only when the registered provider is
        // PosAuthenticationStateProvider; otherwise nothing is sent.
        if (_authenticationStateProvider is PosAuthenticationStateProvider posProvider)
        {
            posProvider.NotifyUserChanged(user);
        }
    }

    private void SetSessionStatus(
        string mode,
        bool authenticated,
        string message,
        DateTime? expiresAt = null)
    {
        SessionStatus.Mode = mode;
        SessionStatus.IsAuthenticated = authenticated;
        SessionStatus.Message = message;
        // The validation time is stamped only for an authenticated status and is null after
        // sign-out.
        SessionStatus.LastValidatedAtUtc = authenticated ? DateTime.UtcNow : null;
        // A call without an expiry, as from RevalidateAsync, resets this value to null.
        SessionStatus.OfflineAccessExpiresAtUtc = expiresAt;
        SessionChanged?.Invoke();
    }

    private void SetVerifiedSession(DateTime? expiresAt = null)
    {
        // Only the "LanOnly" mode is reported as hub-authenticated. Any other mode is reported as
        // cloud-authenticated.
        var hubMode = _connectivity.Profile.Mode == "LanOnly";
        SetSessionStatus(
            hubMode ? "HubAuthenticated" : "CloudAuthenticated",
            true,
            hubMode ? "Outlet Hub session verified." : "Cloud session verified.",
            expiresAt);
    }
}

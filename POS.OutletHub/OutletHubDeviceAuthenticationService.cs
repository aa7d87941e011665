using POS.Api.Auth;
using POS.Shared.Dtos;

namespace POS.OutletHub;

/// <summary>
/// Resolves a user identity for device-authenticated requests by validating the device
/// credentials against the local device store and returning the asserted user.
/// </summary>
public sealed class OutletHubDeviceAuthenticationService : ILocalDeviceAuthenticationService
{
    /// <summary>
    /// The device store is injected and shared.
    /// </summary>
    private readonly OutletHubDeviceStore _deviceStore;

    public OutletHubDeviceAuthenticationService(OutletHubDeviceStore deviceStore)
    {
        _deviceStore = deviceStore;
    }

    /// <summary>
    /// Returns null when the store rejects the device or the asserted user; every check, including
    /// the optional staffUserId, is done by the device store, not here.
    /// </summary>
    public Task<AuthUserDto?> AuthenticateAsync(
        string deviceId,
        string deviceToken,
        int userId,
        string userType,
        int? staffUserId,
        CancellationToken cancellationToken = default)
    {
        return _deviceStore.AuthenticateDeviceUserAsync(deviceId, deviceToken, userId, userType, staffUserId, cancellationToken);
    }
}

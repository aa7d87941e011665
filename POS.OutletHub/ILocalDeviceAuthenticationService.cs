using POS.Shared.Dtos;

namespace POS.OutletHub;

/// <summary>
/// Resolves the user asserted by a paired LAN device, or null when the device or the user is not
/// accepted.
/// </summary>
public interface ILocalDeviceAuthenticationService
{
    Task<AuthUserDto?> AuthenticateAsync(
        string deviceId,
        string deviceToken,
        int userId,
        string userType,
        int? staffUserId,
        CancellationToken cancellationToken = default);
}

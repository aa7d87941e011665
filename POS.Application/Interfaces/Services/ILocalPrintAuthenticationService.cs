/*
 * Resolves a token string to an authenticated user, or to null.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface ILocalPrintAuthenticationService
{
    Task<AuthUserDto?> AuthenticateAsync(string token, CancellationToken ct);
}

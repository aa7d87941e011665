using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Services;

namespace POS.Api.Auth;

/// <summary>
/// The PosSession scheme: authenticates the bearer session token that login issues. The token is
/// resolved through the owner admin service (dbo.usp_Auth_GetSessionUser), which only returns a
/// user for an unrevoked, unexpired session of an active account. A local print token (ZPB1.) is
/// resolved by the print authentication service where the host registers one.
/// </summary>
public sealed class SessionAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "PosSession";
    private const string PrintTokenPrefix = "ZPB1.";

    private readonly IOwnerAdminService _service;

    public SessionAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IOwnerAdminService service)
        : base(options, logger, encoder)
    {
        _service = service;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var authorization = Request.Headers.Authorization.ToString();
        // Requests without a bearer token are anonymous; endpoints that need a user answer 401.
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        var token = authorization["Bearer ".Length..].Trim();
        if (token.Length == 0)
        {
            return AuthenticateResult.NoResult();
        }

        var printAuthentication = token.StartsWith(PrintTokenPrefix, StringComparison.Ordinal)
            ? Context.RequestServices.GetService<ILocalPrintAuthenticationService>()
            : null;
        var user = printAuthentication is not null
            ? await printAuthentication.AuthenticateAsync(token, Context.RequestAborted)
            : await _service.GetSessionUserAsync(token, Context.RequestAborted);
        if (user is null)
        {
            return AuthenticateResult.Fail("The session is invalid or has expired. Sign in again.");
        }

        var principal = PosClaims.CreatePrincipal(user, Scheme.Name);
        return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }
}

/*
 * Issues login sessions and reports the current session user. Two gates sit on top of the
 * credential check: a platform maintenance mode that lets only super-admin accounts through, and
 * an SMS one-time code step whenever the SMS service says the user needs one. LoginAsync has
 * already created a session by the time either gate runs, so a gate that refuses the login logs
 * that session out before responding. Me and Logout take the bearer token from the Authorization
 * header and pass it to the same service.
 */
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Messaging;
using POS.Api;
using POS.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace POS.Api.Controllers;

[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    private readonly IOwnerAdminService _service;
    private readonly PlatformMaintenanceService _maintenanceService;
    private readonly SmsLoginService _smsLogin;
    private readonly IPosDatabaseEnvironment _databaseEnvironment;

    public AuthController(
        IOwnerAdminService service,
        PlatformMaintenanceService maintenanceService,
        SmsLoginService smsLogin,
        IPosDatabaseEnvironment databaseEnvironment)
    {
        _service = service;
        _maintenanceService = maintenanceService;
        _smsLogin = smsLogin;
        _databaseEnvironment = databaseEnvironment;
    }

    [AllowAnonymous]
    [HttpPost("login")]
    public async Task<IActionResult> Login(LoginRequestDto request, CancellationToken cancellationToken)
    {
        var result = await _service.LoginAsync(request, cancellationToken);
        // The environment name is set on the user even when login fails, because the failed result
        // is itself sent back as the 401 body.
        if (result.User is not null)
        {
            result.User.RuntimeEnvironment = _databaseEnvironment.Name;
        }

        if (!result.IsSuccess)
        {
            return Unauthorized(result);
        }

        var maintenance = await _maintenanceService.GetStatusAsync(cancellationToken);
        // Maintenance blocks every successful login except a super admin's, and the session just
        // issued is logged out first so its token cannot be used.
        if (maintenance.IsActive && !IsSuperAdmin(result.User))
        {
            if (!string.IsNullOrWhiteSpace(result.SessionToken))
            {
                await _service.LogoutAsync(result.SessionToken, cancellationToken);
            }

            return StatusCode(StatusCodes.Status503ServiceUnavailable, new ProblemDetails
            {
                Status = StatusCodes.Status503ServiceUnavailable,
                Title = "ZippiBill maintenance in progress",
                Detail = $"{maintenance.Message} Only Super Admin recovery access is available.",
                Instance = Request.Path
            });
        }

        // The SMS step needs two round trips. The first request has no challenge id, so the
        // session is dropped, BeginAsync starts a challenge and its id is returned with a 401. The
        // client then sends that id with the code, and a verified code returns the original login
        // result.
        if (result.User is not null && await _smsLogin.RequiredAsync(result.User, cancellationToken))
        {
            try
            {
                // A missing code is passed as an empty string, so VerifyAsync always receives a
                // non-null code.
                if (request.SmsChallengeId is Guid challengeId &&
                    await _smsLogin.VerifyAsync(challengeId, request.SmsOtpCode ?? string.Empty, result.User, cancellationToken))
                    return Ok(result);
                await _service.LogoutAsync(result.SessionToken, cancellationToken);
                // After a wrong or expired code the request's own challenge id is sent back, so
                // BeginAsync runs only when the request carried no id.
                var nextChallengeId = request.SmsChallengeId ?? await _smsLogin.BeginAsync(result.User, cancellationToken);
                return Unauthorized(new LoginResultDto
                {
                    RequiresSmsCode = true,
                    SmsChallengeId = nextChallengeId,
                    Message = request.SmsChallengeId is null
                        ? "Enter the verification code sent to your registered mobile number."
                        : "The login code is invalid or expired."
                });
            }
            catch
            {
                // If verifying or starting a challenge throws, the session is logged out before
                // the exception is rethrown.
                await _service.LogoutAsync(result.SessionToken, cancellationToken);
                throw;
            }
        }

        return Ok(result);
    }

    [Authorize]
    [HttpGet("me")]
    public async Task<IActionResult> Me(CancellationToken cancellationToken)
    {
        var token = ReadBearerToken();
        var user = await _service.GetSessionUserAsync(token, cancellationToken);
        if (user is not null)
        {
            user.RuntimeEnvironment = _databaseEnvironment.Name;
        }

        return user is null ? Unauthorized() : Ok(user);
    }

    [Authorize]
    [HttpPost("logout")]
    public async Task<IActionResult> Logout(CancellationToken cancellationToken)
    {
        await _service.LogoutAsync(ReadBearerToken(), cancellationToken);
        return NoContent();
    }

    private string ReadBearerToken()
    {
        var authorization = Request.Headers.Authorization.ToString();
        // A missing header or a scheme other than Bearer gives an empty string; "bearer  abc "
        // gives "abc", because the prefix match ignores case and the rest is trimmed.
        return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization["Bearer ".Length..].Trim()
            : string.Empty;
    }

    private static bool IsSuperAdmin(AuthUserDto? user)
    {
        // Any one of these four role or type spellings, compared without regard to case, counts as
        // super admin, and a null user never does.
        return user is not null && (
            string.Equals(user.RoleCode, "SUPERADMIN", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(user.RoleCode, "SUPER_ADMIN", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(user.RoleName, "Super Admin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(user.UserType, "SuperAdmin", StringComparison.OrdinalIgnoreCase));
    }
}

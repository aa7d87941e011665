/*
 * Exercises three parts of the API request pipeline by hand, without a running host: the exception
 * filter that turns known exceptions into problem responses, the tenant entitlement middleware's
 * skip and cancellation rules, and the platform maintenance service's guard checks. Each test
 * builds a bare DefaultHttpContext through the Throw or Request helpers, calls the component
 * directly, then inspects the context or the thrown exception. Null is passed where a database
 * would go, so a test passes only if the code returns or throws before touching it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using POS.Api;
using POS.Api.Auth;
using POS.Api.Filters;
using POS.Api.Middleware;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Tests.Api;

public class ApiPipelineTests
{
    /// <summary>
    /// Wraps the exception in an ExceptionContext for a request to /api/invoices with an empty
    /// filter list; the path is set so tests can check that the problem's Instance echoes it.
    /// </summary>
    private static ExceptionContext Throw(Exception exception)
    {
        var http = new DefaultHttpContext();
        http.Request.Path = "/api/invoices";
        return new ExceptionContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), [])
        {
            Exception = exception
        };
    }

    [Theory]
    [InlineData(typeof(InvalidOperationException), 400, "invalid_operation", "Request could not be completed")]
    [InlineData(typeof(UnauthorizedAccessException), 403, "forbidden", "You are not allowed to do that")]
    public void Known_exceptions_become_problem_responses(Type type, int status, string code, string title)
    {
        // Both exception types have a message-only constructor, so the same text reaches the
        // filter in each case and must come back unchanged as the problem's Detail.
        var context = Throw((Exception)Activator.CreateInstance(type, "Stock is locked.")!);

        new ApiExceptionFilter().OnException(context);

        Assert.True(context.ExceptionHandled);
        var result = Assert.IsType<ObjectResult>(context.Result);
        var problem = Assert.IsType<ProblemDetails>(result.Value);
        Assert.Equal(status, result.StatusCode);
        Assert.Equal(title, problem.Title);
        Assert.Equal("Stock is locked.", problem.Detail);
        Assert.Equal("/api/invoices", problem.Instance);
        Assert.Equal(code, problem.Extensions["code"]);
        Assert.Equal(true, problem.Extensions["isValidationMessage"]);
    }

    [Fact]
    public void A_business_rule_uses_its_own_title_and_falls_back_to_its_message()
    {
        // The two-argument constructor carries a title that becomes the problem Title; with only a
        // message, the message is used as the Title instead, and the status is 400 either way.
        var titled = Throw(new BusinessRuleException("Close the shift first.", "Shift still open"));
        var untitled = Throw(new BusinessRuleException("Close the shift first."));

        new ApiExceptionFilter().OnException(titled);
        new ApiExceptionFilter().OnException(untitled);

        Assert.Equal("Shift still open", ((ProblemDetails)((ObjectResult)titled.Result!).Value!).Title);
        Assert.Equal("Close the shift first.", ((ProblemDetails)((ObjectResult)untitled.Result!).Value!).Title);
        Assert.Equal(400, ((ObjectResult)untitled.Result!).StatusCode);
    }

    [Fact]
    public void Other_exceptions_are_left_to_the_rest_of_the_pipeline()
    {
        // KeyNotFoundException is not among the mapped types, so the filter leaves
        // ExceptionHandled false and sets no Result, leaving the response to later handlers.
        var context = Throw(new KeyNotFoundException("Demo request not found."));

        new ApiExceptionFilter().OnException(context);

        Assert.False(context.ExceptionHandled);
        Assert.Null(context.Result);
    }

    /// <summary>
    /// Gives each request its own context and a CurrentUserContext bound to it through
    /// RequestAccessor; a null user leaves the principal unauthenticated, any other user becomes
    /// claims under the session scheme.
    /// </summary>
    private static (DefaultHttpContext Http, CurrentUserContext User) Request(string method, string path, AuthUserDto? user)
    {
        var http = new DefaultHttpContext();
        http.Request.Method = method;
        http.Request.Path = path;
        if (user is not null) http.User = PosClaims.CreatePrincipal(user, SessionAuthenticationHandler.SchemeName);
        return (http, new CurrentUserContext(new RequestAccessor(http)));
    }

    /// <summary>
    /// Expression-bodied, so every use gets a fresh owner of tenant 7 with outlet 3 and the
    /// wildcard permission.
    /// </summary>
    private static AuthUserDto TenantOwner => new()
    {
        UserId = 9, ClientTenantId = 7, DisplayName = "Owner", RoleCode = "OWNER", RoleName = "Owner",
        UserType = "Owner", OutletIds = [3], PermissionCodes = ["*"]
    };

    /// <summary>
    /// The first value is only a label the test ignores. The super admin still carries tenant 7 and
    /// the no-tenant owner has no ClientTenantId; the last three put a tenant owner on checkout and
    /// auth paths.
    /// </summary>
    public static TheoryData<string, string, string, AuthUserDto?> UncheckedRequests => new()
    {
        { "anonymous", "POST", "/api/invoices", null },
        { "super admin", "POST", "/api/invoices", new AuthUserDto { UserId = 1, RoleCode = "SuperAdmin", UserType = "SuperAdmin", ClientTenantId = 7 } },
        { "no tenant", "POST", "/api/invoices", new AuthUserDto { UserId = 2, RoleCode = "OWNER", UserType = "Owner" } },
        { "renewal", "POST", "/api/subscriptions/checkout", TenantOwner },
        { "session lookup", "GET", "/api/auth/me", TenantOwner },
        { "sign out", "POST", "/api/auth/logout", TenantOwner },
    };

    /// <summary>
    /// These requests reach the next middleware without an entitlement lookup, so no database is
    /// given; a lookup would fail the test.
    /// </summary>
    [Theory]
    [MemberData(nameof(UncheckedRequests))]
    public async Task Entitlement_checks_skip_anonymous_platform_and_recovery_requests(string _, string method, string path, AuthUserDto? user)
    {
        var (http, currentUser) = Request(method, path, user);
        var reached = false;
        // The next delegate only records that it ran; the 200 check then shows the middleware
        // wrote no status of its own, since 200 is a fresh DefaultHttpContext's default.
        var middleware = new TenantEntitlementMiddleware(_ => { reached = true; return Task.CompletedTask; });

        await middleware.InvokeAsync(http, currentUser, null!);

        Assert.True(reached);
        Assert.Equal(StatusCodes.Status200OK, http.Response.StatusCode);
    }

    [Fact]
    public async Task Only_a_cancellation_caused_by_the_client_aborting_is_swallowed()
    {
        var (aborted, user) = Request("GET", "/api/invoices", null);
        using var abort = new CancellationTokenSource();
        // Both requests are anonymous, so next runs and throws for each; because this token is
        // already cancelled the middleware swallows the exception here, while the live request's
        // token never fires and the exception is rethrown.
        abort.Cancel();
        aborted.RequestAborted = abort.Token;
        var (live, liveUser) = Request("GET", "/api/invoices", null);
        var middleware = new TenantEntitlementMiddleware(_ => throw new OperationCanceledException());

        await middleware.InvokeAsync(aborted, user, null!);
        await Assert.ThrowsAsync<OperationCanceledException>(() => middleware.InvokeAsync(live, liveUser, null!));
    }

    [Fact]
    public async Task Only_a_super_admin_may_change_maintenance_and_an_active_window_needs_a_message()
    {
        // Both rules are checked before the setting row is read, so no database is given.
        var (_, tenantOwner) = Request("PUT", "/api/platform/maintenance", TenantOwner);
        // This super admin has no tenant. The owner is refused with UnauthorizedAccessException,
        // and a whitespace-only message counts as missing even for a super admin.
        var (_, superAdmin) = Request("PUT", "/api/platform/maintenance",
            new AuthUserDto { UserId = 1, RoleCode = "SuperAdmin", RoleName = "Super Admin", UserType = "SuperAdmin" });

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new PlatformMaintenanceService(null!, tenantOwner).SaveAsync(new PlatformMaintenanceUpdateDto { IsActive = true, Message = "Upgrading." }));
        var missing = await Assert.ThrowsAsync<BusinessRuleException>(() =>
            new PlatformMaintenanceService(null!, superAdmin).SaveAsync(new PlatformMaintenanceUpdateDto { IsActive = true, Message = "   " }));
        Assert.Equal("Maintenance message required", missing.Title);
    }
}

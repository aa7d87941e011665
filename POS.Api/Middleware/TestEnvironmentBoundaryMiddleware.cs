/*
 * In the test database environment, marks every response with a test header and no-cache headers,
 * and answers with 503 and a JSON explanation while test use is disabled in options. Outside test,
 * requests pass straight through.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using POS.Infrastructure.Data;

namespace POS.Api.Middleware;

public sealed class TestEnvironmentBoundaryMiddleware
{
    private readonly RequestDelegate _next;
    public TestEnvironmentBoundaryMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(
        HttpContext context,
        IPosDatabaseEnvironment databaseEnvironment,
        IOptions<TestDatabaseOptions> options)
    {
        if (!databaseEnvironment.IsTest)
        {
            await _next(context);
            return;
        }

        // Headers are set before the enabled check so the paused 503 response carries them too.
        context.Response.Headers["X-ZippiBill-Environment"] = "Test";
        context.Response.Headers.CacheControl = "no-store, no-cache";
        context.Response.Headers.Pragma = "no-cache";

        if (!options.Value.Enabled)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsJsonAsync(new
            {
                title = "Test workspace is paused",
                detail = "A ZippiBill administrator must enable Test before this workspace can be used.",
                environment = "Test"
            });
            // Returning here ends the request without calling the next middleware.
            return;
        }

        _ = databaseEnvironment.ConnectionString;
        await _next(context);
    }
}

/*
 * Turns selected exceptions from MVC actions into ProblemDetails responses with a status code, a
 * user-facing title and detail, and a machine-readable code in the extensions. The switch picks
 * the response shape from the exception type and, for SqlException, from its error number.
 * Anything unmatched yields null, and the filter then leaves the exception unhandled so it
 * continues up the pipeline. Matched problems also get the request path as Instance.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;
using POS.Shared.Exceptions;

namespace POS.Api.Filters;

public sealed class ApiExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        var exception = context.Exception;

        // Arms are tried in order and the first match wins. Numbers 51061 and 51893 share one arm,
        // but the when clause admits 51893 only when its message contains the busy-synchronization
        // text, case-insensitively; a 51893 with any other text falls through to null.
        ProblemDetails? problem = exception switch
        {
            BusinessRuleException ex => BuildProblem(StatusCodes.Status400BadRequest, ex.Title ?? ex.Message, ex.Message, "business_rule"),
            InvalidOperationException ex => BuildProblem(StatusCodes.Status400BadRequest, "Request could not be completed", ex.Message, "invalid_operation"),
            UnauthorizedAccessException ex => BuildProblem(StatusCodes.Status403Forbidden, "You are not allowed to do that", ex.Message, "forbidden"),
            SqlException { Number: 51000 } ex => BuildProblem(StatusCodes.Status409Conflict, "Subscription limit reached", ex.Message, "subscription_capacity"),
            SqlException { Number: 51425 } ex => BuildProblem(StatusCodes.Status409Conflict, "Jobsheet confirmation is still pending", "The original jobsheet request is still finishing. Keep the saved request and retry it shortly.", "jobsheet_confirmation_pending"),
            SqlException { Number: 51061 or 51893 } ex when ex.Number == 51061 || ex.Message.Contains("Local outlet synchronization is busy", StringComparison.OrdinalIgnoreCase)
                => BuildProblem(StatusCodes.Status409Conflict, "Outlet synchronization is applying changes", "Keep the saved request and retry shortly. ZippiBill did not discard or duplicate this transaction.", "outlet_sync_busy"),
            SqlException { Number: -2 } ex => BuildProblem(StatusCodes.Status503ServiceUnavailable, "Outlet database is busy", "The request timed out before confirmation. Keep its saved operation and retry it; do not enter the transaction again.", "database_timeout"),
            _ => null
        };

        if (problem is null)
        {
            return;
        }

        problem.Instance = context.HttpContext.Request.Path;
        context.Result = new ObjectResult(problem)
        {
            StatusCode = problem.Status
        };
        // Marking the exception handled stops MVC from rethrowing it, so the ObjectResult is what
        // the client receives.
        context.ExceptionHandled = true;
    }

    private static ProblemDetails BuildProblem(int statusCode, string title, string detail, string code)
    {
        var problem = new ProblemDetails
        {
            Status = statusCode,
            Title = title,
            Detail = detail
        };
        problem.Extensions["code"] = code;
        // Every problem built here carries isValidationMessage = true, whatever its status.
        problem.Extensions["isValidationMessage"] = true;
        return problem;
    }
}

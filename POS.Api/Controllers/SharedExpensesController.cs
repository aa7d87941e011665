/*
 * Serves shared-expense listing, correction history and correction requests for a client tenant
 * named in the query string. The controller requires an authenticated user. Each action builds a
 * fresh SharedExpenseCoordinator from the request's PosDbContext and current user, and returns the
 * coordinator's result with 200. The ResponseCache attribute marks every response as not to be
 * stored.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/shared-expenses")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class SharedExpensesController(
    PosDbContext db,
    ICurrentUserContext user) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> Expenses(
        [FromQuery] int clientTenantId,
        CancellationToken ct) =>
        Ok(await new SharedExpenseCoordinator(db, user).ExpensesAsync(clientTenantId, ct));

    [HttpGet("corrections")]
    public async Task<IActionResult> History(
        [FromQuery] int clientTenantId,
        CancellationToken ct) =>
        Ok(await new SharedExpenseCoordinator(db, user).HistoryAsync(clientTenantId, ct));

    /// <summary>
    /// clientTenantId comes from the query string, while the correction itself is bound from the
    /// request body.
    /// </summary>
    [HttpPost("corrections")]
    public async Task<IActionResult> Correct(
        [FromQuery] int clientTenantId,
        SharedExpenseCorrectionRequest request,
        CancellationToken ct) =>
        Ok(await new SharedExpenseCoordinator(db, user)
            .RequestAsync(clientTenantId, request, ct));
}

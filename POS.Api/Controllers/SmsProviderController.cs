/*
 * Lets SuperAdmin users read and replace the SMS provider configuration through
 * SmsProviderSettingsService. Saving returns 204 No Content.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;

namespace POS.Api.Controllers;

[Authorize(Roles = "SuperAdmin")]
[ApiController,Route("api/sms/provider")]
public sealed class SmsProviderController:ControllerBase
{
 private readonly SmsProviderSettingsService _provider;
 public SmsProviderController(SmsProviderSettingsService provider)=>_provider=provider;
 [HttpGet] public async Task<IActionResult> Get(CancellationToken ct)=>Ok(await _provider.GetAsync(ct));
 [HttpPut] public async Task<IActionResult> Save(SmsProviderConfigDto settings,CancellationToken ct){await _provider.SaveAsync(settings,ct);return NoContent();}
}

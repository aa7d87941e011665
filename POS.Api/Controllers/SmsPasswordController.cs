/*
 * Serves anonymous account recovery over SMS. The class-level "sms-auth" limiter applies to all
 * three actions. They report whether SMS recovery is available, request a code, and reset the
 * password, each delegating to SmsPasswordService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using POS.Infrastructure.Messaging;

namespace POS.Api.Controllers;

[ApiController,AllowAnonymous,Route("api/account-recovery"),EnableRateLimiting("sms-auth")]
public sealed class SmsPasswordController:ControllerBase
{
 private readonly SmsPasswordService _service;public SmsPasswordController(SmsPasswordService service)=>_service=service;
 /// <summary>
 /// The service's result is wrapped in an object with a single smsAvailable property.
 /// </summary>
 [HttpGet("availability")] public async Task<IActionResult> Availability(CancellationToken ct)=>Ok(new{smsAvailable=await _service.AvailableAsync(ct)});
 [HttpPost("request")] public async Task<IActionResult> RequestCode(POS.Shared.Dtos.SmsOtpRequestDto request,CancellationToken ct)=>Ok(await _service.RequestAsync(request,ct));
 /// <summary>
 /// After the reset call completes, a fixed confirmation message is returned in place of any
 /// service result.
 /// </summary>
 [HttpPost("reset")] public async Task<IActionResult> Reset(POS.Shared.Dtos.SmsPasswordResetDto request,CancellationToken ct){await _service.ResetAsync(request,ct);return Ok(new{message="Password changed. Please sign in again."});}
}

/*
 * Accepts SMS delivery receipt webhooks without user authentication, so each action checks its
 * caller itself before storing the receipt through SmsReceipts.AcceptAsync on the PosDbContext.
 * The MSG91 route checks a shared secret header before it reads the body. The generic route must
 * read the body first because its signature is checked over the body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using POS.Infrastructure.Data;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;
using System.Text;
using System.Text.Json;

namespace POS.Api.Controllers;

[ApiController,AllowAnonymous,Route("api/sms/receipts")]
public sealed class SmsReceiptsController:ControllerBase
{
 private readonly PosDbContext _db;private readonly IOptions<SmsOptions> _options;
 public SmsReceiptsController(PosDbContext db,IOptions<SmsOptions> options){_db=db;_options=options;}
 [HttpPost("msg91"),RequestSizeLimit(16*1024)]
 public async Task<IActionResult> ReceiveMsg91(CancellationToken ct)
 {
  // The configured MSG91 webhook secret is compared with a request header, and a mismatch returns
  // 401 before any body is read.
  if(!Msg91SmsReceipts.Authenticate(_options.Value.Msg91WebhookSecret,Request.Headers["X-Galdano-Msg91-Secret"].ToString()))return Unauthorized();
  // leaveOpen is true, so disposing the reader leaves the request body stream open. Encoding
  // detection is off and the buffer is 1024 characters.
  using var reader=new StreamReader(Request.Body,Encoding.UTF8,false,1024,true);var body=await reader.ReadToEndAsync(ct);
  // As a second guard beside RequestSizeLimit, the decoded text is capped at 16*1024 = 16384
  // characters.
  if(body.Length>16*1024)return BadRequest();
  // Parse can return null, and then nothing is stored yet the sender still gets 200.
  try{var receipt=Msg91SmsReceipts.Parse(body);if(receipt is not null)await SmsReceipts.AcceptAsync(_db,receipt,ct);}
  catch(JsonException){return BadRequest(new{message="Invalid MSG91 report JSON."});}
  catch(InvalidOperationException ex){return BadRequest(new{message=ex.Message});}
  return Ok();
 }
 [HttpPost,RequestSizeLimit(16*1024)]
 public async Task<IActionResult> Receive(CancellationToken ct)
 {
  using var reader=new StreamReader(Request.Body,Encoding.UTF8,false,1024,true);var body=await reader.ReadToEndAsync(ct);
  if(body.Length>16*1024)return BadRequest();
  // The signature check takes the timestamp header, the raw body, the signature header and the
  // current UTC time, so its outcome can depend on the clock.
  if(!SmsReceipts.VerifySignature(_options.Value.ReceiptSigningSecret,Request.Headers["X-Galdano-Sms-Timestamp"].ToString(),body,Request.Headers["X-Galdano-Sms-Signature"].ToString(),DateTimeOffset.UtcNow))return Unauthorized();
  // Web defaults match property names case-insensitively and in camel case, and malformed JSON
  // gives 400.
  SmsReceiptDto? receipt;try{receipt=JsonSerializer.Deserialize<SmsReceiptDto>(body,new JsonSerializerOptions(JsonSerializerDefaults.Web));}catch(JsonException){return BadRequest();}
  // A body of the JSON literal null deserializes to null and is rejected here.
  if(receipt is null)return BadRequest();
  try{await SmsReceipts.AcceptAsync(_db,receipt,ct);}catch(InvalidOperationException ex){return BadRequest(new{message=ex.Message});}
  return Ok();
 }
}

/*
 * Runs the SMS code step of login. RequiredAsync decides whether a user needs it, BeginAsync
 * creates a challenge and queues the code, and VerifyAsync checks the code the user sends back.
 * BeginAsync and VerifyAsync are linked by a dbo.SmsOtpChallenges row keyed by the returned Guid.
 * That row holds only a hash of the code, while the readable code travels protected in a
 * dbo.SmsOutbox row. Both methods run in serializable transactions with update locks, so
 * concurrent requests for the same user wait on the challenge rows.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using POS.Infrastructure.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using POS.Shared.Dtos;
namespace POS.Infrastructure.Messaging;
public sealed class SmsLoginService(PosDbContext db, IOptions<SmsOptions> options, ISmsTransport transport, IDataProtectionProvider protection)
{
 /// <summary>
 /// The conditions are checked left to right, so the database is only queried when the setting is
 /// on and the tenant id is positive. A null tenant counts as 0 and fails the check.
 /// </summary>
 public async Task<bool> RequiredAsync(AuthUserDto user, CancellationToken ct) => options.Value.RequireLoginOtp
  && user.ClientTenantId.GetValueOrDefault() > 0
  && await SmsAccess.MessageAllowedAsync(db,user.ClientTenantId!.Value,null,"ZB_LOGIN_OTP",ct);
 public async Task<Guid> BeginAsync(AuthUserDto user,CancellationToken ct)
 {
  if(!await SmsAccess.MessageAllowedAsync(db,user.ClientTenantId.GetValueOrDefault(),null,"ZB_LOGIN_OTP",ct))
   throw new InvalidOperationException("SMS verification is disabled for this client or subscription.");
  if(!transport.IsAvailable || !await SmsRouting.ReadyAsync(db,transport,"ZB_LOGIN_OTP",ct))
   throw new InvalidOperationException("Login verification is not configured. Contact your account administrator.");
  // An owner (StaffUserId null) uses the tenant's contact phone, and staff use their own number.
  // Anything other than exactly one active row leads to the error below.
  var raw = user.StaffUserId is null
   ? await db.Database.SqlQuery<string>($"SELECT ContactPhone Value FROM dbo.ClientTenants WHERE OwnerAuthUserId={user.UserId} AND Id={user.ClientTenantId} AND IsActive=1").ToListAsync(ct)
   : await db.Database.SqlQuery<string>($"SELECT PhoneNumber Value FROM dbo.StaffUsers WHERE Id={user.StaffUserId} AND ClientTenantId={user.ClientTenantId} AND IsActive=1").ToListAsync(ct);
  // SmsValues.Phone returns "" for numbers it rejects, so an empty result covers both a missing
  // row and an unusable number.
  var phone=raw.Count==1?SmsValues.Phone(raw[0]):""; if(phone.Length==0) throw new InvalidOperationException("Your account needs a valid registered mobile number. Contact your administrator.");
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  int? authId=user.StaffUserId is null?user.UserId:null;
  // UPDLOCK and HOLDLOCK inside the serializable transaction keep the counted range locked, so two
  // simultaneous requests cannot both see zero and both insert. A null id parameter never equals
  // anything in SQL, so only the user's own id column matches.
  var recent=await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SmsOtpChallenges WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId={user.ClientTenantId} AND Purpose='Login' AND (AuthUserId={authId} OR StaffUserId={user.StaffUserId}) AND CreatedAt>DATEADD(minute,-1,SYSUTCDATETIME())").FirstAsync(ct);
  if(recent>0) throw new InvalidOperationException("Please wait one minute before requesting another login code.");
  // GetInt32's upper bound is exclusive, so codes run from 100000 to 999999 and always have the
  // six digits VerifyAsync requires.
  var id=Guid.NewGuid(); var code=RandomNumberGenerator.GetInt32(100000,1000000).ToString(); var hash=SmsPasswordService.HashCode(id,code);
  var payload=protection.CreateProtector("Galdano.SmsPayload.v1").Protect(JsonSerializer.Serialize(new[]{code}));
  // Earlier unconsumed login challenges are marked consumed first, so only the newest code can
  // verify. The challenge row and the outbox row both expire after five minutes.
  await db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE dbo.SmsOtpChallenges SET ConsumedAt=SYSUTCDATETIME() WHERE ClientTenantId={user.ClientTenantId} AND Purpose='Login'
 AND (AuthUserId={authId} OR StaffUserId={user.StaffUserId}) AND ConsumedAt IS NULL;
INSERT dbo.SmsOtpChallenges(Id,ClientTenantId,AuthUserId,StaffUserId,Purpose,Recipient,CodeHash,ExpiresAt)
VALUES({id},{user.ClientTenantId},{authId},{user.StaffUserId},'Login',{phone},{hash},DATEADD(minute,5,SYSUTCDATETIME()));
INSERT dbo.SmsOutbox(ClientTenantId,TemplateCode,Recipient,EventKey,SecretPayload,ExpiresAt)
VALUES({user.ClientTenantId},'ZB_LOGIN_OTP',{phone},{"login:"+id.ToString("N")},{payload},DATEADD(minute,5,SYSUTCDATETIME()));
""",ct);
  await tx.CommitAsync(ct); return id;
 }
 public async Task<bool> VerifyAsync(Guid id,string code,AuthUserDto user,CancellationToken ct)
 {
  if(!await SmsAccess.MessageAllowedAsync(db,user.ClientTenantId.GetValueOrDefault(),null,"ZB_LOGIN_OTP",ct)) return false;
  if(code.Length!=6 || !code.All(char.IsAsciiDigit)) return false;
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  int? authId=user.StaffUserId is null?user.UserId:null;
  // Five used attempts, expiry, consumption or a different user each hide the row. The list is
  // then empty and the result is false.
  var hashes=await db.Database.SqlQuery<byte[]>($"SELECT CodeHash Value FROM dbo.SmsOtpChallenges WITH(UPDLOCK,HOLDLOCK) WHERE Id={id} AND Purpose='Login' AND ClientTenantId={user.ClientTenantId} AND (AuthUserId={authId} OR StaffUserId={user.StaffUserId}) AND Attempts<5 AND ConsumedAt IS NULL AND ExpiresAt>SYSUTCDATETIME()").ToListAsync(ct);
  var valid=hashes.Count==1 && CryptographicOperations.FixedTimeEquals(hashes[0],SmsPasswordService.HashCode(id,code));
  // Every check against a live row counts as an attempt. A match also consumes the row, so the
  // code cannot be reused. {valid} is sent as a bit parameter, hence the comparison with 1.
  if(hashes.Count==1) await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOtpChallenges SET Attempts=Attempts+1,ConsumedAt=CASE WHEN {valid}=1 THEN SYSUTCDATETIME() ELSE NULL END WHERE Id={id}",ct);
  await tx.CommitAsync(ct); return valid;
 }
}

/*
 * Handles password recovery by SMS. RequestAsync finds the single account matching a user name and
 * queues a reset code, and ResetAsync checks that code against the stored hash and sets the new
 * password. The two calls are linked only by the challenge id that RequestAsync returns, which the
 * caller sends back with the code. SmsLoginService uses HashCode as well, so both flows store
 * codes the same way. Each database step runs in a serializable transaction with update locks on
 * the challenge rows.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using POS.Infrastructure.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using POS.Shared.Dtos;
namespace POS.Infrastructure.Messaging;
public sealed class SmsPasswordService(PosDbContext db,IDataProtectionProvider protection,ISmsTransport transport)
{
 public async Task<bool> AvailableAsync(CancellationToken ct)
  => transport.IsAvailable && await SmsRouting.ReadyAsync(db,transport,"ZB_PASSWORD_RESET_OTP",ct);

 /// <summary>
 /// Mixes the challenge id into the hash as 32 hex digits, then ":", then the code. The same six
 /// digits therefore hash differently under a different challenge.
 /// </summary>
 public static byte[] HashCode(Guid id,string code) => SHA256.HashData(Encoding.UTF8.GetBytes($"{id:N}:{code}"));

 public async Task<SmsOtpChallengeDto> RequestAsync(SmsOtpRequestDto request,CancellationToken ct)
 {
  if(!await AvailableAsync(ct)) throw new InvalidOperationException("SMS password recovery is not available yet. Please contact your account administrator.");
  if(request.Purpose!="PasswordReset"||string.IsNullOrWhiteSpace(request.UserName)||request.UserName.Length>120)throw new InvalidOperationException("Enter your account user name.");
  // Every early return below yields this same object with a fresh id. The response looks the same
  // whether or not an account matched or a code was sent.
  var id=Guid.NewGuid();var result=new SmsOtpChallengeDto{ChallengeId=id};
  // Owners are matched by user name and must have role OWNER in any letter case. Staff are matched
  // by phone number or email.
  var eligible=await db.Database.SqlQueryRaw<RecoveryAccount>("""
SELECT a.Id AuthUserId,CAST(NULL AS int) StaffUserId,c.Id ClientTenantId,c.ContactPhone Recipient
FROM dbo.AuthUsers a JOIN dbo.ClientTenants c ON c.OwnerAuthUserId=a.Id
WHERE a.UserName=@UserName AND a.IsActive=1 AND c.IsActive=1 AND UPPER(a.RoleCode)='OWNER'
UNION ALL
SELECT CAST(NULL AS int) AuthUserId,s.Id StaffUserId,s.ClientTenantId,s.PhoneNumber Recipient
FROM dbo.StaffUsers s JOIN dbo.ClientTenants c ON c.Id=s.ClientTenantId
WHERE (s.PhoneNumber=@UserName OR s.Email=@UserName) AND s.IsActive=1 AND c.IsActive=1
""",new SqlParameter("@UserName",request.UserName.Trim())).ToListAsync(ct);
  // Zero matches, or several (for example an owner of two active tenants), send nothing.
  if(eligible.Count!=1)return result;
  var account=eligible[0];
  if(!await SmsAccess.MessageAllowedAsync(db,account.ClientTenantId,null,"ZB_PASSWORD_RESET_OTP",ct))return result;
  var recipient=SmsValues.Phone(account.Recipient);if(recipient.Length==0)return result;
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // There is no Purpose filter, so any challenge for this user in the last five minutes, including
  // a login one, blocks a new reset code. The missing id is sent as DBNull, which matches no row.
  var recent=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) Value FROM dbo.SmsOtpChallenges WITH(UPDLOCK,HOLDLOCK)
WHERE ClientTenantId=@Tenant AND (AuthUserId=@Auth OR StaffUserId=@Staff)
AND CreatedAt>DATEADD(minute,-5,SYSUTCDATETIME())
""",new SqlParameter("@Tenant",account.ClientTenantId),new SqlParameter("@Auth",(object?)account.AuthUserId??DBNull.Value),new SqlParameter("@Staff",(object?)account.StaffUserId??DBNull.Value)).FirstAsync(ct);
  // Commits and returns the id without inserting a challenge. A later ResetAsync with this id
  // finds no row and fails.
  if(recent>0){await tx.CommitAsync(ct);return result;}
  var code=RandomNumberGenerator.GetInt32(100000,1000000).ToString();var hash=HashCode(id,code);
  var payload=protection.CreateProtector("Galdano.SmsPayload.v1").Protect(JsonSerializer.Serialize(new[]{code}));
  // The challenge keeps only the hash, and the outbox row carries the protected code. Both expire
  // after five minutes.
  await db.Database.ExecuteSqlInterpolatedAsync($"""
INSERT dbo.SmsOtpChallenges(Id,ClientTenantId,AuthUserId,StaffUserId,Purpose,Recipient,CodeHash,ExpiresAt)
VALUES({id},{account.ClientTenantId},{account.AuthUserId},{account.StaffUserId},'PasswordReset',{recipient},{hash},DATEADD(minute,5,SYSUTCDATETIME()));
INSERT dbo.SmsOutbox(ClientTenantId,TemplateCode,Recipient,EventKey,SecretPayload,ExpiresAt)
VALUES({account.ClientTenantId},'ZB_PASSWORD_RESET_OTP',{recipient},{"password-reset:"+id.ToString("N")},{payload},DATEADD(minute,5,SYSUTCDATETIME()));
""",ct);
  await tx.CommitAsync(ct);return result;
 }

 public async Task ResetAsync(SmsPasswordResetDto request,CancellationToken ct)
 {
  // Accepts lengths 8 to 120 and rejects passwords that are only whitespace.
  if(request.Password.Length<8||request.Password.Length>120||string.IsNullOrWhiteSpace(request.Password))throw new InvalidOperationException("Choose a password with 8 to 120 characters.");
  if(request.Password!=request.Password.Trim())throw new InvalidOperationException("The password must not start or end with spaces.");
  if(request.Code.Length!=6||!request.Code.All(char.IsAsciiDigit))throw new InvalidOperationException("Enter the six-digit code.");
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // Only an unexpired, unconsumed PasswordReset challenge with fewer than five attempts is
  // returned.
  var rows=await db.Database.SqlQueryRaw<RecoveryChallenge>("""
SELECT Id,AuthUserId,StaffUserId,ClientTenantId,Recipient,CodeHash FROM dbo.SmsOtpChallenges WITH(UPDLOCK,HOLDLOCK)
WHERE Id=@Id AND Purpose='PasswordReset' AND ConsumedAt IS NULL AND ExpiresAt>SYSUTCDATETIME() AND Attempts<5
""",new SqlParameter("@Id",request.ChallengeId)).ToListAsync(ct);
  var challenge=rows.SingleOrDefault();
  // The tenant is checked only when a challenge exists. An unknown id falls through to the generic
  // error below.
  if(challenge is not null&&!await SmsAccess.MessageAllowedAsync(db,challenge.ClientTenantId,null,"ZB_PASSWORD_RESET_OTP",ct))throw new InvalidOperationException("SMS recovery is disabled. Contact your account administrator.");
  if(challenge is null||!CryptographicOperations.FixedTimeEquals(challenge.CodeHash,HashCode(request.ChallengeId,request.Code)))
  {
   // The attempt is committed before throwing. Otherwise disposing the transaction would roll back
   // the increment, and failed guesses would never reach the five-attempt limit.
   await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.SmsOtpChallenges SET Attempts=Attempts+1 WHERE Id={request.ChallengeId} AND Attempts<5 AND ConsumedAt IS NULL",ct);
   await tx.CommitAsync(ct);
   throw new InvalidOperationException("The code is invalid or expired. Request a new code after the cooldown.");
  }
  // Because one id parameter is null, at most one UNION branch can match the user's current active
  // phone.
  var current=await db.Database.SqlQueryRaw<string>("""
SELECT c.ContactPhone Value FROM dbo.ClientTenants c WHERE c.Id=@Tenant AND c.OwnerAuthUserId=@Auth AND c.IsActive=1
UNION ALL SELECT s.PhoneNumber Value FROM dbo.StaffUsers s WHERE s.Id=@Staff AND s.ClientTenantId=@Tenant AND s.IsActive=1
""",new SqlParameter("@Tenant",challenge.ClientTenantId),new SqlParameter("@Auth",(object?)challenge.AuthUserId??DBNull.Value),new SqlParameter("@Staff",(object?)challenge.StaffUserId??DBNull.Value)).ToListAsync(ct);
  // Recipient was stored already normalized, so the current number is normalized the same way
  // before comparing.
  if(current.Count!=1||SmsValues.Phone(current[0])!=challenge.Recipient)throw new InvalidOperationException("The registered mobile number changed. Request a new verification code.");
  // Both updates always run, and the one whose id parameter is null matches nothing. updated is
  // the total rows changed, so 0 means the account or tenant is no longer active.
  var updated=await db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE a SET PasswordHash=HASHBYTES('SHA2_256',CONVERT(varbinary(max),{request.Password})),UpdatedAt=SYSUTCDATETIME()
FROM dbo.AuthUsers a JOIN dbo.ClientTenants c ON c.OwnerAuthUserId=a.Id
WHERE a.Id={challenge.AuthUserId} AND c.Id={challenge.ClientTenantId} AND a.IsActive=1 AND c.IsActive=1;
UPDATE s SET PasswordHash=HASHBYTES('SHA2_256',CONVERT(varbinary(max),{request.Password}))
FROM dbo.StaffUsers s JOIN dbo.ClientTenants c ON c.Id=s.ClientTenantId
WHERE s.Id={challenge.StaffUserId} AND c.Id={challenge.ClientTenantId} AND s.IsActive=1 AND c.IsActive=1;
""",ct);
  if(updated==0)throw new InvalidOperationException("This account is no longer available for password recovery.");
  // On success, every open challenge for this user (any purpose) is consumed and every unrevoked
  // session is revoked, all in the same transaction as the password change.
  await db.Database.ExecuteSqlInterpolatedAsync($"""
UPDATE dbo.SmsOtpChallenges SET ConsumedAt=SYSUTCDATETIME()
WHERE ClientTenantId={challenge.ClientTenantId} AND (AuthUserId={challenge.AuthUserId} OR StaffUserId={challenge.StaffUserId}) AND ConsumedAt IS NULL;
UPDATE dbo.AuthSessions SET RevokedAt=SYSUTCDATETIME()
WHERE (AuthUserId={challenge.AuthUserId} OR StaffUserId={challenge.StaffUserId}) AND RevokedAt IS NULL;
""",ct);
  await tx.CommitAsync(ct);
 }

 /// <summary>
 /// Row shape for the eligibility query. Column aliases must match these property names.
 /// </summary>
 private sealed class RecoveryAccount
 {
  public int? AuthUserId { get; set; }
  public int? StaffUserId { get; set; }
  public int ClientTenantId { get; set; }
  public string Recipient { get; set; } = "";
 }

 /// <summary>
 /// Row shape for the challenge lookup in ResetAsync, with CodeHash compared in constant time.
 /// </summary>
 private sealed class RecoveryChallenge
 {
  public Guid Id { get; set; }
  public int? AuthUserId { get; set; }
  public int? StaffUserId { get; set; }
  public int ClientTenantId { get; set; }
  public string Recipient { get; set; } = "";
  public byte[] CodeHash { get; set; } = [];
 }
}

/*
 * Chooses the SMS transport, lets the superadmin store the provider connection and
 * per-notification message routes, runs periodic clean-up of SMS data, and checks and applies
 * delivery receipts. The provider connection is a single row with Id=1. Routes are keyed by
 * provider and notification code. The API key is stored only in data-protected form. Settings are
 * saved inside a serializable transaction and the cached row is cleared afterwards. Receipts feed
 * the outbox through ReconcileAsync, and maintenance later scrubs outbox rows and removes receipts
 * once no active outbox row refers to them.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Services; using System.Text.Json; using POS.Infrastructure.Data;
using POS.Shared.Dtos;using POS.Shared.Utilities;
namespace POS.Infrastructure.Messaging;public sealed record SmsProviderRegistration(string Code,Func<IServiceProvider,ISmsTransport> Create)
{public static ISmsTransport Resolve(IServiceProvider services,string? selectedProvider=null){var options=services.GetRequiredService<IOptions<SmsOptions>>();
 // The local-inbox option overrides everything, and an explicit selectedProvider overrides the
 // configured Provider.
 var code=options.Value.UseLocalInbox?"LocalInbox":(selectedProvider??options.Value.Provider);
 if(string.Equals(code,"Disabled",StringComparison.OrdinalIgnoreCase))return new UnconfiguredSmsTransport();
 if(string.Equals(code,"LocalInbox",StringComparison.OrdinalIgnoreCase))return new LocalSmsTransport(services.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>(),options);
 // Codes match case-insensitively, so zero registrations or two registrations for the same code
 // both end in the exception below.
 var matches=services.GetServices<SmsProviderRegistration>().Where(x=>x.Code.Equals(code,StringComparison.OrdinalIgnoreCase)).ToList();
 if(matches.Count!=1)throw new InvalidOperationException("The configured SMS provider must have exactly one registered adapter.");
 return matches[0].Create(services);}}
/// <summary>
/// Every public method calls RequireAdmin first. The connection row is cached per instance in
/// _runtime.
/// </summary>
public sealed class SmsProviderSettingsService(PosDbContext db,ICurrentUserContext user,IDataProtectionProvider protection,IOptions<SmsOptions> options,IEnumerable<SmsProviderRegistration>? registrations=null)
{List<string> SupportedProviders=>(registrations?.Select(x=>x.Code)??["MSG91"]).Distinct().Order().ToList();
 /// <summary>
 /// The purpose string separates these payloads from other protectors, and keys stored under one
 /// purpose cannot be unprotected under another.
 /// </summary>
 IDataProtector Protector=>protection.CreateProtector("Galdano.SmsProviderCredentials.v1");SmsProviderConnectionRow? _runtime;
 /// <summary>
 /// A missing row yields a default row with the default provider, delivery disabled and an empty
 /// key.
 /// </summary>
 internal SmsProviderConnectionRow Runtime()=>_runtime??=db.Database.SqlQueryRaw<SmsProviderConnectionRow>("SELECT Provider,Enabled,ProtectedApiKey FROM dbo.SmsProviderConnection WHERE Id=1").SingleOrDefault()??new();
/// <summary>
/// An empty stored key returns an empty string without calling Unprotect.
/// </summary>
internal string ApiKey()=>Runtime().ProtectedApiKey is {Length:>0} protectedKey?Protector.Unprotect(protectedKey):"";
void RequireAdmin(){if(!user.IsSuperAdmin)throw new UnauthorizedAccessException("Only the superadmin can manage the SMS provider.");}
 /// <summary>
 /// The DTO reports only whether a key exists (HasApiKey), never the key itself.
 /// </summary>
 public async Task<SmsProviderConfigDto> GetAsync(CancellationToken ct){RequireAdmin();var connection=Runtime();
 // Only routes for the current provider are read, so switching provider shows that provider's own
 // route set.
 var saved=await db.Database.SqlQuery<SmsProviderRouteRow>($"SELECT Code,ProviderTemplateId,VariableNamesJson,Enabled FROM dbo.SmsProviderRoutes WHERE Provider={connection.Provider}").ToListAsync(ct);
 return new SmsProviderConfigDto{AvailableProviders=SupportedProviders,Provider=connection.Provider,Enabled=connection.Enabled,HasApiKey=!string.IsNullOrEmpty(connection.ProtectedApiKey),LocalOverride=options.Value.UseLocalInbox||options.Value.Provider.Equals("LocalInbox",StringComparison.OrdinalIgnoreCase),
 Routes=SmsTemplateCatalog.All.Select(d=>{var sr=saved.FirstOrDefault(r=>r.Code==d.Code);return new SmsProviderRouteDto{Code=d.Code,ProviderTemplateId=sr?.ProviderTemplateId??"",Enabled=sr?.Enabled??false,VariableNames=sr is null?d.Variables.Select((_,i)=>$"VAR{i+1}").ToArray():JsonSerializer.Deserialize<string[]>(sr.VariableNamesJson)??[]};}).ToList()};}
 public async Task SaveAsync(SmsProviderConfigDto request,CancellationToken ct)
 {RequireAdmin();if(!SupportedProviders.Contains(request.Provider))throw new InvalidOperationException("Choose a supported SMS provider.");
 // An empty key is allowed and means keep the stored key (see the protectedKey choice below). A
 // non-empty key must be at most 512 ASCII letters or digits.
 if(request.ApiKey.Length>512||request.ApiKey.Any(c=>!char.IsAsciiLetterOrDigit(c)))throw new InvalidOperationException("Enter a valid MSG91 authentication key.");
 // Fewer routes than the catalog is accepted, and routes left out keep their stored values. More
 // routes than the catalog, or duplicate codes, are rejected.
 if(request.Routes.Count>SmsTemplateCatalog.All.Count||request.Routes.Select(x=>x.Code).Distinct().Count()!=request.Routes.Count)throw new InvalidOperationException("Invalid message routes.");
 foreach(var route in request.Routes)
 {var d=SmsTemplateCatalog.All.FirstOrDefault(x=>x.Code==route.Code)??throw new InvalidOperationException("Unknown notification.");route.ProviderTemplateId=route.ProviderTemplateId.Trim();
  // A blank template id is accepted only while the route is disabled.
  if(route.ProviderTemplateId.Length>80||!route.ProviderTemplateId.All(char.IsAsciiLetterOrDigit)||(route.Enabled&&route.ProviderTemplateId.Length==0))throw new InvalidOperationException("Enter the MSG91 template/flow reference before enabling this route.");
  // Names must be 1–40 letters, digits or underscores, with one name per catalog variable and no
  // case-insensitive duplicates. The names mobiles and CRQID are refused.
  if(route.VariableNames.Length!=d.Variables.Length||route.VariableNames.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=route.VariableNames.Length||route.VariableNames.Any(n=>string.IsNullOrEmpty(n)||n.Length>40||!n.All(c=>char.IsAsciiLetterOrDigit(c)||c=='_')||n.Equals("mobiles",StringComparison.OrdinalIgnoreCase)||n.Equals("CRQID",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Provide one distinct MSG91 variable name for each notification value.");}
  // Serializable isolation with UPDLOCK,HOLDLOCK on the read below makes concurrent saves run one
  // after another.
  await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var existing=(await db.Database.SqlQueryRaw<SmsProviderConnectionRow>("SELECT Provider,Enabled,ProtectedApiKey FROM dbo.SmsProviderConnection WITH(UPDLOCK,HOLDLOCK) WHERE Id=1").ToListAsync(ct)).SingleOrDefault();
  // A new key is protected. A blank key keeps the stored one only if the provider is unchanged. A
  // blank key with a changed provider gives an empty key, so enabling fails on the next line.
  var protectedKey=request.ApiKey.Length>0?Protector.Protect(request.ApiKey):existing?.Provider==request.Provider?existing.ProtectedApiKey:"";
  if(request.Enabled&&protectedKey.Length==0)throw new InvalidOperationException("Add the MSG91 authentication key before enabling delivery.");
  // This is an upsert of the single Id=1 row.
  await db.Database.ExecuteSqlInterpolatedAsync($@"MERGE dbo.SmsProviderConnection WITH(HOLDLOCK) t USING(SELECT 1 Id) s ON t.Id=s.Id
WHEN MATCHED THEN UPDATE SET Provider={request.Provider},Enabled={request.Enabled},ProtectedApiKey={protectedKey}
WHEN NOT MATCHED THEN INSERT(Id,Provider,Enabled,ProtectedApiKey) VALUES(1,{request.Provider},{request.Enabled},{protectedKey});",ct);
  // Routes are upserted per (Provider, Code), with the variable names stored as a JSON array.
  foreach(var route in request.Routes)await db.Database.ExecuteSqlInterpolatedAsync($@"MERGE dbo.SmsProviderRoutes WITH(HOLDLOCK) t USING(SELECT {request.Provider} Provider,{route.Code} Code) s ON t.Provider=s.Provider AND t.Code=s.Code
WHEN MATCHED THEN UPDATE SET ProviderTemplateId={route.ProviderTemplateId},VariableNamesJson={JsonSerializer.Serialize(route.VariableNames)},Enabled={route.Enabled}
WHEN NOT MATCHED THEN INSERT(Provider,Code,ProviderTemplateId,VariableNamesJson,Enabled) VALUES(s.Provider,s.Code,{route.ProviderTemplateId},{JsonSerializer.Serialize(route.VariableNames)},{route.Enabled});",ct);
  // The audit row uses tenant 0 and records only the provider and its on/off state.
  await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.SmsAudit(ClientTenantId,Actor,Action,Detail) VALUES(0,{$"{user.RoleCode} · user {user.UserId}"},'SMS provider settings',{$"{request.Provider}: {(request.Enabled?"enabled":"disabled")}; message routing updated. Credentials are never recorded in this log."})",ct);
  // Clearing the cache after commit makes the next Runtime call reload the saved row.
  await tx.CommitAsync(ct);_runtime=null;}}
internal sealed class SmsProviderConnectionRow{public string Provider{get;set;}="MSG91";public bool Enabled{get;set;}public string ProtectedApiKey{get;set;}="";}
internal sealed class SmsProviderRouteRow{public string Code{get;set;}="";public string ProviderTemplateId{get;set;}="";public string VariableNamesJson{get;set;}="[]";public bool Enabled{get;set;}}
public static class SmsQueueMaintenance
{
 /// <summary>
 /// Retention is clamped, so 7 becomes 30 and 1000 becomes 365.
 /// </summary>
 public static async Task RunAsync(PosDbContext db,int retentionDays,CancellationToken ct)
 {var days=Math.Clamp(retentionDays,30,365);await using var tx=await db.Database.BeginTransactionAsync(ct);
  // This acts as an hourly lease. The update matches only when the last run is more than an hour
  // old, so a concurrent or recent run sees 0 rows.
  var acquired=await db.Database.ExecuteSqlRawAsync(@"UPDATE dbo.SmsQueueMaintenance WITH(UPDLOCK) SET LastRunAt=SYSUTCDATETIME()
WHERE Id=1 AND LastRunAt<DATEADD(hour,-1,SYSUTCDATETIME());",ct);
// Committing here releases the lock without doing any work.
if(acquired==0){await tx.CommitAsync(ct);return;}
  // Each statement handles at most 2000 rows, and the rest wait for later runs. Outbox rows are
  // blanked and marked archived rather than deleted. In-flight statuses are skipped, receipts stay
  // while an unarchived outbox row uses their reference, and usage is removed only for past months
  // whose outbox row is archived. Deleted usage goes through OUTPUT into @usage and is summed into
  // the monthly archive, with the sum done as bigint.
  await db.Database.ExecuteSqlInterpolatedAsync($@"UPDATE TOP(2000) dbo.SmsOutbox SET Recipient='',ShopName='',DocumentType='',DocumentToken=NULL,
 SecretPayload=NULL,Detail='',ProviderReference='',ArchivedAt=SYSUTCDATETIME()
WHERE ArchivedAt IS NULL AND CreatedAt<DATEADD(day,-{days},SYSUTCDATETIME())
 AND ExpiresAt<SYSUTCDATETIME() AND Status NOT IN('Sending','Pending','Awaiting configuration','Needs review');
DELETE TOP(2000) FROM dbo.SmsOtpChallenges WHERE ExpiresAt<DATEADD(day,-1,SYSUTCDATETIME());
DELETE TOP(2000) FROM dbo.CustomerLinkChallenges WHERE ExpiresAt<DATEADD(day,-1,SYSUTCDATETIME());
DELETE TOP(2000) FROM dbo.SmsDeliveryReceipts WHERE ReceivedAt<DATEADD(day,-{days},SYSUTCDATETIME())
 AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox q WHERE q.ProviderReference=SmsDeliveryReceipts.ProviderReference AND q.ArchivedAt IS NULL);
DELETE TOP(2000) FROM dbo.SmsAudit WHERE CreatedAt<DATEADD(day,-365,SYSUTCDATETIME());
DECLARE @usage TABLE(ClientTenantId int,MonthStart date,Segments int,ReservedCost decimal(18,4));
DELETE TOP(2000) FROM dbo.SmsUsageReservations OUTPUT deleted.ClientTenantId,deleted.MonthStart,deleted.Segments,deleted.ReservedCost INTO @usage
WHERE MonthStart<DATEADD(day,-{days},CONVERT(date,SYSUTCDATETIME()))
 AND MonthStart<DATEFROMPARTS(YEAR(SYSUTCDATETIME()),MONTH(SYSUTCDATETIME()),1)
 AND EXISTS(SELECT 1 FROM dbo.SmsOutbox q WHERE q.Id=SmsUsageReservations.OutboxId AND q.ArchivedAt IS NOT NULL);
MERGE dbo.SmsMonthlyUsageArchive WITH(HOLDLOCK) t
USING(SELECT ClientTenantId,MonthStart,SUM(CONVERT(bigint,Segments)) Segments,SUM(ReservedCost) ReservedCost FROM @usage GROUP BY ClientTenantId,MonthStart) s
ON t.ClientTenantId=s.ClientTenantId AND t.MonthStart=s.MonthStart
WHEN MATCHED THEN UPDATE SET Segments=t.Segments+s.Segments,ReservedCost=t.ReservedCost+s.ReservedCost
WHEN NOT MATCHED THEN INSERT(ClientTenantId,MonthStart,Segments,ReservedCost) VALUES(s.ClientTenantId,s.MonthStart,s.Segments,s.ReservedCost);",ct);await tx.CommitAsync(ct);
}}
public static class SmsReceipts
{
 /// <summary>
 /// Requires a secret of at least 32 chars and a digits-only timestamp within 300 s of now (for
 /// now=1000, 700–1300 passes). The signature must be 64 hex chars, the HMAC-SHA256 of
 /// "timestamp.body".
 /// </summary>
 public static bool VerifySignature(string secret,string timestamp,string body,string signature,DateTimeOffset now)
 {if(secret.Length<32||!long.TryParse(timestamp,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var sent)
   ||sent<now.ToUnixTimeSeconds()-300||sent>now.ToUnixTimeSeconds()+300||signature.Length!=64)return false;
  // FromHexString throws FormatException on non-hex input, which becomes a plain rejection.
  byte[] actual;try{actual=Convert.FromHexString(signature);}catch(FormatException){return false;}
  var expected=System.Security.Cryptography.HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret),System.Text.Encoding.UTF8.GetBytes(timestamp+"."+body));
  // The comparison runs in constant time, so its timing does not reveal how many leading bytes
  // matched.
  return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected,actual);}
 /// <summary>
 /// Receipts are idempotent per EventId. Replaying the same content adds nothing, while different
 /// content under a used id throws.
 /// </summary>
 public static async Task AcceptAsync(PosDbContext db,SmsReceiptDto receipt,CancellationToken ct)
 {if(string.IsNullOrWhiteSpace(receipt.EventId)||receipt.EventId.Length>160||string.IsNullOrWhiteSpace(receipt.ProviderReference)||receipt.ProviderReference.Length>160||receipt.Status is not("Delivered" or "Undeliverable")||receipt.ReasonCode is null||receipt.ReasonCode.Length>60||receipt.ReasonCode.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not '-' and not '_'))
   throw new InvalidOperationException("Invalid receipt. Use a delivery status and a provider reason code, without message or recipient data.");
  await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var existing=await db.Database.SqlQuery<SmsReceiptDto>($"SELECT EventId,ProviderReference,Status,ReasonCode FROM dbo.SmsDeliveryReceipts WITH(UPDLOCK,HOLDLOCK) WHERE EventId={receipt.EventId}").ToListAsync(ct);
  if(existing.Count>0){if(existing[0].ProviderReference!=receipt.ProviderReference||existing[0].Status!=receipt.Status||existing[0].ReasonCode!=receipt.ReasonCode)throw new InvalidOperationException("The event ID was already used for a different receipt.");}
  else await db.Database.ExecuteSqlInterpolatedAsync($"INSERT dbo.SmsDeliveryReceipts(EventId,ProviderReference,Status,ReasonCode) VALUES({receipt.EventId},{receipt.ProviderReference},{receipt.Status},{receipt.ReasonCode})",ct);
  // Reconciliation also runs on a replay, inside the same transaction as the insert.
  await ReconcileAsync(db,ct);await tx.CommitAsync(ct);}
 /// <summary>
 /// Any Delivered receipt makes a message Delivered. Otherwise it becomes Undeliverable with the
 /// newest receipt's reason code. An Undeliverable row can still be raised to Delivered. CROSS
 /// APPLY leaves outbox rows without receipts untouched, and the result is the number of rows
 /// updated.
 /// </summary>
 public static Task<int> ReconcileAsync(PosDbContext db,CancellationToken ct)=>db.Database.ExecuteSqlRawAsync(@"UPDATE q SET Status=CASE WHEN EXISTS(SELECT 1 FROM dbo.SmsDeliveryReceipts d WHERE d.ProviderReference=q.ProviderReference AND d.Status='Delivered') THEN 'Delivered' ELSE 'Undeliverable' END,
Detail=CASE WHEN EXISTS(SELECT 1 FROM dbo.SmsDeliveryReceipts d WHERE d.ProviderReference=q.ProviderReference AND d.Status='Delivered') THEN 'Provider confirmed delivery.' ELSE CONCAT('Provider delivery failure: ',r.ReasonCode) END
FROM dbo.SmsOutbox q CROSS APPLY(SELECT TOP(1) ReasonCode FROM dbo.SmsDeliveryReceipts WHERE ProviderReference=q.ProviderReference ORDER BY ReceivedAt DESC,EventId DESC) r
WHERE q.ProviderReference<>'' AND (q.Status IN('Accepted by provider','Needs review') OR
(q.Status='Undeliverable' AND EXISTS(SELECT 1 FROM dbo.SmsDeliveryReceipts d WHERE d.ProviderReference=q.ProviderReference AND d.Status='Delivered')));",ct);
}

/*
 * Queues automatic payment reminder SMS messages for unpaid invoices. CollectAsync opens a
 * transaction, takes an exclusive application lock through LockAsync and inserts at most 200
 * outbox rows. The lock is owned by the transaction, so concurrent runs wait up to five seconds
 * and then fail instead of inserting duplicates.
 */
using Microsoft.EntityFrameworkCore;
namespace POS.Infrastructure.Messaging;
public static class SmsPaymentReminders
{
 /// <summary>
 /// sp_getapplock with a Transaction owner requires an open transaction and is released at commit
 /// or rollback. A negative result, such as a timeout, raises error 51000.
 /// </summary>
 public static Task LockAsync(Data.PosDbContext db,CancellationToken ct)=>db.Database.ExecuteSqlRawAsync("""
DECLARE @result int;
EXEC @result=sys.sp_getapplock @Resource='SmsPaymentReminders',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;
IF @result<0 THROW 51000,'Payment reminders are busy; retry shortly.',1;
""",ct);

 public static async Task CollectAsync(Data.PosDbContext db,CancellationToken ct)
 {
  await using var tx=await db.Database.BeginTransactionAsync(ct);
  await LockAsync(db,ct);
  // Selects invoices that are 7 to 27 days old, are not returns, have a status other than 4 and
  // still have a balance after payments and allocations. A primary hub that is stale or has
  // pending or failed work blocks the outlet. The EventKey includes the age in whole weeks: a
  // 15-day-old invoice gives 15/7 = 2. Each invoice therefore gets at most one reminder per week
  // index (1 to 3), and none within 24 hours of a previous one. The oldest invoices come first.
  await db.Database.ExecuteSqlRawAsync("""
INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
SELECT TOP(200) i.ClientTenantId,i.OutletId,'ZB_PAYMENT_REMINDER',c.PhoneNumber,o.Name,'Invoice',i.PublicToken,
 CONCAT('auto-reminder:',CONVERT(varchar(36),i.PublicToken),':',DATEDIFF(day,i.InvoiceDate,SYSUTCDATETIME())/7),DATEADD(hour,24,SYSUTCDATETIME())
FROM dbo.Invoices i JOIN dbo.SmsReminderPolicies s ON s.ClientTenantId=i.ClientTenantId AND s.Enabled=1
JOIN dbo.Customers c ON c.Id=i.CustomerId AND c.ClientTenantId=i.ClientTenantId
JOIN dbo.Outlets o ON o.Id=i.OutletId AND o.ClientTenantId=i.ClientTenantId AND o.IsActive=1 AND o.IsDeleted=0
WHERE i.InvoiceDate<=DATEADD(day,-7,SYSUTCDATETIME()) AND i.InvoiceDate>DATEADD(day,-28,SYSUTCDATETIME())
 AND DATEDIFF(day,i.InvoiceDate,SYSUTCDATETIME())<28
 AND i.IsSalesReturn=0 AND i.PaymentStatus<>4 AND LEN(c.PhoneNumber)>0
 AND dbo.fn_SmsMessageAllowed(i.ClientTenantId,i.OutletId,'ZB_PAYMENT_REMINDER')=1
 AND dbo.fn_SmsScheduledAllowed(i.ClientTenantId,i.OutletId)=1
 AND i.GrandTotal>COALESCE((SELECT SUM(p.Amount) FROM dbo.Payments p WHERE p.InvoiceId=i.Id),0)
  +COALESCE((SELECT SUM(a.Amount) FROM dbo.ReceivableAllocations a WHERE a.InvoiceId=i.Id AND a.ClientTenantId=i.ClientTenantId),0)
 AND NOT EXISTS(SELECT 1 FROM dbo.OutletHubRegistrations h WHERE h.ClientTenantId=i.ClientTenantId AND h.OutletId=i.OutletId
  AND h.IsEnabled=1 AND h.HubRole='Primary' AND (h.LastSuccessfulSyncUtc IS NULL OR h.LastSuccessfulSyncUtc<DATEADD(minute,-5,SYSUTCDATETIME())
   OR h.LastSeenAtUtc IS NULL OR h.LastSeenAtUtc<DATEADD(minute,-5,SYSUTCDATETIME()) OR h.PendingUploadCount>0 OR h.FailedOperationCount>0))
 AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox q WITH(UPDLOCK,HOLDLOCK) WHERE q.ClientTenantId=i.ClientTenantId
  AND q.EventKey=CONCAT('auto-reminder:',CONVERT(varchar(36),i.PublicToken),':',DATEDIFF(day,i.InvoiceDate,SYSUTCDATETIME())/7))
 AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox q WHERE q.ClientTenantId=i.ClientTenantId AND q.DocumentToken=i.PublicToken
  AND q.TemplateCode='ZB_PAYMENT_REMINDER' AND q.CreatedAt>DATEADD(hour,-24,SYSUTCDATETIME()))
ORDER BY i.InvoiceDate,i.Id;
""",ct);
  await tx.CommitAsync(ct);
 }
}

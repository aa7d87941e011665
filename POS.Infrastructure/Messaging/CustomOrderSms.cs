/*
 * Queues text messages for custom orders by copying recent order events into the SMS outbox in one
 * batch of SQL. If the custom-orders module has no granted row, the batch returns before either
 * insert runs. The first insert turns status changes into status templates and the second turns
 * received payments into a payment message. Each row carries an event key built from its source
 * row id, and each insert skips any event whose key is already queued for the tenant.
 */
using Microsoft.EntityFrameworkCore;

using POS.Infrastructure.Data;

namespace POS.Infrastructure.Messaging;

/// <summary>
/// A status event qualifies only in these cases. The order must still have that status. No later
/// event for the same order may have moved to the same status; a tie on time is broken by the
/// higher Id. For proof approval, the proof must also be pending and the note must begin with the
/// design-submit text. Statuses missing from the CASE give a null code and are dropped.
/// </summary>
public static class CustomOrderSms
{
    /// <summary>
    /// Each insert takes at most 200 rows per call, so a backlog drains over repeated calls. Events
    /// older than 24 hours are never picked up, and each queued row expires 24 hours after its
    /// event. For example, status event 42 changed at 09:00 UTC gets key 'custom-order:42' and
    /// expires at 09:00 the next day. The UPDLOCK, HOLDLOCK probe makes a concurrent run wait on
    /// the same key instead of inserting it in parallel.
    /// </summary>
    public static Task<int> CollectAsync(
        PosDbContext db, CancellationToken ct) =>
        db.Database.ExecuteSqlRawAsync(
            """
            IF NOT EXISTS(SELECT 1 FROM dbo.SmsModuleGrants WHERE ModuleCode='CUSTOM_ORDERS' AND Granted=1) RETURN;
            INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
            SELECT TOP(200) e.ClientTenantId,e.OutletId,m.Code,o.Mobile,s.Name,'Order',o.CustomerToken,
             CONCAT('custom-order:',e.Id),DATEADD(hour,24,e.ChangedAtUtc)
            FROM outlet.CustomOrderStatusEvents e
            JOIN outlet.CustomOrders o ON o.Id=e.CustomOrderId AND o.ClientTenantId=e.ClientTenantId AND o.OutletId=e.OutletId
            JOIN dbo.Outlets s ON s.Id=e.OutletId AND s.ClientTenantId=e.ClientTenantId AND s.IsDeleted=0
            CROSS APPLY(SELECT CASE e.ToStatus
             WHEN 'Quoted' THEN 'ZB_ORDER_QUOTE' WHEN 'Confirmed' THEN 'ZB_ORDER_CONFIRMED'
             WHEN 'ProofApproval' THEN 'ZB_ORDER_PROOF' WHEN 'Ready' THEN 'ZB_ORDER_READY'
             WHEN 'OutForDelivery' THEN 'ZB_ORDER_DISPATCHED' WHEN 'Completed' THEN 'ZB_ORDER_COMPLETED'
             WHEN 'Cancelled' THEN 'ZB_ORDER_CANCELLED' END Code) m
            WHERE m.Code IS NOT NULL AND e.ChangedAtUtc>DATEADD(hour,-24,SYSUTCDATETIME())
             AND o.Status=e.ToStatus AND LEN(o.Mobile)>0
             AND (e.ToStatus<>'ProofApproval' OR (o.ProofStatus='Pending' AND e.Note LIKE 'Design Submit:%'))
             AND NOT EXISTS(SELECT 1 FROM outlet.CustomOrderStatusEvents newer WHERE newer.CustomOrderId=e.CustomOrderId
             AND newer.ClientTenantId=e.ClientTenantId AND newer.OutletId=e.OutletId AND newer.ToStatus=e.ToStatus
             AND (newer.ChangedAtUtc>e.ChangedAtUtc OR (newer.ChangedAtUtc=e.ChangedAtUtc AND newer.Id>e.Id)))
             AND dbo.fn_SmsMessageAllowed(e.ClientTenantId,e.OutletId,m.Code)=1
             AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox q WITH(UPDLOCK,HOLDLOCK)
             WHERE q.ClientTenantId=e.ClientTenantId AND q.EventKey=CONCAT('custom-order:',e.Id));
            INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
            SELECT TOP(200) p.ClientTenantId,p.OutletId,'ZB_ORDER_PAYMENT',o.Mobile,s.Name,'Order',o.CustomerToken,
             CONCAT('custom-order-payment:',p.Id),DATEADD(hour,24,p.ReceivedAtUtc)
            FROM outlet.CustomOrderPayments p
            JOIN outlet.CustomOrders o ON o.Id=p.CustomOrderId AND o.ClientTenantId=p.ClientTenantId AND o.OutletId=p.OutletId
            JOIN dbo.Outlets s ON s.Id=p.OutletId AND s.ClientTenantId=p.ClientTenantId AND s.IsDeleted=0
            WHERE p.ReceivedAtUtc>DATEADD(hour,-24,SYSUTCDATETIME()) AND p.Amount>0 AND LEN(o.Mobile)>0
             AND dbo.fn_SmsMessageAllowed(p.ClientTenantId,p.OutletId,'ZB_ORDER_PAYMENT')=1
             AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox q WITH(UPDLOCK,HOLDLOCK)
             WHERE q.ClientTenantId=p.ClientTenantId AND q.EventKey=CONCAT('custom-order-payment:',p.Id));
            """,
            ct);
}

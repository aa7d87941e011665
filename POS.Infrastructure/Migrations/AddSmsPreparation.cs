/*
 * Prepares SMS notifications as an outbox. It adds a unique public token to invoices, creates
 * tables for template registrations, outbox rows and OTP challenges, expires open approval OTPs,
 * then installs AFTER triggers that write one SmsOutbox row per qualifying business event. Each
 * trigger builds an EventKey, and because (ClientTenantId, EventKey) is unique, a repeated key
 * raises an error inside the triggering statement's transaction, so that statement fails with it.
 * New outbox rows start as 'Awaiting configuration' with an ExpiresAt deadline. Down removes the
 * triggers and the new tables but keeps the added columns.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260908090000_AddSmsPreparation")]
public sealed class AddSmsPreparation : Migration
{
    /// <summary>
    /// The schema script runs first so every table and column the triggers read or write exists
    /// before any trigger can fire.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Most steps check for the column, index or table first, so rerunning against a partly
        // upgraded database skips finished work. The OtpCode ALTER COLUMN and the final UPDATE are
        // unguarded and run every time. The PublicToken column is added NOT NULL with a NEWID()
        // default, which fills existing invoices with distinct values before the unique index is
        // built. The UPDATE sets ExpiresAt to now for every unconsumed approval OTP.
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.Invoices','PublicToken') IS NULL
    ALTER TABLE dbo.Invoices ADD PublicToken uniqueidentifier NOT NULL CONSTRAINT DF_Invoices_PublicToken DEFAULT NEWID();
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='UX_Invoices_PublicToken' AND object_id=OBJECT_ID('dbo.Invoices'))
    CREATE UNIQUE INDEX UX_Invoices_PublicToken ON dbo.Invoices(PublicToken);

IF OBJECT_ID('dbo.SmsTemplateRegistrations') IS NULL
CREATE TABLE dbo.SmsTemplateRegistrations(
    Code nvarchar(80) NOT NULL PRIMARY KEY,
    DltTemplateId nvarchar(40) NOT NULL DEFAULT '',
    Enabled bit NOT NULL DEFAULT 0
);
IF OBJECT_ID('dbo.SmsOutbox') IS NULL
CREATE TABLE dbo.SmsOutbox(
    Id bigint IDENTITY PRIMARY KEY,
    ClientTenantId int NOT NULL,
    OutletId int NULL,
    TemplateCode nvarchar(80) NOT NULL,
    Recipient nvarchar(30) NOT NULL,
    ShopName nvarchar(140) NOT NULL DEFAULT '',
    DocumentType nvarchar(30) NOT NULL DEFAULT '',
    DocumentToken uniqueidentifier NULL,
    EventKey nvarchar(200) NOT NULL,
    SecretPayload nvarchar(max) NULL,
    Status nvarchar(40) NOT NULL DEFAULT 'Awaiting configuration',
    Detail nvarchar(250) NOT NULL DEFAULT '',
    CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    ClaimedAt datetime2 NULL,
    ExpiresAt datetime2 NOT NULL,
    CONSTRAINT UX_SmsOutbox_Event UNIQUE(ClientTenantId,EventKey)
);
IF OBJECT_ID('dbo.SmsOtpChallenges') IS NULL
CREATE TABLE dbo.SmsOtpChallenges(
    Id uniqueidentifier PRIMARY KEY,
    ClientTenantId int NOT NULL,
    AuthUserId int NULL,
    StaffUserId int NULL,
    Purpose nvarchar(30) NOT NULL,
    Recipient nvarchar(30) NOT NULL,
    CodeHash varbinary(32) NOT NULL,
    Attempts int NOT NULL DEFAULT 0,
    CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    ExpiresAt datetime2 NOT NULL,
    ConsumedAt datetime2 NULL
);
IF COL_LENGTH('dbo.ApprovalOtpRequests','FailedAttempts') IS NULL
    ALTER TABLE dbo.ApprovalOtpRequests ADD FailedAttempts int NOT NULL DEFAULT 0;
ALTER TABLE dbo.ApprovalOtpRequests ALTER COLUMN OtpCode nvarchar(64) NOT NULL;
IF COL_LENGTH('dbo.ApprovalOtpRequests','ProtectedOtp') IS NULL
    ALTER TABLE dbo.ApprovalOtpRequests ADD ProtectedOtp nvarchar(max) NULL;
-- Invalidate the legacy, publicly exposed test challenges.
UPDATE dbo.ApprovalOtpRequests SET ExpiresAt=SYSUTCDATETIME() WHERE ConsumedAt IS NULL;", suppressTransaction: false);

        // Installs the subscription, password, repair-payment and refund triggers; these only need
        // SmsOutbox, which the script above has created.
        AddAdditionalEvents(migrationBuilder);

        // An inserted row with no matching deleted row is a new jobsheet and gets the received
        // template. An update qualifies only when Status changes to one of the four listed values,
        // so the ELSE branch is reached only by 'Cancelled'. The key includes the status and
        // UpdatedAt in style 126, e.g. repair:42:created:<UpdatedAt>, so moving back to an earlier
        // status with the same UpdatedAt repeats a key and fails the update. Jobsheets whose
        // outlet belongs to another tenant produce no row because of the inner join.
        migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Jobsheets_SmsEvents ON dbo.Jobsheets AFTER INSERT, UPDATE AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
 SELECT i.ClientTenantId,i.OutletId,
 CASE WHEN d.Id IS NULL THEN 'ZB_DEVICE_RECEIVED'
      WHEN i.Status='Awaiting Approval' THEN 'ZB_REPAIR_APPROVAL_REQUIRED'
      WHEN i.Status='Ready for Delivery' THEN 'ZB_REPAIR_READY'
      WHEN i.Status='Delivered' THEN 'ZB_DEVICE_DELIVERED'
      ELSE 'ZB_REPAIR_CANCELLED' END,
 i.Mobile,o.Name,'Repair',i.PublicToken,
 CONCAT('repair:',i.Id,':',CASE WHEN d.Id IS NULL THEN 'created' ELSE i.Status END,':',CONVERT(varchar(33),i.UpdatedAt,126)),
 DATEADD(hour,48,SYSUTCDATETIME())
 FROM inserted i LEFT JOIN deleted d ON d.Id=i.Id
 JOIN dbo.Outlets o ON o.Id=i.OutletId AND o.ClientTenantId=i.ClientTenantId
 WHERE LEN(i.Mobile)>0 AND (d.Id IS NULL OR (i.Status<>d.Status AND i.Status IN('Awaiting Approval','Ready for Delivery','Delivered','Cancelled')));
END");
        // Only sale invoices for customers with a phone number qualify, and only when InvoiceDate
        // lies between 30 minutes before and 5 minutes after the current UTC time. The key
        // invoice:<Id> allows one message per invoice.
        migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Invoices_SmsEvents ON dbo.Invoices AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
 SELECT i.ClientTenantId,i.OutletId,'ZB_SALE_INVOICE',c.PhoneNumber,o.Name,'Invoice',i.PublicToken,
 CONCAT('invoice:',i.Id),DATEADD(minute,30,SYSUTCDATETIME())
 FROM inserted i
 JOIN dbo.Customers c ON c.Id=i.CustomerId AND c.ClientTenantId=i.ClientTenantId
 JOIN dbo.Outlets o ON o.Id=i.OutletId AND o.ClientTenantId=i.ClientTenantId
 WHERE i.IsSalesReturn=0 AND LEN(c.PhoneNumber)>0
 -- Do not send immediate transaction messages for historical/offline replay.
 AND i.InvoiceDate>=DATEADD(minute,-30,SYSUTCDATETIME()) AND i.InvoiceDate<=DATEADD(minute,5,SYSUTCDATETIME());
END");
        // The message links to the paying invoice's token and outlet. Payments with zero or
        // negative amounts, or PaymentDate more than 30 minutes old, are skipped. Payments on
        // invoices created under 5 seconds ago are also skipped, so a payment posted together with
        // a new invoice sends nothing beyond the invoice message.
        migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Payments_SmsEvents ON dbo.Payments AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
 SELECT i.ClientTenantId,i.OutletId,'ZB_PAYMENT_RECEIVED',c.PhoneNumber,o.Name,'Invoice',i.PublicToken,
 CONCAT('payment:',p.Id),DATEADD(minute,30,SYSUTCDATETIME())
 FROM inserted p
 JOIN dbo.Invoices i ON i.Id=p.InvoiceId
 JOIN dbo.Customers c ON c.Id=i.CustomerId AND c.ClientTenantId=i.ClientTenantId
 JOIN dbo.Outlets o ON o.Id=i.OutletId AND o.ClientTenantId=i.ClientTenantId
 WHERE i.IsSalesReturn=0 AND LEN(c.PhoneNumber)>0 AND p.Amount>0
 AND p.PaymentDate>=DATEADD(minute,-30,SYSUTCDATETIME())
 -- The invoice confirmation covers the initial payment.
 AND i.CreatedAt<DATEADD(second,-5,SYSUTCDATETIME());
END");
    }

    /// <summary>
    /// Adds the remaining event triggers. Two of them check SmsOutbox for an existing key before
    /// inserting, so a repeat event adds nothing instead of failing on the unique constraint.
    /// </summary>
    private static void AddAdditionalEvents(MigrationBuilder migrationBuilder)
    {
        // Fires only when an active subscription's EndsAt moves later; if either EndsAt is NULL
        // the comparison is not true and nothing is queued. The ShopName column carries the new
        // end date in style 106 rather than a shop name, and OutletId is left NULL.
        migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Subscriptions_SmsRenewed ON dbo.TenantSubscriptions AFTER UPDATE AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsOutbox(ClientTenantId,TemplateCode,Recipient,ShopName,DocumentType,EventKey,ExpiresAt)
 SELECT i.ClientTenantId,'ZB_SUBSCRIPTION_RENEWED',c.ContactPhone,CONVERT(varchar(20),i.EndsAt,106),'Subscription',
 CONCAT('subscription-renewed:',i.Id,':',CONVERT(varchar(33),i.EndsAt,126)),DATEADD(minute,30,SYSUTCDATETIME())
 FROM inserted i JOIN deleted d ON d.Id=i.Id JOIN dbo.ClientTenants c ON c.Id=i.ClientTenantId
 WHERE i.Status='Active' AND i.EndsAt>d.EndsAt AND c.IsActive=1 AND LEN(c.ContactPhone)>0
 AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox q WHERE q.ClientTenantId=i.ClientTenantId AND q.EventKey=CONCAT('subscription-renewed:',i.Id,':',CONVERT(varchar(33),i.EndsAt,126)));
END");
        // One row is queued for each active tenant whose owner is the updated auth user, sent to
        // the tenant's ContactPhone. NEWID() makes every key unique, so each password change
        // queues a message. If either hash is NULL, <> is not true and nothing is queued.
        migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_AuthUsers_SmsPasswordChanged ON dbo.AuthUsers AFTER UPDATE AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsOutbox(ClientTenantId,TemplateCode,Recipient,EventKey,ExpiresAt)
 SELECT c.Id,'ZB_PASSWORD_CHANGED',c.ContactPhone,CONCAT('owner-password:',i.Id,':',NEWID()),DATEADD(hour,24,SYSUTCDATETIME())
 FROM inserted i JOIN deleted d ON d.Id=i.Id JOIN dbo.ClientTenants c ON c.OwnerAuthUserId=i.Id
 WHERE i.PasswordHash<>d.PasswordHash AND LEN(c.ContactPhone)>0 AND c.IsActive=1;
END");
        // ISNULL maps a NULL hash to an empty binary value, so setting a first password or
        // clearing one counts as a change. Users without a tenant are skipped, because the outbox
        // needs ClientTenantId.
        migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_StaffUsers_SmsPasswordChanged ON dbo.StaffUsers AFTER UPDATE AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsOutbox(ClientTenantId,TemplateCode,Recipient,EventKey,ExpiresAt)
 SELECT i.ClientTenantId,'ZB_PASSWORD_CHANGED',i.PhoneNumber,CONCAT('staff-password:',i.Id,':',NEWID()),DATEADD(hour,24,SYSUTCDATETIME())
 FROM inserted i JOIN deleted d ON d.Id=i.Id
 WHERE ISNULL(i.PasswordHash,0x)<>ISNULL(d.PasswordHash,0x) AND LEN(i.PhoneNumber)>0 AND i.IsActive=1 AND i.ClientTenantId IS NOT NULL;
END");
        // Every positive payment on a jobsheet with a mobile number queues one row keyed by
        // payment Id. Unlike invoice payments, there is no time window.
        migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_JobsheetPayments_SmsEvents ON dbo.JobsheetReceivablePayments AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
 SELECT j.ClientTenantId,j.OutletId,'ZB_PAYMENT_RECEIVED',j.Mobile,o.Name,'Repair',j.PublicToken,
 CONCAT('repair-payment:',p.Id),DATEADD(minute,30,SYSUTCDATETIME())
 FROM inserted p JOIN dbo.Jobsheets j ON j.Id=p.JobsheetId
 JOIN dbo.Outlets o ON o.Id=j.OutletId AND o.ClientTenantId=j.ClientTenantId WHERE p.Amount>0 AND LEN(j.Mobile)>0;
END");
        // Fires on insert or update when a sales-return invoice becomes 'Refunded'. ISNULL treats
        // a missing deleted row (an insert) or a NULL earlier status as not refunded. The NOT
        // EXISTS check and the key refund:<Id> limit each invoice to one message, even if its
        // status leaves 'Refunded' and returns.
        migrationBuilder.Sql(@"CREATE OR ALTER TRIGGER dbo.trg_Invoices_SmsRefund ON dbo.Invoices AFTER INSERT, UPDATE AS
BEGIN
 SET NOCOUNT ON;
 INSERT dbo.SmsOutbox(ClientTenantId,OutletId,TemplateCode,Recipient,ShopName,DocumentType,DocumentToken,EventKey,ExpiresAt)
 SELECT i.ClientTenantId,i.OutletId,'ZB_REFUND_COMPLETED',c.PhoneNumber,o.Name,'Invoice',i.PublicToken,
 CONCAT('refund:',i.Id),DATEADD(minute,30,SYSUTCDATETIME())
 FROM inserted i LEFT JOIN deleted d ON d.Id=i.Id
 JOIN dbo.Customers c ON c.Id=i.CustomerId AND c.ClientTenantId=i.ClientTenantId
 JOIN dbo.Outlets o ON o.Id=i.OutletId AND o.ClientTenantId=i.ClientTenantId
 WHERE i.IsSalesReturn=1 AND i.RefundStatus='Refunded' AND ISNULL(d.RefundStatus,'')<>'Refunded' AND LEN(c.PhoneNumber)>0
 AND NOT EXISTS(SELECT 1 FROM dbo.SmsOutbox q WHERE q.ClientTenantId=i.ClientTenantId AND q.EventKey=CONCAT('refund:',i.Id));
END");
    }

    /// <summary>
    /// Triggers are dropped before the SmsOutbox table they write to.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS dbo.trg_Payments_SmsEvents;
DROP TRIGGER IF EXISTS dbo.trg_Subscriptions_SmsRenewed;
DROP TRIGGER IF EXISTS dbo.trg_Invoices_SmsRefund;
DROP TRIGGER IF EXISTS dbo.trg_JobsheetPayments_SmsEvents;
DROP TRIGGER IF EXISTS dbo.trg_AuthUsers_SmsPasswordChanged;
DROP TRIGGER IF EXISTS dbo.trg_StaffUsers_SmsPasswordChanged;
DROP TRIGGER IF EXISTS dbo.trg_Invoices_SmsEvents;
DROP TRIGGER IF EXISTS dbo.trg_Jobsheets_SmsEvents;
DROP TABLE IF EXISTS dbo.SmsOtpChallenges;
DROP TABLE IF EXISTS dbo.SmsOutbox;
DROP TABLE IF EXISTS dbo.SmsTemplateRegistrations;
-- Keep document tokens and attempt counters: dropping them would invalidate issued links.");
    }
}

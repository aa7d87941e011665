/*
 * Extends the subscription checkout table with refund and provider-verification columns and a
 * computed reporting date, then creates a payment notification table that holds one row per
 * checkout and channel, tied to its checkout by tenant and id. Notification rows carry claim,
 * next-attempt and attempt-count columns, and the due index orders them by status and next attempt
 * time. Both tables sit under the same tenant security policy. The work is split across several
 * Sql calls so that columns exist before later batches name them, and the migration cannot be
 * rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261116090000_AddPlatformPaymentNotifications")]
public sealed class AddPlatformPaymentNotifications : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both columns are nullable, so adding them leaves existing rows untouched, and the later
        // check constraint still lets a NULL refund through.
        migrationBuilder.Sql("""
            -- Cloud-only provider evidence. NULL preserves unknown historical refund amounts.
            ALTER TABLE dbo.SubscriptionCheckoutOrders ADD RefundedAmountSubunits bigint NULL,
             ProviderVerifiedAt datetime2 NULL;
            """);
        // Computed and persisted so the index below can include it: an order with PaidAt NULL
        // reports its CreatedAt, and a paid one reports its PaidAt. It runs as its own batch
        // because the batch that follows names it.
        migrationBuilder.Sql("ALTER TABLE dbo.SubscriptionCheckoutOrders ADD RecordedAtUtc AS ISNULL(PaidAt,CreatedAt) PERSISTED;");
        // The unique index on (ClientTenantId, Id) gives the composite foreign key below a unique
        // key to reference, so a notification's tenant must match its checkout's tenant.
        // UQ_SubscriptionPaymentNotifications_Event allows at most one Email row and one SMS row
        // per checkout, Channel and Status are limited to the listed values, and HistoryJson must
        // parse as JSON.
        migrationBuilder.Sql("""
            CREATE INDEX IX_SubscriptionCheckoutOrders_PlatformReport ON dbo.SubscriptionCheckoutOrders(IsTestMode,RecordedAtUtc DESC)
             INCLUDE(ClientTenantId,Status,PaymentId,InvoiceNumber,RefundedAmountSubunits);
            ALTER TABLE dbo.SubscriptionCheckoutOrders ADD CONSTRAINT CK_SubscriptionCheckoutOrders_Refund CHECK(RefundedAmountSubunits IS NULL OR RefundedAmountSubunits>=0);
            CREATE UNIQUE INDEX UX_SubscriptionCheckoutOrders_TenantId ON dbo.SubscriptionCheckoutOrders(ClientTenantId,Id);
            CREATE TABLE dbo.SubscriptionPaymentNotifications(
             Id uniqueidentifier NOT NULL CONSTRAINT PK_SubscriptionPaymentNotifications PRIMARY KEY DEFAULT NEWID(),
             ClientTenantId int NOT NULL,
             CheckoutId uniqueidentifier NOT NULL,
             Channel nvarchar(10) NOT NULL CONSTRAINT CK_SubscriptionPaymentNotifications_Channel CHECK(Channel IN('Email','SMS')),
             Status nvarchar(30) NOT NULL DEFAULT 'Pending' CONSTRAINT CK_SubscriptionPaymentNotifications_Status
              CHECK(Status IN('Pending','WaitingConfiguration','Sending','Preview','Accepted','Failed','Unknown','Suppressed')),
             Attempts int NOT NULL DEFAULT 0 CONSTRAINT CK_SubscriptionPaymentNotifications_Attempts CHECK(Attempts>=0),
             ClaimId uniqueidentifier NULL, ClaimedAt datetime2 NULL,
             NextAttemptAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
             CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(), UpdatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
             Detail nvarchar(250) NOT NULL DEFAULT '', ProviderReference nvarchar(150) NOT NULL DEFAULT '',
             HistoryJson nvarchar(max) NOT NULL DEFAULT '[]' CONSTRAINT CK_SubscriptionPaymentNotifications_History CHECK(ISJSON(HistoryJson)=1),
             CONSTRAINT UQ_SubscriptionPaymentNotifications_Event UNIQUE(CheckoutId,Channel),
             CONSTRAINT FK_SubscriptionPaymentNotifications_Order FOREIGN KEY(ClientTenantId,CheckoutId)
              REFERENCES dbo.SubscriptionCheckoutOrders(ClientTenantId,Id)
            );
            CREATE INDEX IX_SubscriptionPaymentNotifications_Due ON dbo.SubscriptionPaymentNotifications(Status,NextAttemptAt)
             INCLUDE(CheckoutId,ClientTenantId,Channel,ClaimedAt);
            -- Deliberately no historical backfill: upgrading must not message past payers.
            """);
        // Puts the new table under the tenant policy: the filter predicate hides rows whose
        // ClientTenantId fails Security.fn_TenantAccess, and the block predicates reject inserts
        // and updates that would leave such a row.
        migrationBuilder.Sql("""
            ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SubscriptionPaymentNotifications;
            ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SubscriptionPaymentNotifications AFTER INSERT;
            ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.SubscriptionPaymentNotifications AFTER UPDATE;
            """);
    }

    /// <summary>
    /// Always throws, so reverting below this migration through EF stops here with the restore
    /// instruction.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) =>
        throw new NotSupportedException("Restore the verified database and matching runtime together; retain payment and notification evidence.");
}

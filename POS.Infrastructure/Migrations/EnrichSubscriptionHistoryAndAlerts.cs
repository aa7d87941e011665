/*
 * Adds nullable snapshot columns to dbo.TenantSubscriptionEvents, marks unread Lifecycle alerts as
 * read where the subscription is again Active or Trial, and replaces
 * dbo.usp_SubscriptionLifecycle_Process. Each call of the procedure moves due subscriptions
 * through one lifecycle step and copies the new status onto ClientTenants. It then records one
 * event per transition with plan and payment details, and raises renewal and lifecycle alerts that
 * are de-duplicated by AlertKey. Down is empty, so rolling back leaves the columns, the read
 * stamps and the procedure as Up left them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260731133000_EnrichSubscriptionHistoryAndAlerts")]
    public class EnrichSubscriptionHistoryAndAlerts : Migration
    {
        /// <summary>
        /// The column batch must run before the procedure is created, because the procedure's event
        /// INSERT names the new columns. The procedure sits in its own Sql call because CREATE
        /// PROCEDURE has to be the first statement of its batch.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is nullable and guarded by COL_LENGTH, so existing event rows stay
            // valid without defaults and a second run adds nothing. The alert UPDATE only touches
            // rows whose ReadAt is NULL, so it stamps the current UTC time on Lifecycle alerts
            // left unread for subscriptions that are now Active or Trial.
            migrationBuilder.Sql(@"IF COL_LENGTH('dbo.TenantSubscriptionEvents','PlanName') IS NULL ALTER TABLE dbo.TenantSubscriptionEvents ADD PlanName nvarchar(160) NULL;
IF COL_LENGTH('dbo.TenantSubscriptionEvents','BillingCycle') IS NULL ALTER TABLE dbo.TenantSubscriptionEvents ADD BillingCycle nvarchar(30) NULL;
IF COL_LENGTH('dbo.TenantSubscriptionEvents','Amount') IS NULL ALTER TABLE dbo.TenantSubscriptionEvents ADD Amount decimal(18,2) NULL;
IF COL_LENGTH('dbo.TenantSubscriptionEvents','Currency') IS NULL ALTER TABLE dbo.TenantSubscriptionEvents ADD Currency nvarchar(3) NULL;
IF COL_LENGTH('dbo.TenantSubscriptionEvents','StartsAt') IS NULL ALTER TABLE dbo.TenantSubscriptionEvents ADD StartsAt datetime2 NULL;
IF COL_LENGTH('dbo.TenantSubscriptionEvents','EndsAt') IS NULL ALTER TABLE dbo.TenantSubscriptionEvents ADD EndsAt datetime2 NULL;
IF COL_LENGTH('dbo.TenantSubscriptionEvents','PaymentStatus') IS NULL ALTER TABLE dbo.TenantSubscriptionEvents ADD PaymentStatus nvarchar(30) NULL;
IF COL_LENGTH('dbo.TenantSubscriptionEvents','PaymentReference') IS NULL ALTER TABLE dbo.TenantSubscriptionEvents ADD PaymentReference nvarchar(180) NULL;

UPDATE a SET ReadAt=COALESCE(a.ReadAt,SYSUTCDATETIME())
FROM dbo.TenantSubscriptionAlerts a
JOIN dbo.TenantSubscriptions s ON s.Id=a.TenantSubscriptionId
WHERE a.ReadAt IS NULL AND a.AlertType=N'Lifecycle' AND s.Status IN(N'Active',N'Trial');");
            // The first UPDATE handles terms whose EndsAt has passed and checks its cases in
            // order. Trial always becomes Expired; then CancelAtPeriodEnd=1 gives Cancelled; then
            // Active with AutoRenew=1 gives PastDue, with GraceEndsAt seven days after @Now;
            // anything else becomes Expired. The second UPDATE suspends PastDue or GracePeriod
            // rows whose grace has run out. A row just set to PastDue has GraceEndsAt after @Now,
            // so it is not suspended in the same call. Both UPDATEs OUTPUT into @Changed, which
            // drives the tenant copy, events and lifecycle alerts. XACT_ABORT rolls back the open
            // transaction on any runtime error.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_SubscriptionLifecycle_Process
AS
BEGIN
 SET NOCOUNT ON;
 SET XACT_ABORT ON;
 EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;
 DECLARE @Now datetime2=SYSUTCDATETIME();
 DECLARE @Changed TABLE
 (
  Id int,ClientTenantId int,PlanCode nvarchar(40),FromStatus nvarchar(30),ToStatus nvarchar(30),Reason nvarchar(500)
 );

 UPDATE s WITH(UPDLOCK,ROWLOCK)
 SET Status=CASE WHEN s.Status=N'Trial' THEN N'Expired'
      WHEN s.CancelAtPeriodEnd=1 THEN N'Cancelled'
      WHEN s.Status=N'Active' AND s.AutoRenew=1 THEN N'PastDue' ELSE N'Expired' END,
     GraceEndsAt=CASE WHEN s.Status=N'Active' AND s.AutoRenew=1 THEN DATEADD(day,7,@Now) ELSE s.GraceEndsAt END,
     CancelledAt=CASE WHEN s.CancelAtPeriodEnd=1 THEN @Now ELSE s.CancelledAt END,
     CancellationReason=CASE WHEN s.CancelAtPeriodEnd=1 THEN N'Cancelled at the end of the billing period' ELSE s.CancellationReason END,
     Version=s.Version+1,UpdatedAt=@Now
 OUTPUT inserted.Id,inserted.ClientTenantId,inserted.PlanCode,deleted.Status,inserted.Status,
  CASE WHEN inserted.Status=N'PastDue' THEN N'Renewal payment is pending'
       WHEN inserted.Status=N'Cancelled' THEN N'Cancellation took effect at period end'
       ELSE N'Subscription term ended' END INTO @Changed
 FROM dbo.TenantSubscriptions s
 WHERE s.Status IN(N'Trial',N'Active') AND s.EndsAt IS NOT NULL AND s.EndsAt<=@Now;

 UPDATE s WITH(UPDLOCK,ROWLOCK)
 SET Status=N'Suspended',Version=s.Version+1,UpdatedAt=@Now
 OUTPUT inserted.Id,inserted.ClientTenantId,inserted.PlanCode,deleted.Status,inserted.Status,N'Payment grace period ended'
 INTO @Changed
 FROM dbo.TenantSubscriptions s
 WHERE s.Status IN(N'PastDue',N'GracePeriod') AND s.GraceEndsAt IS NOT NULL AND s.GraceEndsAt<=@Now;

 UPDATE c SET SubscriptionStatus=x.ToStatus,UpdatedAt=@Now
 FROM dbo.ClientTenants c JOIN @Changed x ON x.ClientTenantId=c.Id;

 INSERT dbo.TenantSubscriptionEvents
 (ClientTenantId,TenantSubscriptionId,EventType,FromStatus,ToStatus,PlanCode,PlanName,BillingCycle,
  Amount,Currency,StartsAt,EndsAt,PaymentStatus,PaymentReference,Reason,ActorName)
 SELECT x.ClientTenantId,x.Id,N'LifecycleTransition',x.FromStatus,x.ToStatus,x.PlanCode,p.Name,s.BillingCycle,
  s.Amount,s.Currency,s.StartsAt,s.EndsAt,
  CASE WHEN NULLIF(s.ExternalReference,N'') IS NULL THEN N'Not recorded' ELSE N'Recorded' END,
  s.ExternalReference,x.Reason,N'GaldaNo Lifecycle'
 FROM @Changed x JOIN dbo.TenantSubscriptions s ON s.Id=x.Id
 LEFT JOIN dbo.SubscriptionPlans p ON p.Code=x.PlanCode;

 INSERT dbo.TenantSubscriptionAlerts
 (ClientTenantId,TenantSubscriptionId,AlertKey,AlertType,Severity,Title,Message,ActionLabel)
 SELECT s.ClientTenantId,s.Id,
  CONCAT(N'renewal-',CONVERT(nvarchar(8),s.EndsAt,112),N'-',d.Days),
  N'Renewal',CASE WHEN d.Days<=3 THEN N'Warning' ELSE N'Info' END,
  CONCAT(N'Subscription ends in ',d.Days,N' day',CASE WHEN d.Days=1 THEN N'' ELSE N's' END),
  CONCAT(N'Your ',COALESCE(p.Name,s.PlanCode),N' plan remains active through ',
   CONVERT(nvarchar(11),DATEADD(minute,330,s.EndsAt),106),N'. Renew now to protect service continuity.'),
  N'View plans'
 FROM dbo.TenantSubscriptions s LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode
 CROSS APPLY(SELECT DATEDIFF(day,CONVERT(date,DATEADD(minute,330,@Now)),CONVERT(date,DATEADD(minute,330,s.EndsAt))) Days)d
 WHERE s.Status IN(N'Trial',N'Active') AND s.EndsAt IS NOT NULL AND d.Days IN(15,7,3,1)
 AND NOT EXISTS(SELECT 1 FROM dbo.TenantSubscriptionAlerts a WHERE a.TenantSubscriptionId=s.Id
  AND a.AlertKey=CONCAT(N'renewal-',CONVERT(nvarchar(8),s.EndsAt,112),N'-',d.Days));

 INSERT dbo.TenantSubscriptionAlerts
 (ClientTenantId,TenantSubscriptionId,AlertKey,AlertType,Severity,Title,Message,ActionLabel)
 SELECT x.ClientTenantId,x.Id,CONCAT(N'status-',x.ToStatus,N'-',CONVERT(nvarchar(8),@Now,112)),
  N'Lifecycle',CASE WHEN x.ToStatus=N'PastDue' THEN N'Warning' ELSE N'Critical' END,
  CASE x.ToStatus WHEN N'PastDue' THEN N'Renewal payment pending' WHEN N'Suspended' THEN N'Subscription suspended'
       WHEN N'Cancelled' THEN N'Subscription cancelled' ELSE N'Subscription expired' END,
  x.Reason,N'View plans'
 FROM @Changed x
 WHERE NOT EXISTS(SELECT 1 FROM dbo.TenantSubscriptionAlerts a WHERE a.TenantSubscriptionId=x.Id
  AND a.AlertKey=CONCAT(N'status-',x.ToStatus,N'-',CONVERT(nvarchar(8),@Now,112)));
END;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Replaces dbo.usp_SubscriptionLifecycle_Process with a body that advances due subscriptions one
 * lifecycle step and mirrors each new status onto dbo.ClientTenants. It writes one
 * LifecycleTransition event per change, filling only the core status columns, and raises renewal
 * and lifecycle alerts. The @Changed table variable carries every transition from the two status
 * UPDATEs to the tenant copy, the event insert and the lifecycle alert insert. Those later steps
 * therefore see only rows changed in this call. Down is empty, so rollback keeps this procedure.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260730120000_RepairSubscriptionLifecycleProcedure")]
    public class RepairSubscriptionLifecycleProcedure : Migration
    {
        /// <summary>
        /// CREATE OR ALTER lets Up run whether or not the procedure already exists. It sits alone
        /// in its Sql call because CREATE PROCEDURE must start its batch.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Status rules apply in CASE order: Trial past EndsAt becomes Expired,
            // CancelAtPeriodEnd=1 becomes Cancelled with CancelledAt set, Active with AutoRenew=1
            // becomes PastDue with seven days of grace, and the rest become Expired. Renewal days
            // are whole UTC calendar days from @Now to EndsAt, so a term ending at 00:30 UTC on
            // the next calendar day counts as 1 even with minutes left. Reminders fire at 15, 7, 3
            // and 1 days, keyed renewal-N per subscription. Lifecycle alerts key on status and the
            // UTC yyyymmdd day, so a repeat for the same status that day is skipped.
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
 SET Status=CASE
      WHEN s.Status=N'Trial' THEN N'Expired'
      WHEN s.CancelAtPeriodEnd=1 THEN N'Cancelled'
      WHEN s.Status=N'Active' AND s.AutoRenew=1 THEN N'PastDue'
      ELSE N'Expired' END,
     GraceEndsAt=CASE WHEN s.Status=N'Active' AND s.AutoRenew=1 THEN DATEADD(day,7,@Now) ELSE s.GraceEndsAt END,
     CancelledAt=CASE WHEN s.CancelAtPeriodEnd=1 THEN @Now ELSE s.CancelledAt END,
     CancellationReason=CASE WHEN s.CancelAtPeriodEnd=1 THEN N'Cancelled at the end of the billing period' ELSE s.CancellationReason END,
     Version=s.Version+1,UpdatedAt=@Now
 OUTPUT inserted.Id,inserted.ClientTenantId,inserted.PlanCode,deleted.Status,inserted.Status,
  CASE WHEN inserted.Status=N'PastDue' THEN N'Renewal payment is pending'
       WHEN inserted.Status=N'Cancelled' THEN N'Cancellation took effect at period end'
       ELSE N'Subscription term ended' END
 INTO @Changed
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
  (ClientTenantId,TenantSubscriptionId,EventType,FromStatus,ToStatus,PlanCode,Reason,ActorName)
 SELECT ClientTenantId,Id,N'LifecycleTransition',FromStatus,ToStatus,PlanCode,Reason,N'GaldaNo Lifecycle'
 FROM @Changed;

 INSERT dbo.TenantSubscriptionAlerts
  (ClientTenantId,TenantSubscriptionId,AlertKey,AlertType,Severity,Title,Message,ActionLabel)
 SELECT s.ClientTenantId,s.Id,CONCAT(N'renewal-',d.Days),N'Renewal',CASE WHEN d.Days<=3 THEN N'Warning' ELSE N'Info' END,
  CONCAT(N'Subscription renews in ',d.Days,N' day',CASE WHEN d.Days=1 THEN N'' ELSE N's' END),
  CONCAT(N'Your ',COALESCE(p.Name,s.PlanCode),N' plan reaches its renewal date on ',CONVERT(nvarchar(10),s.EndsAt,106),N'. Review billing now to protect service continuity.'),
  N'Review subscription'
 FROM dbo.TenantSubscriptions s LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode
 CROSS APPLY(SELECT DATEDIFF(day,CONVERT(date,@Now),CONVERT(date,s.EndsAt)) Days)d
 WHERE s.Status IN(N'Trial',N'Active') AND s.EndsAt IS NOT NULL AND d.Days IN(15,7,3,1)
 AND NOT EXISTS(SELECT 1 FROM dbo.TenantSubscriptionAlerts a WHERE a.TenantSubscriptionId=s.Id AND a.AlertKey=CONCAT(N'renewal-',d.Days));

 INSERT dbo.TenantSubscriptionAlerts
  (ClientTenantId,TenantSubscriptionId,AlertKey,AlertType,Severity,Title,Message,ActionLabel)
 SELECT x.ClientTenantId,x.Id,CONCAT(N'status-',x.ToStatus,N'-',CONVERT(nvarchar(8),@Now,112)),
  N'Lifecycle',CASE WHEN x.ToStatus=N'PastDue' THEN N'Warning' ELSE N'Critical' END,
  CASE x.ToStatus WHEN N'PastDue' THEN N'Renewal payment pending' WHEN N'Suspended' THEN N'Subscription suspended'
       WHEN N'Cancelled' THEN N'Subscription cancelled' ELSE N'Subscription expired' END,
  x.Reason,N'Review subscription'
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

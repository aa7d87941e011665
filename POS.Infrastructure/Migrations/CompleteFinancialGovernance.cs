/*
 * Migration that adds financial audit export records, seeds finance permissions and approval
 * rules, and installs two stored procedures. Up runs three batches in order: the first creates the
 * table and seed rows, and the next two define the procedures. The export procedure records one
 * row per tenant and content hash. The period-close procedure checks journals, bank lines and
 * existing closed periods before it inserts a closed period. Down removes the procedures and the
 * table.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260803120000_CompleteFinancialGovernance")]
public class CompleteFinancialGovernance : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The table is created only when absent, so a rerun does not fail on it. The unique index
        // on tenant and hash allows one row per package content per tenant. The permission MERGE
        // is rerunnable, and OWNER receives only grants it does not already hold. The
        // approval-rule MERGE sets RequiresApproval=0 and no approver role only for newly inserted
        // rules. Rules that already exist keep those two settings.
        migrationBuilder.Sql(@"SET XACT_ABORT ON;
IF OBJECT_ID('dbo.FinancialAuditExports','U') IS NULL
BEGIN
 CREATE TABLE dbo.FinancialAuditExports(
  Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_FinancialAuditExports PRIMARY KEY,
  ClientTenantId int NOT NULL, OutletId int NULL, PeriodFrom date NOT NULL, PeriodTo date NOT NULL,
  FileName nvarchar(180) NOT NULL, ContentHash char(64) NOT NULL, RecordCount int NOT NULL,
  CreatedAt datetime2 NOT NULL CONSTRAINT DF_FinancialAuditExports_CreatedAt DEFAULT SYSUTCDATETIME(),
  CreatedBy nvarchar(120) NOT NULL,
  CONSTRAINT FK_FinancialAuditExports_ClientTenants FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
  CONSTRAINT FK_FinancialAuditExports_Outlets FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id)
 );
 CREATE UNIQUE INDEX UX_FinancialAuditExports_Tenant_Hash ON dbo.FinancialAuditExports(ClientTenantId,ContentHash);
 CREATE INDEX IX_FinancialAuditExports_Tenant_Created ON dbo.FinancialAuditExports(ClientTenantId,CreatedAt DESC);
END;

DECLARE @P TABLE(Code nvarchar(80),Name nvarchar(100),Description nvarchar(250),DisplayOrder int);
INSERT @P VALUES
 ('accounts.governance','Financial governance','Run readiness, close and immutable audit controls.',650),
 ('accounts.audit.export','Create audit snapshots','Create hash-verified immutable financial audit packages.',651);
MERGE dbo.Permissions t USING @P s ON t.Code=s.Code
WHEN MATCHED THEN UPDATE SET Name=s.Name,GroupName='Finance',Description=s.Description,DisplayOrder=s.DisplayOrder,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(s.Code,s.Name,'Finance',s.Description,s.DisplayOrder,1);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p
WHERE r.Code='OWNER' AND p.Code IN('accounts.governance','accounts.audit.export')
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions x WHERE x.RoleId=r.Id AND x.PermissionId=p.Id);

DECLARE @R TABLE(ActionCode nvarchar(80),ActionName nvarchar(120),Description nvarchar(250),DisplayOrder int);
INSERT @R VALUES
 ('finance.manual_journal','Post manual journal','Approval control for non-system journal entries.',410),
 ('finance.opening_balance','Set opening balance','Approval control for opening financial positions.',420),
 ('finance.customer_refund','Refund customer payment','Approval control for customer refunds and returns.',430),
 ('finance.period_reopen','Reopen accounting period','Approval control for reopening a locked period.',440);
MERGE dbo.ApprovalRules t USING @R s ON t.ActionCode=s.ActionCode
WHEN MATCHED THEN UPDATE SET ActionName=s.ActionName,GroupName='Finance',Description=s.Description,MinimumPermissionCode='accounts.governance',DisplayOrder=s.DisplayOrder,IsActive=1
WHEN NOT MATCHED THEN INSERT(ActionCode,ActionName,GroupName,Description,RequiresApproval,ApproverRoleId,MinimumPermissionCode,IsActive,DisplayOrder,UpdatedAt)
VALUES(s.ActionCode,s.ActionName,'Finance',s.Description,0,NULL,'accounts.governance',1,s.DisplayOrder,SYSUTCDATETIME());");

        // The application lock is owned by the transaction, so COMMIT or ROLLBACK releases it. Its
        // name is built from the tenant and hash, so only calls for the same package contend for
        // it. A repeat call with a hash already stored for that tenant inserts nothing and raises
        // no error. The first row's file name and period are kept.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Finance_RecordAuditExport
 @ClientTenantId int,@OutletId int=NULL,@PeriodFrom date,@PeriodTo date,@FileName nvarchar(180),@ContentHash char(64),@RecordCount int,@CreatedBy nvarchar(120)
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON; SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
 BEGIN TRY
  BEGIN TRAN;
  DECLARE @LockResource nvarchar(255)=CONCAT('finance:audit:',@ClientTenantId,':',@ContentHash);
  EXEC sys.sp_getapplock @Resource=@LockResource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=10000;
  IF NOT EXISTS(SELECT 1 FROM dbo.FinancialAuditExports WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND ContentHash=@ContentHash)
   INSERT dbo.FinancialAuditExports(ClientTenantId,OutletId,PeriodFrom,PeriodTo,FileName,ContentHash,RecordCount,CreatedBy)
   VALUES(@ClientTenantId,@OutletId,@PeriodFrom,@PeriodTo,@FileName,@ContentHash,@RecordCount,@CreatedBy);
  COMMIT;
 END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK; THROW; END CATCH
END;");

        // One lock per tenant makes closes for the same tenant wait on each other for up to 15
        // seconds. Each THROW inside TRY lands in CATCH, which rolls back and rethrows, so no
        // period row is left behind. The journal range ends before the day after @EndDate, so it
        // includes the whole last day. A journal with 100.00 debit and 99.99 credit differs by
        // .01, which is over .005, so the close is rejected. Bank lines with a NULL status also
        // block the close. A closed 1–31 January period overlaps a request for 15 January–15
        // February.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Finance_ClosePeriodGoverned
 @ClientTenantId int,@StartDate date,@EndDate date,@Name nvarchar(120),@UpdatedBy nvarchar(120)
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON; SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
 BEGIN TRY
  BEGIN TRAN;
  DECLARE @LockResource nvarchar(255)=CONCAT('finance:close:',@ClientTenantId);
  EXEC sys.sp_getapplock @Resource=@LockResource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;
  IF @EndDate<@StartDate THROW 51000,'Invalid accounting period.',1;
  IF EXISTS(SELECT 1 FROM dbo.FinancialJournals j JOIN dbo.FinancialJournalLines l ON l.FinancialJournalId=j.Id WHERE j.ClientTenantId=@ClientTenantId AND j.OccurredAt>=@StartDate AND j.OccurredAt<DATEADD(day,1,@EndDate) GROUP BY j.Id HAVING ABS(SUM(l.DebitAmount)-SUM(l.CreditAmount))>.005) THROW 51000,'Unbalanced journals must be corrected before close.',1;
  IF EXISTS(SELECT 1 FROM dbo.BankStatementLines WHERE ClientTenantId=@ClientTenantId AND StatementDate BETWEEN @StartDate AND @EndDate AND ISNULL(MatchStatus,'') NOT IN('Matched','Ignored')) THROW 51000,'Unmatched bank statement lines must be resolved before close.',1;
  IF EXISTS(SELECT 1 FROM dbo.AccountingPeriods WHERE ClientTenantId=@ClientTenantId AND Status='Closed' AND StartDate<=@EndDate AND EndDate>=@StartDate) THROW 51000,'This date range overlaps a closed accounting period.',1;
  INSERT dbo.AccountingPeriods(ClientTenantId,StartDate,EndDate,Name,Status,ClosedAt,ClosedBy,CreatedAt,UpdatedAt)
  VALUES(@ClientTenantId,@StartDate,@EndDate,@Name,'Closed',SYSUTCDATETIME(),@UpdatedBy,SYSUTCDATETIME(),SYSUTCDATETIME());
  COMMIT;
 END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK; THROW; END CATCH
END;");
    }
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The procedures are dropped before the table. The seeded permissions, role grants and
        // approval rules are left in place.
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Finance_ClosePeriodGoverned; DROP PROCEDURE IF EXISTS dbo.usp_Finance_RecordAuditExport; DROP TABLE IF EXISTS dbo.FinancialAuditExports;");
    }
}

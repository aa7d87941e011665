/*
 * Adds structured money-in, money-out, payroll, advance and reimbursement postings through raw SQL
 * run with session context IsSuperAdmin set. Up defines usp_Finance_EnsureAccounts, which inserts
 * fourteen system accounts for a tenant and outlet only where that code is missing. It then
 * creates FinancialOperations, with NetAmount computed as gross minus deduction, and seeds six new
 * account codes for outlets that have a tenant. usp_Finance_PostStructuredOperation does nothing
 * when the tenant already has that OperationId, and otherwise validates and writes one balanced
 * journal. For example, a Payroll of 1000 gross with 150 deducted debits the counter account 1000,
 * credits payment 850 and credits PAYROLL_DEDUCTION 150.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations{[DbContext(typeof(PosDbContext))][Migration("20260807120000_AddStructuredFinancialOperations")]
public class AddStructuredFinancialOperations:Migration{protected override void Up(MigrationBuilder m){m.Sql(@"SET XACT_ABORT ON;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_EnsureAccounts @ClientTenantId int,@OutletId int=NULL AS
BEGIN SET NOCOUNT ON;DECLARE @Now datetime2=SYSUTCDATETIME();DECLARE @A TABLE(Code nvarchar(50),Name nvarchar(160),AccountType nvarchar(40));
INSERT @A VALUES(''CASH'',''Cash on hand'',''Asset''),(''BANK'',''Bank / card / UPI'',''Asset''),(''RECEIVABLE'',''Customer receivables'',''Asset''),(''CUSTOMER_ADVANCE'',''Customer advances'',''Liability''),(''OUTPUT_TAX'',''Output tax payable'',''Liability''),(''SALES_REVENUE'',''POS sales revenue'',''Income''),(''REPAIR_REVENUE'',''Repair service revenue'',''Income''),(''OPERATING_EXPENSE'',''Operating expenses'',''Expense''),(''SALARY_EXPENSE'',''Employee salary expense'',''Expense''),(''PAYROLL_DEDUCTION'',''Payroll deductions payable'',''Liability''),(''EMPLOYEE_ADVANCE'',''Employee advances'',''Asset''),(''OTHER_INCOME'',''Other direct income'',''Income''),(''OTHER_EXPENSE'',''Other direct expense'',''Expense''),(''LOAN_PAYABLE'',''Loans payable'',''Liability'');
INSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt) SELECT @ClientTenantId,@OutletId,a.Code,a.Name,a.AccountType,''INR'',1,1,@Now,@Now FROM @A a WHERE NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts f WITH(UPDLOCK,HOLDLOCK) WHERE f.ClientTenantId=@ClientTenantId AND ((f.OutletId=@OutletId)OR(f.OutletId IS NULL AND @OutletId IS NULL)) AND f.Code=a.Code);END');
IF OBJECT_ID('dbo.FinancialOperations','U') IS NULL
BEGIN
 CREATE TABLE dbo.FinancialOperations(
  Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_FinancialOperations PRIMARY KEY,
  ClientTenantId int NOT NULL,OutletId int NOT NULL,OperationId uniqueidentifier NOT NULL,
  OperationType nvarchar(30) NOT NULL,Category nvarchar(80) NOT NULL,StaffUserId int NULL,
  PartyName nvarchar(160) NOT NULL,GrossAmount decimal(18,2) NOT NULL,DeductionAmount decimal(18,2) NOT NULL,
  NetAmount AS (GrossAmount-DeductionAmount) PERSISTED,PaymentAccountId int NOT NULL,CounterAccountId int NOT NULL,
  OccurredAt datetime2 NOT NULL,ReferenceNumber nvarchar(120) NOT NULL,Note nvarchar(500) NOT NULL,
  Status nvarchar(20) NOT NULL,CreatedAt datetime2 NOT NULL,CreatedBy nvarchar(150) NOT NULL,
  ReversedAt datetime2 NULL,ReversedBy nvarchar(150) NOT NULL CONSTRAINT DF_FinancialOperations_ReversedBy DEFAULT(''),ReversalReason nvarchar(500) NOT NULL CONSTRAINT DF_FinancialOperations_ReversalReason DEFAULT(''),
  CONSTRAINT FK_FinancialOperations_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
  CONSTRAINT FK_FinancialOperations_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
  CONSTRAINT FK_FinancialOperations_Staff FOREIGN KEY(StaffUserId) REFERENCES dbo.StaffUsers(Id),
  CONSTRAINT FK_FinancialOperations_PaymentAccount FOREIGN KEY(PaymentAccountId) REFERENCES dbo.FinancialAccounts(Id),
  CONSTRAINT FK_FinancialOperations_CounterAccount FOREIGN KEY(CounterAccountId) REFERENCES dbo.FinancialAccounts(Id),
  CONSTRAINT CK_FinancialOperations_Amounts CHECK(GrossAmount>0 AND DeductionAmount>=0 AND DeductionAmount<GrossAmount),
  CONSTRAINT CK_FinancialOperations_Type CHECK(OperationType IN('MoneyIn','MoneyOut','Payroll','EmployeeAdvance','Reimbursement'))
 );
 CREATE UNIQUE INDEX UX_FinancialOperations_Operation ON dbo.FinancialOperations(ClientTenantId,OperationId);
 CREATE INDEX IX_FinancialOperations_ScopeDate ON dbo.FinancialOperations(ClientTenantId,OutletId,OccurredAt DESC,Id DESC);
END;

DECLARE @Now datetime2=SYSUTCDATETIME();
DECLARE @A TABLE(Code nvarchar(50),Name nvarchar(160),AccountType nvarchar(40));
INSERT @A VALUES('SALARY_EXPENSE','Employee salary expense','Expense'),('PAYROLL_DEDUCTION','Payroll deductions payable','Liability'),('EMPLOYEE_ADVANCE','Employee advances','Asset'),('OTHER_INCOME','Other direct income','Income'),('OTHER_EXPENSE','Other direct expense','Expense'),('LOAN_PAYABLE','Loans payable','Liability');
INSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt)
SELECT o.ClientTenantId,o.Id,a.Code,a.Name,a.AccountType,'INR',1,1,@Now,@Now FROM dbo.Outlets o CROSS JOIN @A a
WHERE o.ClientTenantId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts f WHERE f.ClientTenantId=o.ClientTenantId AND f.OutletId=o.Id AND f.Code=a.Code);

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_PostStructuredOperation
 @ClientTenantId int,@OutletId int,@OperationType nvarchar(30),@Category nvarchar(80),@StaffUserId int=NULL,@PartyName nvarchar(160),
 @GrossAmount decimal(18,2),@DeductionAmount decimal(18,2),@PaymentAccountId int,@CounterAccountId int,@OccurredAt datetime2,
 @ReferenceNumber nvarchar(120),@Note nvarchar(500),@OperationId uniqueidentifier,@CreatedBy nvarchar(150)
AS BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
 BEGIN TRY BEGIN TRAN;
  IF EXISTS(SELECT 1 FROM dbo.FinancialOperations WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND OperationId=@OperationId) BEGIN COMMIT;RETURN;END;
  IF @OperationType NOT IN(''MoneyIn'',''MoneyOut'',''Payroll'',''EmployeeAdvance'',''Reimbursement'') THROW 51200,''Select a supported financial operation.'',1;
  IF @GrossAmount<=0 OR @DeductionAmount<0 OR @DeductionAmount>=@GrossAmount THROW 51201,''Enter valid gross and deduction amounts.'',1;
  IF NOT EXISTS(SELECT 1 FROM dbo.Outlets WHERE Id=@OutletId AND ClientTenantId=@ClientTenantId AND IsActive=1) THROW 51202,''Outlet was not found.'',1;
  IF NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts WHERE Id=@PaymentAccountId AND ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND AccountType=''Asset'' AND IsActive=1) THROW 51203,''Select an active outlet cash or bank account.'',1;
  IF NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts WHERE Id=@CounterAccountId AND ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND IsActive=1) THROW 51204,''Select a valid accounting category.'',1;
  IF @StaffUserId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.StaffUsers s WHERE s.Id=@StaffUserId AND s.ClientTenantId=@ClientTenantId AND s.IsActive=1 AND EXISTS(SELECT 1 FROM dbo.StaffUserOutlets so WHERE so.StaffUserId=s.Id AND so.OutletId=@OutletId)) THROW 51205,''Employee is not assigned to this outlet.'',1;
  IF @OperationType IN(''Payroll'',''EmployeeAdvance'',''Reimbursement'') AND @StaffUserId IS NULL THROW 51206,''Select an employee.'',1;
  EXEC dbo.usp_Finance_ValidateOpenPeriod @ClientTenantId,@OccurredAt;
  DECLARE @Net decimal(18,2)=@GrossAmount-@DeductionAmount,@Id bigint,@JournalId bigint,@Description nvarchar(300)=CONCAT(@Category,CASE WHEN NULLIF(@PartyName,'''') IS NULL THEN '''' ELSE CONCAT('' · '',@PartyName) END);
  INSERT dbo.FinancialOperations(ClientTenantId,OutletId,OperationId,OperationType,Category,StaffUserId,PartyName,GrossAmount,DeductionAmount,PaymentAccountId,CounterAccountId,OccurredAt,ReferenceNumber,Note,Status,CreatedAt,CreatedBy)
  VALUES(@ClientTenantId,@OutletId,@OperationId,@OperationType,@Category,@StaffUserId,LTRIM(RTRIM(@PartyName)),@GrossAmount,@DeductionAmount,@PaymentAccountId,@CounterAccountId,@OccurredAt,LTRIM(RTRIM(@ReferenceNumber)),LTRIM(RTRIM(@Note)),''Posted'',SYSUTCDATETIME(),@CreatedBy);
  SET @Id=SCOPE_IDENTITY();
  INSERT dbo.FinancialJournals(ClientTenantId,OutletId,TransactionGroupId,ReferenceType,ReferenceId,PostingKey,Description,OccurredAt,CreatedAt,CreatedBy)
  VALUES(@ClientTenantId,@OutletId,@OperationId,''FinancialOperation'',CONVERT(int,@Id),''POST'',@Description,@OccurredAt,SYSUTCDATETIME(),@CreatedBy);SET @JournalId=SCOPE_IDENTITY();
  IF @OperationType=''MoneyIn'' INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@JournalId,@PaymentAccountId,@Net,0,@Description),(@JournalId,@CounterAccountId,0,@Net,@Description);
  ELSE IF @OperationType=''Payroll'' BEGIN
   DECLARE @DeductionAccount int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''PAYROLL_DEDUCTION'');
   INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@JournalId,@CounterAccountId,@GrossAmount,0,@Description),(@JournalId,@PaymentAccountId,0,@Net,@Description);
   IF @DeductionAmount>0 INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@JournalId,@DeductionAccount,0,@DeductionAmount,@Description);
  END
  ELSE INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@JournalId,@CounterAccountId,@Net,0,@Description),(@JournalId,@PaymentAccountId,0,@Net,@Description);
  IF ABS((SELECT SUM(DebitAmount-CreditAmount) FROM dbo.FinancialJournalLines WHERE FinancialJournalId=@JournalId))>.005 THROW 51207,''Financial operation did not balance.'',1;
 COMMIT;END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;IF ERROR_NUMBER()=1205 THROW 51208,''Accounts were busy. Retry safely; duplicate posting is prevented.'',1;THROW;END CATCH END');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_ReverseStructuredOperation @ClientTenantId int,@Id bigint,@Reason nvarchar(500),@ReversedBy nvarchar(150)
AS BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;BEGIN TRY BEGIN TRAN;
 DECLARE @OutletId int,@OccurredAt datetime2,@OperationId uniqueidentifier;SELECT @OutletId=OutletId,@OccurredAt=OccurredAt,@OperationId=OperationId FROM dbo.FinancialOperations WITH(UPDLOCK,HOLDLOCK) WHERE Id=@Id AND ClientTenantId=@ClientTenantId AND Status=''Posted'';
 IF @OutletId IS NULL THROW 51210,''Posted operation was not found or is already reversed.'',1;DECLARE @ReversalAt datetime2=SYSUTCDATETIME();EXEC dbo.usp_Finance_ValidateOpenPeriod @ClientTenantId,@ReversalAt;
 DECLARE @Original bigint,@J bigint;SELECT @Original=Id FROM dbo.FinancialJournals WHERE ClientTenantId=@ClientTenantId AND ReferenceType=''FinancialOperation'' AND ReferenceId=CONVERT(int,@Id) AND PostingKey=''POST'';
 INSERT dbo.FinancialJournals(ClientTenantId,OutletId,TransactionGroupId,ReferenceType,ReferenceId,PostingKey,Description,OccurredAt,CreatedAt,CreatedBy) VALUES(@ClientTenantId,@OutletId,@OperationId,''FinancialOperation'',CONVERT(int,@Id),''REVERSAL'',CONCAT(''Reversal · '',@Reason),SYSUTCDATETIME(),SYSUTCDATETIME(),@ReversedBy);SET @J=SCOPE_IDENTITY();
 INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) SELECT @J,FinancialAccountId,CreditAmount,DebitAmount,CONCAT(''Reversal · '',@Reason) FROM dbo.FinancialJournalLines WHERE FinancialJournalId=@Original;
 UPDATE dbo.FinancialOperations SET Status=''Reversed'',ReversedAt=SYSUTCDATETIME(),ReversedBy=@ReversedBy,ReversalReason=@Reason WHERE Id=@Id;COMMIT;
END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH END');

DECLARE @P TABLE(Code nvarchar(80),Name nvarchar(100),Description nvarchar(250),DisplayOrder int);
INSERT @P VALUES('accounts.money.receive','Receive money','Record direct customer receipts, income, capital and advances.',652),('accounts.money.pay','Pay money','Record direct payments, refunds and other approved outflows.',653),('accounts.payroll','Manage payroll','Post employee salary, reimbursement and advance payments.',654),('accounts.operation.reverse','Reverse financial operations','Reverse posted structured operations with an audit reason.',655);
MERGE dbo.Permissions t USING @P s ON t.Code=s.Code WHEN MATCHED THEN UPDATE SET Name=s.Name,GroupName='Finance',Description=s.Description,DisplayOrder=s.DisplayOrder,IsActive=1 WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(s.Code,s.Name,'Finance',s.Description,s.DisplayOrder,1);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed) SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p WHERE r.Code='OWNER' AND p.Code IN('accounts.money.receive','accounts.money.pay','accounts.payroll','accounts.operation.reverse') AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions x WHERE x.RoleId=r.Id AND x.PermissionId=p.Id);

IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name='TenantFoundationPolicy' AND schema_id=SCHEMA_ID('Security')) AND NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID('dbo.FinancialOperations'))
BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialOperations');EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialOperations AFTER INSERT');END;");}
/// <summary>
/// Down first removes the filter and block predicates on dbo.FinancialOperations, each only when
/// sys.security_predicates still lists it, so the policy no longer refers to the table. It then
/// drops the reverse procedure, the post procedure and the table, and IF EXISTS turns each drop
/// into a no-op when that object is already gone. usp_Finance_EnsureAccounts, the seeded accounts,
/// the four finance permissions and their OWNER grants all stay in place. Dropping the table
/// deletes every operation row, while the FinancialJournals and FinancialJournalLines rows that the
/// post and reverse procedures wrote remain.
/// </summary>
protected override void Down(MigrationBuilder m){m.Sql(@"IF EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID('dbo.FinancialOperations') AND predicate_type_desc='FILTER') EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP FILTER PREDICATE ON dbo.FinancialOperations');
IF EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID('dbo.FinancialOperations') AND predicate_type_desc='BLOCK') EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP BLOCK PREDICATE ON dbo.FinancialOperations AFTER INSERT');
DROP PROCEDURE IF EXISTS dbo.usp_Finance_ReverseStructuredOperation;DROP PROCEDURE IF EXISTS dbo.usp_Finance_PostStructuredOperation;DROP TABLE IF EXISTS dbo.FinancialOperations;");}}
}

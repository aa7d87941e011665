/*
 * An EF Core migration that makes one raw SQL batch in Up and has an empty Down. The DbContext and
 * Migration attributes tie it to PosDbContext and fix its place in the migration order. The batch
 * is passed with suppressTransaction false, so it runs inside the migration's transaction.
 * XACT_ABORT ON makes any runtime error roll that transaction back, so a failure does not leave
 * half the steps applied. The session context key IsSuperAdmin is set to 1 before the first
 * change, and the steps then run in order: columns and tables, seeded accounts and permissions,
 * the tax procedure, and last the tenant filter and block predicates on the new tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Migration whose raw SQL adds statutory tax amounts to financial operations, creates the
/// recurring-rule, budget, receivable-allocation, accountant-integration and approval-threshold
/// tables, seeds five accounts per outlet and five Finance permissions, and defines the tax-posting
/// procedure. Every step checks for what it creates first, so it can run over a partly migrated
/// database without failing. The exception is the two filtered unique indexes, which are created
/// without a check.
/// </summary>
[DbContext(typeof(PosDbContext)), Migration("20260807140000_AddAdvancedFinancialControls")]
public sealed class AddAdvancedFinancialControls : Migration
{
    /// <summary>
    /// The seed adds the five accounts only to outlets that have a tenant, skipping any outlet that
    /// already has that code, and grants the five permissions only to roles coded OWNER that lack
    /// them. The procedure locks the operation row, throws 51300 when it is missing, and stores
    /// amounts only until a TAX journal exists. It then posts one TAX journal with a balanced pair
    /// of lines per positive amount. For example, Tds 100 and Gst 18 give four lines:
    /// PAYROLL_DEDUCTION debit 100, TDS_PAYABLE credit 100, INPUT_TAX debit 18, counter account
    /// credit 18. A second call after posting writes nothing new.
    /// </summary>
    protected override void Up(MigrationBuilder m)
    { m.Sql("""
SET XACT_ABORT ON;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;

IF COL_LENGTH('dbo.FinancialOperations','TdsAmount') IS NULL ALTER TABLE dbo.FinancialOperations ADD TdsAmount decimal(18,2) NOT NULL CONSTRAINT DF_FinancialOperations_Tds DEFAULT(0);
IF COL_LENGTH('dbo.FinancialOperations','ProfessionalTaxAmount') IS NULL ALTER TABLE dbo.FinancialOperations ADD ProfessionalTaxAmount decimal(18,2) NOT NULL CONSTRAINT DF_FinancialOperations_PT DEFAULT(0);
IF COL_LENGTH('dbo.FinancialOperations','EmployeeContributionAmount') IS NULL ALTER TABLE dbo.FinancialOperations ADD EmployeeContributionAmount decimal(18,2) NOT NULL CONSTRAINT DF_FinancialOperations_EmployeeContribution DEFAULT(0);
IF COL_LENGTH('dbo.FinancialOperations','EmployerContributionAmount') IS NULL ALTER TABLE dbo.FinancialOperations ADD EmployerContributionAmount decimal(18,2) NOT NULL CONSTRAINT DF_FinancialOperations_EmployerContribution DEFAULT(0);
IF COL_LENGTH('dbo.FinancialOperations','GstAmount') IS NULL ALTER TABLE dbo.FinancialOperations ADD GstAmount decimal(18,2) NOT NULL CONSTRAINT DF_FinancialOperations_Gst DEFAULT(0);
IF COL_LENGTH('dbo.FinancialOperations','TaxTreatment') IS NULL ALTER TABLE dbo.FinancialOperations ADD TaxTreatment nvarchar(30) NOT NULL CONSTRAINT DF_FinancialOperations_TaxTreatment DEFAULT('Salary');

IF OBJECT_ID('dbo.RecurringFinancialRules','U') IS NULL CREATE TABLE dbo.RecurringFinancialRules(
 Id int IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,Name nvarchar(160) NOT NULL,Category nvarchar(80) NOT NULL,Amount decimal(18,2) NOT NULL,
 PaymentAccountId int NOT NULL,ExpenseAccountId int NOT NULL,Frequency nvarchar(20) NOT NULL,NextRunDate date NOT NULL,EndDate date NULL,PartyName nvarchar(160) NOT NULL,Note nvarchar(500) NOT NULL,
 AutoPost bit NOT NULL,IsActive bit NOT NULL,LastPostedAt datetime2 NULL,CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL,
 CONSTRAINT FK_RecurringFinancialRules_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_RecurringFinancialRules_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),
 CONSTRAINT FK_RecurringFinancialRules_Payment FOREIGN KEY(PaymentAccountId) REFERENCES dbo.FinancialAccounts(Id),CONSTRAINT FK_RecurringFinancialRules_Expense FOREIGN KEY(ExpenseAccountId) REFERENCES dbo.FinancialAccounts(Id),
 CONSTRAINT CK_RecurringFinancialRules_Amount CHECK(Amount>0),CONSTRAINT CK_RecurringFinancialRules_Frequency CHECK(Frequency IN('Weekly','Monthly','Quarterly','Yearly')));

IF OBJECT_ID('dbo.FinancialBudgets','U') IS NULL CREATE TABLE dbo.FinancialBudgets(
 Id int IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,FinancialAccountId int NOT NULL,PeriodStart date NOT NULL,PeriodEnd date NOT NULL,BudgetAmount decimal(18,2) NOT NULL,Note nvarchar(500) NOT NULL,CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL,
 CONSTRAINT FK_FinancialBudgets_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_FinancialBudgets_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),CONSTRAINT FK_FinancialBudgets_Account FOREIGN KEY(FinancialAccountId) REFERENCES dbo.FinancialAccounts(Id),CONSTRAINT UX_FinancialBudgets UNIQUE(ClientTenantId,OutletId,FinancialAccountId,PeriodStart,PeriodEnd),CONSTRAINT CK_FinancialBudgets_Dates CHECK(PeriodEnd>=PeriodStart),CONSTRAINT CK_FinancialBudgets_Amount CHECK(BudgetAmount>=0));

IF OBJECT_ID('dbo.ReceivableAllocations','U') IS NULL CREATE TABLE dbo.ReceivableAllocations(
 Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,InvoiceId int NOT NULL,Amount decimal(18,2) NOT NULL,AllocatedAt datetime2 NOT NULL,ReferenceNumber nvarchar(120) NOT NULL,Note nvarchar(500) NOT NULL,OperationId uniqueidentifier NOT NULL,CreatedBy nvarchar(150) NOT NULL,
 CONSTRAINT FK_ReceivableAllocations_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_ReceivableAllocations_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),CONSTRAINT FK_ReceivableAllocations_Invoice FOREIGN KEY(InvoiceId) REFERENCES dbo.Invoices(Id),CONSTRAINT UX_ReceivableAllocations_Operation UNIQUE(ClientTenantId,OperationId),CONSTRAINT CK_ReceivableAllocations_Amount CHECK(Amount>0));

IF OBJECT_ID('dbo.AccountantIntegrations','U') IS NULL CREATE TABLE dbo.AccountantIntegrations(
 Id int IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,Provider nvarchar(40) NOT NULL,CompanyName nvarchar(160) NOT NULL,ExportFormat nvarchar(20) NOT NULL,ExternalTenantKey nvarchar(160) NOT NULL,AutoExport bit NOT NULL,IsActive bit NOT NULL,CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL,
 CONSTRAINT FK_AccountantIntegrations_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT UX_AccountantIntegrations UNIQUE(ClientTenantId,Provider));

IF OBJECT_ID('dbo.FinancialApprovalThresholds','U') IS NULL CREATE TABLE dbo.FinancialApprovalThresholds(
 Id int IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NULL,ActionCode nvarchar(80) NOT NULL,ThresholdAmount decimal(18,2) NOT NULL,ApproverRoleId int NULL,IsActive bit NOT NULL,CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL,
 CONSTRAINT FK_FinancialApprovalThresholds_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_FinancialApprovalThresholds_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),CONSTRAINT FK_FinancialApprovalThresholds_Role FOREIGN KEY(ApproverRoleId) REFERENCES dbo.Roles(Id),CONSTRAINT CK_FinancialApprovalThresholds_Amount CHECK(ThresholdAmount>=0));
CREATE UNIQUE INDEX UX_FinancialApprovalThresholds_Scope ON dbo.FinancialApprovalThresholds(ClientTenantId,OutletId,ActionCode) WHERE OutletId IS NOT NULL;
CREATE UNIQUE INDEX UX_FinancialApprovalThresholds_Tenant ON dbo.FinancialApprovalThresholds(ClientTenantId,ActionCode) WHERE OutletId IS NULL;

DECLARE @Now datetime2=SYSUTCDATETIME();DECLARE @A TABLE(Code nvarchar(50),Name nvarchar(160),AccountType nvarchar(40));
INSERT @A VALUES('INPUT_TAX','Input GST receivable','Asset'),('TDS_PAYABLE','TDS payable','Liability'),('PROFESSIONAL_TAX','Professional tax payable','Liability'),('EMPLOYEE_CONTRIBUTION','Employee PF / ESI payable','Liability'),('EMPLOYER_CONTRIBUTION','Employer PF / ESI expense','Expense');
INSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt)
SELECT o.ClientTenantId,o.Id,a.Code,a.Name,a.AccountType,'INR',1,1,@Now,@Now FROM dbo.Outlets o CROSS JOIN @A a WHERE o.ClientTenantId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts f WHERE f.ClientTenantId=o.ClientTenantId AND f.OutletId=o.Id AND f.Code=a.Code);

DECLARE @P TABLE(Code nvarchar(80),Name nvarchar(100),Description nvarchar(250),DisplayOrder int);INSERT @P VALUES
('accounts.recurring','Manage recurring expenses','Schedule and post recurring outlet expenses.',656),('accounts.budget','Manage budgets','Set outlet account budgets and review variance.',657),('accounts.receivable.allocate','Allocate receivables','Allocate direct receipts to specific customer invoices.',658),('accounts.integration','Manage accountant integrations','Configure accountant export providers and company mappings.',659),('accounts.threshold.manage','Manage financial approval thresholds','Set amount-based approvals by outlet and financial action.',660);
MERGE dbo.Permissions t USING @P s ON t.Code=s.Code WHEN MATCHED THEN UPDATE SET Name=s.Name,GroupName='Finance',Description=s.Description,DisplayOrder=s.DisplayOrder,IsActive=1 WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(s.Code,s.Name,'Finance',s.Description,s.DisplayOrder,1);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed) SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p WHERE r.Code='OWNER' AND p.Code IN('accounts.recurring','accounts.budget','accounts.receivable.allocate','accounts.integration','accounts.threshold.manage') AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions x WHERE x.RoleId=r.Id AND x.PermissionId=p.Id);

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_ApplyOperationTax
 @ClientTenantId int,@OperationId uniqueidentifier,@Tds decimal(18,2),@ProfessionalTax decimal(18,2),@EmployeeContribution decimal(18,2),@EmployerContribution decimal(18,2),@Gst decimal(18,2),@TaxTreatment nvarchar(30),@CreatedBy nvarchar(150)
AS BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;BEGIN TRY BEGIN TRAN;
 DECLARE @Id bigint,@OutletId int,@OccurredAt datetime2,@Counter int;SELECT @Id=Id,@OutletId=OutletId,@OccurredAt=OccurredAt,@Counter=CounterAccountId FROM dbo.FinancialOperations WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND OperationId=@OperationId;
 IF @Id IS NULL THROW 51300,''Financial operation was not found.'',1;
 UPDATE dbo.FinancialOperations SET TdsAmount=@Tds,ProfessionalTaxAmount=@ProfessionalTax,EmployeeContributionAmount=@EmployeeContribution,EmployerContributionAmount=@EmployerContribution,GstAmount=@Gst,TaxTreatment=@TaxTreatment WHERE Id=@Id AND NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals WHERE ClientTenantId=@ClientTenantId AND ReferenceType=''FinancialOperation'' AND ReferenceId=CONVERT(int,@Id) AND PostingKey=''TAX'');
 IF NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals WHERE ClientTenantId=@ClientTenantId AND ReferenceType=''FinancialOperation'' AND ReferenceId=CONVERT(int,@Id) AND PostingKey=''TAX'') AND (@Tds+@ProfessionalTax+@EmployeeContribution+@EmployerContribution+@Gst)>0
 BEGIN
  DECLARE @J bigint,@PayrollDeduction int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''PAYROLL_DEDUCTION''),@TdsAccount int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''TDS_PAYABLE''),@Pt int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''PROFESSIONAL_TAX''),@Employee int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''EMPLOYEE_CONTRIBUTION''),@Employer int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''EMPLOYER_CONTRIBUTION''),@InputTax int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''INPUT_TAX'');
  INSERT dbo.FinancialJournals(ClientTenantId,OutletId,TransactionGroupId,ReferenceType,ReferenceId,PostingKey,Description,OccurredAt,CreatedAt,CreatedBy) VALUES(@ClientTenantId,@OutletId,@OperationId,''FinancialOperation'',CONVERT(int,@Id),''TAX'',''Payroll and contractor statutory treatment'',@OccurredAt,SYSUTCDATETIME(),@CreatedBy);SET @J=SCOPE_IDENTITY();
  IF @Tds>0 INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@J,@PayrollDeduction,@Tds,0,''TDS allocation''),(@J,@TdsAccount,0,@Tds,''TDS payable'');
  IF @ProfessionalTax>0 INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@J,@PayrollDeduction,@ProfessionalTax,0,''Professional tax allocation''),(@J,@Pt,0,@ProfessionalTax,''Professional tax payable'');
  IF @EmployeeContribution>0 INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@J,@PayrollDeduction,@EmployeeContribution,0,''Employee contribution allocation''),(@J,@Employee,0,@EmployeeContribution,''Employee PF / ESI payable'');
  IF @EmployerContribution>0 INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@J,@Employer,@EmployerContribution,0,''Employer contribution expense''),(@J,@Employee,0,@EmployerContribution,''Employer contribution payable'');
  IF @Gst>0 INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo) VALUES(@J,@InputTax,@Gst,0,''Eligible input GST''),(@J,@Counter,0,@Gst,''Expense GST reclassification'');
 END COMMIT;END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH END');

IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name='TenantFoundationPolicy' AND schema_id=SCHEMA_ID('Security'))
BEGIN
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID('dbo.RecurringFinancialRules')) EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.RecurringFinancialRules, ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.RecurringFinancialRules AFTER INSERT');
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID('dbo.FinancialBudgets')) EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialBudgets, ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialBudgets AFTER INSERT');
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID('dbo.ReceivableAllocations')) EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ReceivableAllocations, ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ReceivableAllocations AFTER INSERT');
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID('dbo.AccountantIntegrations')) EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.AccountantIntegrations, ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.AccountantIntegrations AFTER INSERT');
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID('dbo.FinancialApprovalThresholds')) EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialApprovalThresholds, ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialApprovalThresholds AFTER INSERT');
END;
""",false); }
    /// <summary>
    /// Down leaves the schema, seeded accounts, permissions and procedure in place, so rolling back
    /// this migration changes nothing.
    /// </summary>
    protected override void Down(MigrationBuilder m){}
}

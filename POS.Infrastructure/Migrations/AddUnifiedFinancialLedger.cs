/*
 * Adds a double-entry financial ledger to the database by running raw T-SQL from an EF Core
 * migration. Up creates tables for accounts, journals and journal lines. It adds a procedure that
 * seeds a fixed chart of accounts per tenant and outlet, and a procedure that posts one balanced
 * debit/credit pair at most once per reference and key. AFTER INSERT triggers on invoices,
 * payments, jobsheets, jobsheet deliveries and operating expenses call that posting procedure, so
 * ledger rows are written inside the same statement as the operational row. Up also defines a
 * jobsheet delivery procedure whose insert fires the delivery trigger, seeds accounts for existing
 * outlets, extends a tenant security policy when one exists, and grants two finance permissions to
 * owner and manager roles.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Bound to PosDbContext under the id in the Migration attribute, which EF Core uses to order
    /// this migration and record it as applied. Up and Down each send a single raw SQL batch
    /// instead of builder operations.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260803090000_AddUnifiedFinancialLedger")]
    public sealed class AddUnifiedFinancialLedger : Migration
    {
        /// <summary>
        /// Up runs everything in one batch with XACT_ABORT on, so an error aborts the whole batch.
        /// Tables are created only when missing. Procedures and triggers use CREATE OR ALTER inside
        /// EXEC because CREATE PROCEDURE must start its own batch, which is why their inner quotes
        /// are doubled. usp_Jobsheet_Deliver locks the jobsheet row and requires Due minus cash and
        /// online plus refund to land within 0.01 of zero: Repair 500, Parts 200 and Advance 300
        /// give Due 400, settled by Cash 250 and Online 150. Its insert fires the delivery trigger,
        /// which posts the advance, cash, online and refund pairs.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // usp_Finance_PostPair returns early when the amount is zero or negative, which keeps
            // every line within the one-sided CHECK. It also returns when a journal with the same
            // tenant, reference type, reference id and posting key already exists, so a repeated
            // call posts nothing; the unique index backs that rule. Otherwise it inserts one
            // journal and two equal lines, debit then credit. For example, an invoice with
            // SubTotal 1000, Discount 100 and Tax 162 gives Net 900 and posts RECEIVABLE 900
            // against SALES_REVENUE and RECEIVABLE 162 against OUTPUT_TAX. A discount above the
            // subtotal clamps Net to 0, so no revenue journal is written.
            migrationBuilder.Sql(@"SET XACT_ABORT ON;

IF COL_LENGTH(N'dbo.Jobsheets',N'AdvancePaymentMethod') IS NULL
 ALTER TABLE dbo.Jobsheets ADD AdvancePaymentMethod nvarchar(20) NOT NULL CONSTRAINT DF_Jobsheets_AdvancePaymentMethod DEFAULT('Cash');

IF OBJECT_ID(N'dbo.FinancialAccounts',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.FinancialAccounts(
  Id int IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NULL,Code nvarchar(50) NOT NULL,
  Name nvarchar(160) NOT NULL,AccountType nvarchar(40) NOT NULL,CurrencyCode char(3) NOT NULL CONSTRAINT DF_FinancialAccounts_Currency DEFAULT('INR'),
  IsSystem bit NOT NULL CONSTRAINT DF_FinancialAccounts_System DEFAULT(1),IsActive bit NOT NULL CONSTRAINT DF_FinancialAccounts_Active DEFAULT(1),
  CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NOT NULL,
  CONSTRAINT FK_FinancialAccounts_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id));
 CREATE UNIQUE INDEX UX_FinancialAccounts_ScopeCode ON dbo.FinancialAccounts(ClientTenantId,OutletId,Code);
 CREATE INDEX IX_FinancialAccounts_TenantType ON dbo.FinancialAccounts(ClientTenantId,AccountType,IsActive);
END;

IF OBJECT_ID(N'dbo.FinancialJournals',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.FinancialJournals(
  Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NULL,TransactionGroupId uniqueidentifier NOT NULL,
  ReferenceType nvarchar(50) NOT NULL,ReferenceId int NOT NULL,PostingKey nvarchar(100) NOT NULL,Description nvarchar(300) NOT NULL,
  OccurredAt datetime2 NOT NULL,CreatedAt datetime2 NOT NULL,CreatedBy nvarchar(150) NOT NULL);
 CREATE UNIQUE INDEX UX_FinancialJournals_Idempotency ON dbo.FinancialJournals(ClientTenantId,ReferenceType,ReferenceId,PostingKey);
 CREATE INDEX IX_FinancialJournals_TenantOutletDate ON dbo.FinancialJournals(ClientTenantId,OutletId,OccurredAt DESC);
END;

IF OBJECT_ID(N'dbo.FinancialJournalLines',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.FinancialJournalLines(
  Id bigint IDENTITY PRIMARY KEY,FinancialJournalId bigint NOT NULL,FinancialAccountId int NOT NULL,
  DebitAmount decimal(18,2) NOT NULL CONSTRAINT DF_FinancialLines_Debit DEFAULT(0),CreditAmount decimal(18,2) NOT NULL CONSTRAINT DF_FinancialLines_Credit DEFAULT(0),Memo nvarchar(240) NOT NULL CONSTRAINT DF_FinancialLines_Memo DEFAULT(''),
  CONSTRAINT CK_FinancialLines_OneSide CHECK((DebitAmount>0 AND CreditAmount=0) OR(CreditAmount>0 AND DebitAmount=0)),
  CONSTRAINT FK_FinancialLines_Journal FOREIGN KEY(FinancialJournalId) REFERENCES dbo.FinancialJournals(Id) ON DELETE CASCADE,
  CONSTRAINT FK_FinancialLines_Account FOREIGN KEY(FinancialAccountId) REFERENCES dbo.FinancialAccounts(Id));
 CREATE INDEX IX_FinancialLines_AccountJournal ON dbo.FinancialJournalLines(FinancialAccountId,FinancialJournalId);
END;

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_EnsureAccounts @ClientTenantId int,@OutletId int AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @Now datetime2=SYSUTCDATETIME();
 DECLARE @A TABLE(Code nvarchar(50),Name nvarchar(160),AccountType nvarchar(40));
 INSERT @A VALUES
 (''CASH'',''Cash on hand'',''Asset''),(''BANK'',''Bank / card / UPI'',''Asset''),(''RECEIVABLE'',''Customer receivables'',''Asset''),
 (''CUSTOMER_ADVANCE'',''Customer advances'',''Liability''),(''OUTPUT_TAX'',''Output tax payable'',''Liability''),
 (''SALES_REVENUE'',''POS sales revenue'',''Income''),(''REPAIR_REVENUE'',''Repair service revenue'',''Income''),
 (''OPERATING_EXPENSE'',''Operating expenses'',''Expense'');
 INSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt)
 SELECT @ClientTenantId,@OutletId,a.Code,a.Name,a.AccountType,''INR'',1,1,@Now,@Now FROM @A a
 WHERE NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts f WITH(UPDLOCK,HOLDLOCK) WHERE f.ClientTenantId=@ClientTenantId AND f.OutletId=@OutletId AND f.Code=a.Code);
END');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_PostPair
 @ClientTenantId int,@OutletId int,@ReferenceType nvarchar(50),@ReferenceId int,@PostingKey nvarchar(100),@Description nvarchar(300),
 @OccurredAt datetime2,@DebitCode nvarchar(50),@CreditCode nvarchar(50),@Amount decimal(18,2),@CreatedBy nvarchar(150)=''SYSTEM'' AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON;
 IF @Amount<=0 RETURN;
 EXEC dbo.usp_Finance_EnsureAccounts @ClientTenantId,@OutletId;
 IF EXISTS(SELECT 1 FROM dbo.FinancialJournals WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND ReferenceType=@ReferenceType AND ReferenceId=@ReferenceId AND PostingKey=@PostingKey) RETURN;
 DECLARE @DebitId int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=@DebitCode);
 DECLARE @CreditId int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=@CreditCode);
 IF @DebitId IS NULL OR @CreditId IS NULL THROW 51000,''Financial account configuration is incomplete.'',1;
 DECLARE @J bigint;
 INSERT dbo.FinancialJournals(ClientTenantId,OutletId,TransactionGroupId,ReferenceType,ReferenceId,PostingKey,Description,OccurredAt,CreatedAt,CreatedBy)
 VALUES(@ClientTenantId,@OutletId,NEWID(),@ReferenceType,@ReferenceId,@PostingKey,@Description,@OccurredAt,SYSUTCDATETIME(),@CreatedBy);
 SET @J=SCOPE_IDENTITY();
 INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo)
 VALUES(@J,@DebitId,@Amount,0,@Description),(@J,@CreditId,0,@Amount,@Description);
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Invoices ON dbo.Invoices AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Return bit,@Sub decimal(18,2),@Discount decimal(18,2),@Tax decimal(18,2),@At datetime2,@No nvarchar(80);
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,IsSalesReturn,SubTotal,Discount,Tax,InvoiceDate,InvoiceNumber FROM inserted WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Tax,@At,@No;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @Net decimal(18,2)=CASE WHEN @Sub-@Discount<0 THEN 0 ELSE @Sub-@Discount END;
  IF @Return=0 BEGIN
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''REVENUE'',''POS sale revenue'',@At,''RECEIVABLE'',''SALES_REVENUE'',@Net;
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''TAX'',''Output tax on POS sale'',@At,''RECEIVABLE'',''OUTPUT_TAX'',@Tax;
  END ELSE BEGIN
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''REVENUE_REVERSAL'',''Sales return revenue reversal'',@At,''SALES_REVENUE'',''RECEIVABLE'',@Net;
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''TAX_REVERSAL'',''Sales return tax reversal'',@At,''OUTPUT_TAX'',''RECEIVABLE'',@Tax;
  END;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Tax,@At,@No;
 END CLOSE c;DEALLOCATE c;
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Payments ON dbo.Payments AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Invoice int,@Tenant int,@Outlet int,@Return bit,@Amount decimal(18,2),@Method int,@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT p.Id,p.InvoiceId,i.ClientTenantId,i.OutletId,i.IsSalesReturn,p.Amount,p.Method,p.PaymentDate FROM inserted p JOIN dbo.Invoices i ON i.Id=p.InvoiceId WHERE i.ClientTenantId IS NOT NULL AND i.OutletId IS NOT NULL;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Invoice,@Tenant,@Outlet,@Return,@Amount,@Method,@At;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @Tender nvarchar(50)=CASE WHEN @Method=0 THEN ''CASH'' ELSE ''BANK'' END;
  IF @Return=0 EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Payment'',@Id,''SETTLEMENT'',''Invoice payment received'',@At,@Tender,''RECEIVABLE'',@Amount;
  ELSE EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Refund'',@Id,''SETTLEMENT'',''Sales return refund'',@At,''RECEIVABLE'',@Tender,@Amount;
  FETCH NEXT FROM c INTO @Id,@Invoice,@Tenant,@Outlet,@Return,@Amount,@Method,@At;
 END CLOSE c;DEALLOCATE c;
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_JobsheetAdvance ON dbo.Jobsheets AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Amount decimal(18,2),@At datetime2,@Method nvarchar(20);
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,AdvanceAmount,ReceivedAt,AdvancePaymentMethod FROM inserted WHERE AdvanceAmount>0;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Amount,@At,@Method;
 WHILE @@FETCH_STATUS=0 BEGIN DECLARE @Tender nvarchar(50)=CASE WHEN UPPER(@Method)=''CASH'' THEN ''CASH'' ELSE ''BANK'' END;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Jobsheet'',@Id,''ADVANCE'',''Jobsheet customer advance'',@At,@Tender,''CUSTOMER_ADVANCE'',@Amount;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Amount,@At,@Method;END
 CLOSE c;DEALLOCATE c;
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_JobsheetDelivery ON dbo.JobsheetDeliveries AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Repair decimal(18,2),@Parts decimal(18,2),@Advance decimal(18,2),@Cash decimal(18,2),@Online decimal(18,2),@Return decimal(18,2),@At datetime2,@By nvarchar(150),@AdvanceMethod nvarchar(20);
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT d.Id,d.ClientTenantId,d.OutletId,d.RepairAmount,d.PartsAmount,d.AdvanceAdjusted,d.CashAmount,d.OnlineAmount,d.ReturnAmount,d.DeliveredAt,d.DeliveredBy,j.AdvancePaymentMethod FROM inserted d JOIN dbo.Jobsheets j ON j.Id=d.JobsheetId;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Repair,@Parts,@Advance,@Cash,@Online,@Return,@At,@By,@AdvanceMethod;
 WHILE @@FETCH_STATUS=0 BEGIN
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''ADVANCE_APPLIED'',''Customer advance applied'',@At,''CUSTOMER_ADVANCE'',''REPAIR_REVENUE'',@Advance,@By;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''CASH_RECEIPT'',''Repair payment received in cash'',@At,''CASH'',''REPAIR_REVENUE'',@Cash,@By;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''BANK_RECEIPT'',''Repair payment received online'',@At,''BANK'',''REPAIR_REVENUE'',@Online,@By;
  DECLARE @RefundAccount nvarchar(50)=CASE WHEN @Cash>0 THEN ''CASH'' WHEN @Online>0 THEN ''BANK'' WHEN UPPER(@AdvanceMethod)=''CASH'' THEN ''CASH'' ELSE ''BANK'' END;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''CUSTOMER_REFUND'',''Repair payment refunded'',@At,''REPAIR_REVENUE'',@RefundAccount,@Return,@By;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Repair,@Parts,@Advance,@Cash,@Online,@Return,@At,@By,@AdvanceMethod;
 END CLOSE c;DEALLOCATE c;
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_OperatingExpense ON dbo.OperatingExpenses AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Amount decimal(18,2),@Method nvarchar(40),@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,Amount+TaxAmount,PaymentMethod,ExpenseDate FROM inserted WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL AND IsDeleted=0;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Amount,@Method,@At;
 WHILE @@FETCH_STATUS=0 BEGIN DECLARE @Tender nvarchar(50)=CASE WHEN UPPER(@Method)=''CASH'' THEN ''CASH'' ELSE ''BANK'' END;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''OperatingExpense'',@Id,''EXPENSE'',''Operating expense paid'',@At,''OPERATING_EXPENSE'',@Tender,@Amount;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Amount,@Method,@At;END
 CLOSE c;DEALLOCATE c;
END');

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Jobsheet_Deliver @ClientTenantId int,@JobsheetId int,@CashAmount decimal(18,2),@OnlineAmount decimal(18,2),@ReturnAmount decimal(18,2),@Comment nvarchar(1000),@DeliveredBy nvarchar(150) AS
BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
BEGIN TRY BEGIN TRAN;
 DECLARE @OutletId int,@Repair decimal(18,2),@Advance decimal(18,2),@Parts decimal(18,2),@Due decimal(18,2),@Balance decimal(18,2),@Old nvarchar(40);
 SELECT @OutletId=OutletId,@Repair=EstimatedAmount,@Advance=AdvanceAmount,@Old=Status FROM dbo.Jobsheets WITH(UPDLOCK,ROWLOCK) WHERE Id=@JobsheetId AND ClientTenantId=@ClientTenantId;
 IF @OutletId IS NULL THROW 51000,''Jobsheet was not found.'',1;
 IF @Old=''Delivered'' OR EXISTS(SELECT 1 FROM dbo.JobsheetDeliveries WHERE JobsheetId=@JobsheetId) THROW 51000,''Jobsheet settlement is already recorded.'',1;
 IF @CashAmount<0 OR @OnlineAmount<0 OR @ReturnAmount<0 THROW 51000,''Payment values cannot be negative.'',1;
 IF @Old=''Cancelled'' BEGIN
  IF @CashAmount<>0 OR @OnlineAmount<>0 OR ABS(@ReturnAmount-@Advance)>0.01 THROW 51000,''A cancelled jobsheet must refund its complete advance amount.'',1;
  INSERT dbo.JobsheetDeliveries(ClientTenantId,JobsheetId,OutletId,RepairAmount,PartsAmount,AdvanceAdjusted,CashAmount,OnlineAmount,ReturnAmount,BalanceAmount,Comment,DeliveredAt,DeliveredBy)
  VALUES(@ClientTenantId,@JobsheetId,@OutletId,0,0,@Advance,0,0,@ReturnAmount,0,@Comment,SYSUTCDATETIME(),@DeliveredBy);
  INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,UpdatedBy,CreatedAt) VALUES(@ClientTenantId,@JobsheetId,@Old,@Old,CONCAT(''Advance refunded. '',@Comment),@DeliveredBy,SYSUTCDATETIME());
  COMMIT;RETURN;
 END;
 IF @Old<>''Ready for Delivery'' THROW 51000,''Jobsheet must be ready for delivery before settlement.'',1;
 SELECT @Parts=COALESCE(SUM(LineTotal),0) FROM dbo.JobsheetRepairItems WHERE JobsheetId=@JobsheetId;
 SET @Due=@Repair+@Parts-@Advance;SET @Balance=@Due-@CashAmount-@OnlineAmount+@ReturnAmount;
 IF ABS(@Balance)>0.01 THROW 51000,''Payment must settle the jobsheet balance.'',1;
 INSERT dbo.JobsheetDeliveries(ClientTenantId,JobsheetId,OutletId,RepairAmount,PartsAmount,AdvanceAdjusted,CashAmount,OnlineAmount,ReturnAmount,BalanceAmount,Comment,DeliveredAt,DeliveredBy)
 VALUES(@ClientTenantId,@JobsheetId,@OutletId,@Repair,@Parts,@Advance,@CashAmount,@OnlineAmount,@ReturnAmount,@Balance,@Comment,SYSUTCDATETIME(),@DeliveredBy);
 UPDATE dbo.Jobsheets SET Status=''Delivered'',UpdatedAt=SYSUTCDATETIME() WHERE Id=@JobsheetId;
 INSERT dbo.JobsheetStatusHistory(ClientTenantId,JobsheetId,FromStatus,ToStatus,Comment,UpdatedBy,CreatedAt)VALUES(@ClientTenantId,@JobsheetId,@Old,''Delivered'',@Comment,@DeliveredBy,SYSUTCDATETIME());
 COMMIT;END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH END');

-- Create the common chart for every existing active outlet. Historical operational rows remain untouched.
DECLARE @Tenant int,@Outlet int;
DECLARE seed CURSOR LOCAL FAST_FORWARD FOR SELECT ClientTenantId,Id FROM dbo.Outlets WHERE ClientTenantId IS NOT NULL;
OPEN seed;FETCH NEXT FROM seed INTO @Tenant,@Outlet;
WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_Finance_EnsureAccounts @Tenant,@Outlet;FETCH NEXT FROM seed INTO @Tenant,@Outlet;END
CLOSE seed;DEALLOCATE seed;

IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
BEGIN
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.FinancialAccounts')) BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialAccounts'); EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialAccounts AFTER INSERT'); END;
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.FinancialJournals')) BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialJournals'); EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.FinancialJournals AFTER INSERT'); END;
END;

DECLARE @Permissions TABLE(Code nvarchar(80),Name nvarchar(100),Description nvarchar(250),DisplayOrder int);
INSERT @Permissions VALUES(N'accounts.view',N'View financial accounts',N'View outlet accounts, balances and financial journals.',640),(N'accounts.manage',N'Manage financial accounts',N'Create and maintain outlet bank and payment accounts.',641);
MERGE dbo.Permissions target USING @Permissions source ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,GroupName=N'Finance',Description=source.Description,DisplayOrder=source.DisplayOrder,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(source.Code,source.Name,N'Finance',source.Description,source.DisplayOrder,1);
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM dbo.Roles r CROSS JOIN dbo.Permissions p WHERE r.Code IN(N'OWNER',N'MANAGER') AND p.Code IN(N'accounts.view',N'accounts.manage')
AND NOT EXISTS(SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);", suppressTransaction: false);
        }
        /// <summary>
        /// Down drops objects in dependency order: triggers first, then the procedures, then
        /// journal lines, journals and accounts, because lines reference both other tables. It
        /// leaves in place the AdvancePaymentMethod column, usp_Jobsheet_Deliver, the security
        /// predicates and the permission rows.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop uses IF EXISTS, so Down completes even when some objects are already gone.
            // Dropping the three tables also discards every posted journal and every seeded
            // account row.
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS dbo.trg_Finance_OperatingExpense;
DROP TRIGGER IF EXISTS dbo.trg_Finance_JobsheetDelivery;
DROP TRIGGER IF EXISTS dbo.trg_Finance_JobsheetAdvance;
DROP TRIGGER IF EXISTS dbo.trg_Finance_Payments;
DROP TRIGGER IF EXISTS dbo.trg_Finance_Invoices;
DROP PROCEDURE IF EXISTS dbo.usp_Finance_PostPair;
DROP PROCEDURE IF EXISTS dbo.usp_Finance_EnsureAccounts;
DROP TABLE IF EXISTS dbo.FinancialJournalLines;
DROP TABLE IF EXISTS dbo.FinancialJournals;
DROP TABLE IF EXISTS dbo.FinancialAccounts;", suppressTransaction: false);
        }
    }
}

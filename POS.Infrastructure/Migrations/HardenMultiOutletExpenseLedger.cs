/*
 * Installs SQL Server procedures and triggers that post operating expenses into a per-tenant,
 * per-outlet double-entry ledger. An insert on OperatingExpenses calls PostExpense, which splits
 * Amount plus TaxAmount across target outlets and calls PostPair for each share. PostPair first
 * runs EnsureAccounts so the eight system accounts exist for that tenant and outlet. It then
 * writes one journal with one debit line and one credit line. A row update reverses the old values
 * under a REV key and reposts the new values under a NEW key, both stamped from the new UpdatedAt.
 * PostPair skips any reference type, id and key already journalled, so a repeated post adds
 * nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Adds per-outlet account setup, duplicate-safe pair posting, and expense splitting across
/// outlets, with reversal and re-posting when an expense row is updated.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260803092000_HardenMultiOutletExpenseLedger")]
public sealed class HardenMultiOutletExpenseLedger : Migration
{
    /// <summary>
    /// In PostExpense, a set OutletId makes it the only target. Otherwise the distinct positive ids
    /// in OutletIdsCsv are used, and if there are none, one NULL target is posted under the SHARED
    /// key. Each share is ROUND(amount/count, 2), and the last share fetched takes the remainder:
    /// 100.00 over three outlets gives 33.33, 33.33 and 34.00 minus 0.66, which is 33.34. A method
    /// of CASH in any case credits CASH, and any other method credits BANK. A reversal swaps the
    /// debit and credit. PostPair does nothing for amounts of zero or below, and throws 51000 when
    /// either account is missing. Only rows that were not deleted before the update are reversed,
    /// and only rows that are not deleted after it are reposted, so a soft delete reverses the
    /// expense without reposting it.
    /// </summary>
    protected override void Up(MigrationBuilder m) => m.Sql(
        """
        EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;
        EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_EnsureAccounts @ClientTenantId int,@OutletId int=NULL AS
        BEGIN SET NOCOUNT ON;DECLARE @Now datetime2=SYSUTCDATETIME();DECLARE @A TABLE(Code nvarchar(50),Name nvarchar(160),AccountType nvarchar(40));
        INSERT @A VALUES(''CASH'',''Cash on hand'',''Asset''),(''BANK'',''Bank / card / UPI'',''Asset''),(''RECEIVABLE'',''Customer receivables'',''Asset''),(''CUSTOMER_ADVANCE'',''Customer advances'',''Liability''),(''OUTPUT_TAX'',''Output tax payable'',''Liability''),(''SALES_REVENUE'',''POS sales revenue'',''Income''),(''REPAIR_REVENUE'',''Repair service revenue'',''Income''),(''OPERATING_EXPENSE'',''Operating expenses'',''Expense'');
        INSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt)
        SELECT @ClientTenantId,@OutletId,a.Code,a.Name,a.AccountType,''INR'',1,1,@Now,@Now FROM @A a WHERE NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts f WITH(UPDLOCK,HOLDLOCK) WHERE f.ClientTenantId=@ClientTenantId AND ((f.OutletId=@OutletId) OR(f.OutletId IS NULL AND @OutletId IS NULL)) AND f.Code=a.Code);END');

        EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_PostPair @ClientTenantId int,@OutletId int=NULL,@ReferenceType nvarchar(50),@ReferenceId int,@PostingKey nvarchar(100),@Description nvarchar(300),@OccurredAt datetime2,@DebitCode nvarchar(50),@CreditCode nvarchar(50),@Amount decimal(18,2),@CreatedBy nvarchar(150)=''SYSTEM'' AS
        BEGIN SET NOCOUNT ON;SET XACT_ABORT ON;IF @Amount<=0 RETURN;EXEC dbo.usp_Finance_EnsureAccounts @ClientTenantId,@OutletId;
        IF EXISTS(SELECT 1 FROM dbo.FinancialJournals WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND ReferenceType=@ReferenceType AND ReferenceId=@ReferenceId AND PostingKey=@PostingKey) RETURN;
        DECLARE @DebitId int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND ((OutletId=@OutletId)OR(OutletId IS NULL AND @OutletId IS NULL)) AND Code=@DebitCode);DECLARE @CreditId int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND ((OutletId=@OutletId)OR(OutletId IS NULL AND @OutletId IS NULL)) AND Code=@CreditCode);
        IF @DebitId IS NULL OR @CreditId IS NULL THROW 51000,''Financial account configuration is incomplete.'',1;DECLARE @J bigint;
        INSERT dbo.FinancialJournals(ClientTenantId,OutletId,TransactionGroupId,ReferenceType,ReferenceId,PostingKey,Description,OccurredAt,CreatedAt,CreatedBy)VALUES(@ClientTenantId,@OutletId,NEWID(),@ReferenceType,@ReferenceId,@PostingKey,@Description,@OccurredAt,SYSUTCDATETIME(),@CreatedBy);SET @J=SCOPE_IDENTITY();
        INSERT dbo.FinancialJournalLines(FinancialJournalId,FinancialAccountId,DebitAmount,CreditAmount,Memo)VALUES(@J,@DebitId,@Amount,0,@Description),(@J,@CreditId,0,@Amount,@Description);END');

        EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_PostExpense @Id int,@Tenant int,@Outlet int=NULL,@OutletCsv nvarchar(400),@Amount decimal(18,2),@Method nvarchar(40),@At datetime2,@PostingPrefix nvarchar(40),@Reverse bit=0 AS
        BEGIN SET NOCOUNT ON;DECLARE @Tender nvarchar(50)=CASE WHEN UPPER(@Method)=''CASH'' THEN ''CASH'' ELSE ''BANK'' END;
        DECLARE @Targets TABLE(OutletId int NULL);IF @Outlet IS NOT NULL INSERT @Targets VALUES(@Outlet);ELSE INSERT @Targets SELECT DISTINCT TRY_CONVERT(int,value) FROM STRING_SPLIT(@OutletCsv,'','') WHERE TRY_CONVERT(int,value)>0;
        IF NOT EXISTS(SELECT 1 FROM @Targets) INSERT @Targets VALUES(NULL);DECLARE @Count int,@Target int,@Part decimal(18,2),@N int=0;SELECT @Count=COUNT(*) FROM @Targets;SET @Part=ROUND(@Amount/NULLIF(@Count,0),2);
        DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT OutletId FROM @Targets;OPEN c;FETCH NEXT FROM c INTO @Target;WHILE @@FETCH_STATUS=0 BEGIN SET @N+=1;DECLARE @Allocated decimal(18,2)=CASE WHEN @N=@Count THEN @Amount-(@Part*(@Count-1)) ELSE @Part END;DECLARE @Key nvarchar(100)=CONCAT(@PostingPrefix,''-'',COALESCE(CONVERT(nvarchar(20),@Target),''SHARED''));IF @Reverse=0 EXEC dbo.usp_Finance_PostPair @Tenant,@Target,''OperatingExpense'',@Id,@Key,''Operating expense paid'',@At,''OPERATING_EXPENSE'',@Tender,@Allocated;ELSE EXEC dbo.usp_Finance_PostPair @Tenant,@Target,''OperatingExpenseAdjustment'',@Id,@Key,''Operating expense reversed'',@At,@Tender,''OPERATING_EXPENSE'',@Allocated;FETCH NEXT FROM c INTO @Target;END CLOSE c;DEALLOCATE c;END');

        EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_OperatingExpense ON dbo.OperatingExpenses AFTER INSERT AS BEGIN SET NOCOUNT ON;DECLARE @Id int,@Tenant int,@Outlet int,@Csv nvarchar(400),@Amount decimal(18,2),@Method nvarchar(40),@At datetime2;DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,OutletIdsCsv,Amount+TaxAmount,PaymentMethod,ExpenseDate FROM inserted WHERE ClientTenantId IS NOT NULL AND IsDeleted=0;OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At;WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_Finance_PostExpense @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At,''EXPENSE'',0;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At;END CLOSE c;DEALLOCATE c;END');

        EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_OperatingExpenseUpdate ON dbo.OperatingExpenses AFTER UPDATE AS BEGIN SET NOCOUNT ON;DECLARE @Id int,@Tenant int,@Outlet int,@Csv nvarchar(400),@Amount decimal(18,2),@Method nvarchar(40),@At datetime2,@Updated datetime2,@Prefix nvarchar(40);
        DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT d.Id,d.ClientTenantId,d.OutletId,d.OutletIdsCsv,d.Amount+d.TaxAmount,d.PaymentMethod,i.UpdatedAt FROM deleted d JOIN inserted i ON i.Id=d.Id WHERE d.ClientTenantId IS NOT NULL AND d.IsDeleted=0;OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@Updated;WHILE @@FETCH_STATUS=0 BEGIN SET @Prefix=CONCAT(''REV'',FORMAT(@Updated,''yyyyMMddHHmmssfff''));EXEC dbo.usp_Finance_PostExpense @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@Updated,@Prefix,1;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@Updated;END CLOSE c;DEALLOCATE c;
        DECLARE n CURSOR LOCAL FAST_FORWARD FOR SELECT i.Id,i.ClientTenantId,i.OutletId,i.OutletIdsCsv,i.Amount+i.TaxAmount,i.PaymentMethod,i.ExpenseDate,i.UpdatedAt FROM inserted i WHERE i.ClientTenantId IS NOT NULL AND i.IsDeleted=0;OPEN n;FETCH NEXT FROM n INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At,@Updated;WHILE @@FETCH_STATUS=0 BEGIN SET @Prefix=CONCAT(''NEW'',FORMAT(@Updated,''yyyyMMddHHmmssfff''));EXEC dbo.usp_Finance_PostExpense @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At,@Prefix,0;FETCH NEXT FROM n INTO @Id,@Tenant,@Outlet,@Csv,@Amount,@Method,@At,@Updated;END CLOSE n;DEALLOCATE n;END');
        """, false);
    /// <summary>
    /// Down drops the insert and update triggers and PostExpense. The other procedures stay.
    /// </summary>
    protected override void Down(MigrationBuilder m) => m.Sql("DROP TRIGGER IF EXISTS dbo.trg_Finance_OperatingExpense;DROP TRIGGER IF EXISTS dbo.trg_Finance_OperatingExpenseUpdate;DROP PROCEDURE IF EXISTS dbo.usp_Finance_PostExpense;", false);
}

/*
 * Creates dbo.usp_Finance_EnsureTenantAccounts, which gives each active outlet of one tenant its
 * standard ledger accounts and payment-method mappings, and drops it again on Down. A cursor
 * visits active outlets in Id order under an exclusive application lock scoped to the tenant. For
 * each outlet, dbo.usp_Finance_EnsureAccounts runs first. Next, eight system accounts in 'INR' are
 * inserted where their code is missing. Last, Cash, Card, Upi and Online are mapped to the
 * outlet's CASH or BANK account. The whole run is one transaction, so a failure at any outlet
 * undoes the work for every outlet.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260803122000_ProvisionFinancialAccountsForOnboarding")]
public class ProvisionFinancialAccountsForOnboarding:Migration
{
/// <summary>
/// XACT_ABORT ON makes any runtime error end the transaction and jump to CATCH. There the cursor is
/// closed only if CURSOR_STATUS reports it open (&gt;=0) and deallocated only if it still exists
/// (&gt;-3). The transaction is rolled back when one is open, and the error is rethrown to the
/// caller.
/// </summary>
protected override void Up(MigrationBuilder migrationBuilder)
{
// The DECLAREs inside the loop behave differently. @Now and the two id lookups are reassigned on
// every pass, but the table variable @A exists once for the whole batch. DELETE FROM @A clears it
// before each refill. Without that, a second outlet would see sixteen rows and insert each code
// twice, because NOT EXISTS only checks FinancialAccounts. The MERGE has only WHEN NOT MATCHED, so
// an existing payment mapping is never overwritten. If the outlet has no CASH or BANK row, the
// looked-up id is NULL, and that NULL is what gets inserted.
migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Finance_EnsureTenantAccounts
 @ClientTenantId int
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON; SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
 BEGIN TRY
  BEGIN TRAN;
  DECLARE @LockResource nvarchar(255)=CONCAT('finance:provision:',@ClientTenantId);
  EXEC sys.sp_getapplock @Resource=@LockResource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;
  DECLARE @OutletId int;
  DECLARE outlet_cursor CURSOR LOCAL FAST_FORWARD FOR
   SELECT Id FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1 ORDER BY Id;
  OPEN outlet_cursor; FETCH NEXT FROM outlet_cursor INTO @OutletId;
  WHILE @@FETCH_STATUS=0
  BEGIN
   EXEC dbo.usp_Finance_EnsureAccounts @ClientTenantId,@OutletId;
   DECLARE @Now datetime2=SYSUTCDATETIME();
   DECLARE @A TABLE(Code nvarchar(50),Name nvarchar(160),AccountType nvarchar(40));
   DELETE FROM @A;
   INSERT @A VALUES
    ('INVENTORY','Inventory asset','Asset'),('SUPPLIER_PAYABLE','Supplier payables','Liability'),
    ('PURCHASE_RETURN','Purchase returns','Asset'),('CASH_VARIANCE','Cash variance','Expense'),
    ('CAPITAL','Owner capital','Equity'),('DRAWINGS','Owner drawings','Equity'),
    ('BANK_FEES','Bank and settlement fees','Expense'),('OPENING_EQUITY','Opening balance equity','Equity');
   INSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt)
   SELECT @ClientTenantId,@OutletId,a.Code,a.Name,a.AccountType,'INR',1,1,@Now,@Now FROM @A a
   WHERE NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts f WITH(UPDLOCK,HOLDLOCK) WHERE f.ClientTenantId=@ClientTenantId AND f.OutletId=@OutletId AND f.Code=a.Code);
   DECLARE @CashId int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code='CASH');
   DECLARE @BankId int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code='BANK');
   MERGE dbo.PaymentAccountMappings WITH(HOLDLOCK) t
   USING(SELECT @ClientTenantId ClientTenantId,@OutletId OutletId,v.PaymentMethod,v.AccountId FROM (VALUES('Cash',@CashId),('Card',@BankId),('Upi',@BankId),('Online',@BankId))v(PaymentMethod,AccountId)) s
   ON t.ClientTenantId=s.ClientTenantId AND t.OutletId=s.OutletId AND t.PaymentMethod=s.PaymentMethod
   WHEN NOT MATCHED THEN INSERT(ClientTenantId,OutletId,PaymentMethod,FinancialAccountId,UpdatedAt,UpdatedBy) VALUES(s.ClientTenantId,s.OutletId,s.PaymentMethod,s.AccountId,@Now,'SYSTEM ONBOARDING');
   FETCH NEXT FROM outlet_cursor INTO @OutletId;
  END
  CLOSE outlet_cursor; DEALLOCATE outlet_cursor;
  COMMIT;
 END TRY
 BEGIN CATCH
  IF CURSOR_STATUS('local','outlet_cursor')>=0 CLOSE outlet_cursor;
  IF CURSOR_STATUS('local','outlet_cursor')>-3 DEALLOCATE outlet_cursor;
  IF @@TRANCOUNT>0 ROLLBACK;
  THROW;
 END CATCH
END;",suppressTransaction:false);
}
/// <summary>
/// DROP PROCEDURE IF EXISTS does not fail when the procedure is already gone.
/// </summary>
protected override void Down(MigrationBuilder migrationBuilder)
=>migrationBuilder.Sql(@"DROP PROCEDURE IF EXISTS dbo.usp_Finance_EnsureTenantAccounts;",suppressTransaction:false);
}

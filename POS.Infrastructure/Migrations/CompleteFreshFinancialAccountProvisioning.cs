/*
 * Adds a stored procedure that fills in a tenant's standard ledger accounts and payment-method
 * mappings for each active outlet, then runs it once for every tenant. The procedure takes a
 * per-tenant application lock inside its own transaction. It then walks the tenant's active
 * outlets in Id order and calls dbo.usp_Finance_EnsureAccounts for each one. After that call it
 * inserts any of thirteen further system accounts whose Code the outlet lacks, and adds any
 * missing Cash, Card, Upi and Online mappings. The inserts and the MERGE here never change rows
 * that already exist, so running it again only fills gaps.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260808144000_CompleteFreshFinancialAccountProvisioning")]
public sealed class CompleteFreshFinancialAccountProvisioning : Migration
{
    /// <summary>
    /// The procedure body is wrapped in EXEC(N'...') because CREATE OR ALTER PROCEDURE has to stand
    /// alone in its batch, and every single quote inside that string is doubled.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(Sql);
    /// <summary>
    /// Down does nothing, so rolling back leaves the procedure, and every account and mapping it
    /// created, in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }

    private const string Sql = """
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_EnsureTenantAccounts @ClientTenantId int AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON; SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
 BEGIN TRY BEGIN TRAN;
  DECLARE @LockResource nvarchar(255)=CONCAT(''finance:provision:'',@ClientTenantId);
  EXEC sys.sp_getapplock @Resource=@LockResource,@LockMode=''Exclusive'',@LockOwner=''Transaction'',@LockTimeout=15000;
  DECLARE @OutletId int,@Now datetime2;
  DECLARE @A TABLE(Code nvarchar(50),Name nvarchar(160),AccountType nvarchar(40));
  DECLARE outlet_cursor CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1 ORDER BY Id;
  OPEN outlet_cursor; FETCH NEXT FROM outlet_cursor INTO @OutletId;
  WHILE @@FETCH_STATUS=0 BEGIN
   EXEC dbo.usp_Finance_EnsureAccounts @ClientTenantId,@OutletId;
   SET @Now=SYSUTCDATETIME(); DELETE FROM @A;
   INSERT @A VALUES
    (''INVENTORY'',''Inventory asset'',''Asset''),(''SUPPLIER_PAYABLE'',''Supplier payables'',''Liability''),(''PURCHASE_RETURN'',''Purchase returns'',''Asset''),
    (''CASH_VARIANCE'',''Cash variance'',''Expense''),(''CAPITAL'',''Owner capital'',''Equity''),(''DRAWINGS'',''Owner drawings'',''Equity''),
    (''BANK_FEES'',''Bank and settlement fees'',''Expense''),(''OPENING_EQUITY'',''Opening balance equity'',''Equity''),
    (''INPUT_TAX'',''Input GST receivable'',''Asset''),(''TDS_PAYABLE'',''TDS payable'',''Liability''),
    (''PROFESSIONAL_TAX'',''Professional tax payable'',''Liability''),(''EMPLOYEE_CONTRIBUTION'',''Employee PF / ESI payable'',''Liability''),
    (''EMPLOYER_CONTRIBUTION'',''Employer PF / ESI expense'',''Expense'');
   INSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt)
   SELECT @ClientTenantId,@OutletId,a.Code,a.Name,a.AccountType,''INR'',1,1,@Now,@Now FROM @A a
   WHERE NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts f WITH(UPDLOCK,HOLDLOCK) WHERE f.ClientTenantId=@ClientTenantId AND f.OutletId=@OutletId AND f.Code=a.Code);
   DECLARE @CashId int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''CASH'');
   DECLARE @BankId int=(SELECT Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND Code=''BANK'');
   MERGE dbo.PaymentAccountMappings WITH(HOLDLOCK) t USING(SELECT @ClientTenantId ClientTenantId,@OutletId OutletId,v.PaymentMethod,v.AccountId FROM (VALUES(''Cash'',@CashId),(''Card'',@BankId),(''Upi'',@BankId),(''Online'',@BankId))v(PaymentMethod,AccountId)) s
   ON t.ClientTenantId=s.ClientTenantId AND t.OutletId=s.OutletId AND t.PaymentMethod=s.PaymentMethod
   WHEN NOT MATCHED THEN INSERT(ClientTenantId,OutletId,PaymentMethod,FinancialAccountId,UpdatedAt,UpdatedBy) VALUES(s.ClientTenantId,s.OutletId,s.PaymentMethod,s.AccountId,@Now,''SYSTEM ONBOARDING'');
   FETCH NEXT FROM outlet_cursor INTO @OutletId;
  END
  CLOSE outlet_cursor; DEALLOCATE outlet_cursor; COMMIT;
 END TRY BEGIN CATCH IF CURSOR_STATUS(''local'',''outlet_cursor'')>=0 CLOSE outlet_cursor; IF CURSOR_STATUS(''local'',''outlet_cursor'')>-3 DEALLOCATE outlet_cursor; IF @@TRANCOUNT>0 ROLLBACK; THROW; END CATCH
END');

DECLARE @TenantId int;
DECLARE tenants CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.ClientTenants;
OPEN tenants; FETCH NEXT FROM tenants INTO @TenantId;
WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_Finance_EnsureTenantAccounts @TenantId; FETCH NEXT FROM tenants INTO @TenantId; END;
CLOSE tenants; DEALLOCATE tenants;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=NULL;
""";
}

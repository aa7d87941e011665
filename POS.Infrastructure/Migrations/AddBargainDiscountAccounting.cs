/*
 * Migrates the database so negotiated bargain discounts are posted to the ledger. It adds an
 * Invoices.BargainDiscount column, which defaults to 0 for existing rows. It then redefines the
 * account-seeding procedure so its list includes a BARGAIN_DISCOUNT income account. A cursor
 * reruns that procedure for each distinct tenant and outlet scope already present in
 * FinancialAccounts, so those scopes gain any missing codes without duplicates. Finally it
 * replaces the AFTER INSERT triggers on Invoices and JobsheetDeliveries; each walks the inserted
 * rows and calls usp_Finance_PostPair once per entry with a source type, the row id, an entry key,
 * two account codes and an amount.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;
/// <summary>
/// The whole script runs as one Sql call with suppressTransaction false, so it executes inside the
/// migration transaction. Procedure and trigger bodies go through EXEC because CREATE OR ALTER must
/// start its own batch. In EnsureAccounts the NOT EXISTS check takes UPDLOCK,HOLDLOCK so concurrent
/// seeding cannot insert the same code twice, and it matches a NULL outlet explicitly because
/// NULL=NULL is not true. The invoice trigger skips rows lacking tenant or outlet and floors net at
/// zero: SubTotal 100 with Discount 120 gives 0. Returns post the same three entries with the two
/// accounts swapped.
/// </summary>
[DbContext(typeof(PosDbContext)),Migration("20260810120000_AddBargainDiscountAccounting")]
public sealed class AddBargainDiscountAccounting : Migration{protected override void Up(MigrationBuilder migrationBuilder){migrationBuilder.Sql(@"IF COL_LENGTH('dbo.Invoices','BargainDiscount') IS NULL
    ALTER TABLE dbo.Invoices ADD BargainDiscount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_BargainDiscount DEFAULT(0);

EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_Finance_EnsureAccounts @ClientTenantId int,@OutletId int=NULL AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @Now datetime2=SYSUTCDATETIME();
 DECLARE @A TABLE(Code nvarchar(50),Name nvarchar(160),AccountType nvarchar(40));
 INSERT @A VALUES
 (''CASH'',''Cash on hand'',''Asset''),(''BANK'',''Bank / card / UPI'',''Asset''),(''RECEIVABLE'',''Borrow / outstanding receivables'',''Asset''),
 (''CUSTOMER_ADVANCE'',''Customer advances'',''Liability''),(''OUTPUT_TAX'',''Output tax payable'',''Liability''),
 (''SALES_REVENUE'',''POS sales revenue'',''Income''),(''REPAIR_REVENUE'',''Repair service revenue'',''Income''),
 (''BARGAIN_DISCOUNT'',''Bargain / negotiated discounts'',''Income''),(''OPERATING_EXPENSE'',''Operating expenses'',''Expense''),
 (''SALARY_EXPENSE'',''Employee salary expense'',''Expense''),(''PAYROLL_DEDUCTION'',''Payroll deductions payable'',''Liability''),
 (''EMPLOYEE_ADVANCE'',''Employee advances'',''Asset''),(''OTHER_INCOME'',''Other direct income'',''Income''),
 (''OTHER_EXPENSE'',''Other direct expense'',''Expense''),(''LOAN_PAYABLE'',''Loans payable'',''Liability'');
 INSERT dbo.FinancialAccounts(ClientTenantId,OutletId,Code,Name,AccountType,CurrencyCode,IsSystem,IsActive,CreatedAt,UpdatedAt)
 SELECT @ClientTenantId,@OutletId,a.Code,a.Name,a.AccountType,''INR'',1,1,@Now,@Now FROM @A a
 WHERE NOT EXISTS(SELECT 1 FROM dbo.FinancialAccounts f WITH(UPDLOCK,HOLDLOCK) WHERE f.ClientTenantId=@ClientTenantId AND ((f.OutletId=@OutletId)OR(f.OutletId IS NULL AND @OutletId IS NULL)) AND f.Code=a.Code);
END');

DECLARE @Tenant int,@Outlet int;
DECLARE scope_cursor CURSOR LOCAL FAST_FORWARD FOR
SELECT DISTINCT ClientTenantId,OutletId FROM dbo.FinancialAccounts;
OPEN scope_cursor; FETCH NEXT FROM scope_cursor INTO @Tenant,@Outlet;
WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_Finance_EnsureAccounts @Tenant,@Outlet; FETCH NEXT FROM scope_cursor INTO @Tenant,@Outlet; END
CLOSE scope_cursor; DEALLOCATE scope_cursor;

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Invoices ON dbo.Invoices AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Return bit,@Sub decimal(18,2),@Discount decimal(18,2),@Bargain decimal(18,2),@Tax decimal(18,2),@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,IsSalesReturn,SubTotal,Discount,BargainDiscount,Tax,InvoiceDate FROM inserted WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Bargain,@Tax,@At;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @Net decimal(18,2)=CASE WHEN @Sub-@Discount<0 THEN 0 ELSE @Sub-@Discount END;
  IF @Return=0 BEGIN
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''REVENUE'',''POS sale revenue'',@At,''RECEIVABLE'',''SALES_REVENUE'',@Net;
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''BARGAIN'',''POS bargain / negotiated discount'',@At,''BARGAIN_DISCOUNT'',''SALES_REVENUE'',@Bargain;
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''TAX'',''Output tax on sale'',@At,''RECEIVABLE'',''OUTPUT_TAX'',@Tax;
  END ELSE BEGIN
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''REVENUE_REVERSAL'',''Sales return revenue reversal'',@At,''SALES_REVENUE'',''RECEIVABLE'',@Net;
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''BARGAIN_REVERSAL'',''Sales return bargain reversal'',@At,''SALES_REVENUE'',''BARGAIN_DISCOUNT'',@Bargain;
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''TAX_REVERSAL'',''Sales return tax reversal'',@At,''OUTPUT_TAX'',''RECEIVABLE'',@Tax;
  END;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Bargain,@Tax,@At;
 END CLOSE c;DEALLOCATE c;
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_JobsheetDelivery ON dbo.JobsheetDeliveries AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Advance decimal(18,2),@Cash decimal(18,2),@Online decimal(18,2),@Refund decimal(18,2),@Outstanding decimal(18,2),@Bargain decimal(18,2),@At datetime2,@By nvarchar(150),@AdvanceMethod nvarchar(20);
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT d.Id,d.ClientTenantId,d.OutletId,d.AdvanceAdjusted,d.CashAmount,d.OnlineAmount,d.ReturnAmount,CASE WHEN d.IsOutstanding=1 THEN d.BalanceAmount ELSE 0 END,d.BargainAmount,d.DeliveredAt,d.DeliveredBy,j.AdvancePaymentMethod FROM inserted d JOIN dbo.Jobsheets j ON j.Id=d.JobsheetId;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Advance,@Cash,@Online,@Refund,@Outstanding,@Bargain,@At,@By,@AdvanceMethod;
 WHILE @@FETCH_STATUS=0 BEGIN
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''ADVANCE_APPLIED'',''Customer advance applied'',@At,''CUSTOMER_ADVANCE'',''REPAIR_REVENUE'',@Advance,@By;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''CASH_RECEIPT'',''Repair payment received in cash'',@At,''CASH'',''REPAIR_REVENUE'',@Cash,@By;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''BANK_RECEIPT'',''Repair payment received online'',@At,''BANK'',''REPAIR_REVENUE'',@Online,@By;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''OUTSTANDING'',''Jobsheet repair delivered on borrow / outstanding'',@At,''RECEIVABLE'',''REPAIR_REVENUE'',@Outstanding,@By;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''BARGAIN'',''Jobsheet bargain / negotiated discount'',@At,''BARGAIN_DISCOUNT'',''REPAIR_REVENUE'',@Bargain,@By;
  DECLARE @RefundAccount nvarchar(50)=CASE WHEN UPPER(@AdvanceMethod)=''CASH'' THEN ''CASH'' ELSE ''BANK'' END;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''JobsheetDelivery'',@Id,''CUSTOMER_REFUND'',''Repair payment refunded'',@At,''REPAIR_REVENUE'',@RefundAccount,@Refund,@By;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Advance,@Cash,@Online,@Refund,@Outstanding,@Bargain,@At,@By,@AdvanceMethod;
 END CLOSE c;DEALLOCATE c;
END');",false);}
/// <summary>
/// The delivery trigger inner-joins Jobsheets, so a delivery without a matching jobsheet gets no
/// postings. It counts BalanceAmount only when IsOutstanding is 1. Refunds go to CASH only when the
/// advance method is CASH in any letter case, and otherwise to BANK, including when the method is
/// NULL. Down is empty, so reverting this migration leaves the column, the procedure and both
/// triggers in their migrated form.
/// </summary>
protected override void Down(MigrationBuilder migrationBuilder){}}

/*
 * Moves revenue posting for ordinary POS sales from invoice creation to the first payment. After
 * Up, the invoice insert trigger posts only for sales returns, reversing revenue and tax against
 * the receivable. The payment insert trigger posts a sale's revenue and tax once per invoice and
 * then a settlement for each payment, or a refund settlement when the invoice is a return. The
 * tender account comes from dbo.PaymentAccountMappings, which
 * CompleteFreshFinancialAccountProvisioning fills in. Down puts insert-time posting back on
 * invoices.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260809173000_DeferPosAccountingUntilCollection")]
public sealed class DeferPosAccountingUntilCollection : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(Sql);
    /// <summary>
    /// RevertSql redefines only trg_Finance_Invoices, so trg_Finance_Payments keeps the form Up
    /// gave it. Once revenue is posted again at invoice insert, that trigger's REVENUE existence
    /// check finds the journal and posts only settlements.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(RevertSql);

    private const string Sql = """
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Invoices ON dbo.Invoices AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Sub decimal(18,2),@Discount decimal(18,2),@Tax decimal(18,2),@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR
  SELECT Id,ClientTenantId,OutletId,SubTotal,Discount,Tax,InvoiceDate
  FROM inserted WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL AND IsSalesReturn=1;
 OPEN c; FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Sub,@Discount,@Tax,@At;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @Net decimal(18,2)=CASE WHEN @Sub-@Discount<0 THEN 0 ELSE @Sub-@Discount END;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''REVENUE_REVERSAL'',''Sales return revenue reversal'',@At,''SALES_REVENUE'',''RECEIVABLE'',@Net;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''TAX_REVERSAL'',''Sales return tax reversal'',@At,''OUTPUT_TAX'',''RECEIVABLE'',@Tax;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Sub,@Discount,@Tax,@At;
 END
 CLOSE c; DEALLOCATE c;
END');

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Payments ON dbo.Payments AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @Id int,@InvoiceId int,@Tenant int,@Outlet int,@Return bit,@Amount decimal(18,2),@Method int,@At datetime2,@Sub decimal(18,2),@Discount decimal(18,2),@Tax decimal(18,2),@InvoiceAt datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR
  SELECT p.Id,i.Id,i.ClientTenantId,i.OutletId,i.IsSalesReturn,p.Amount,p.Method,p.PaymentDate,i.SubTotal,i.Discount,i.Tax,i.InvoiceDate
  FROM inserted p JOIN dbo.Invoices i ON i.Id=p.InvoiceId
  WHERE i.ClientTenantId IS NOT NULL AND i.OutletId IS NOT NULL;
 OPEN c; FETCH NEXT FROM c INTO @Id,@InvoiceId,@Tenant,@Outlet,@Return,@Amount,@Method,@At,@Sub,@Discount,@Tax,@InvoiceAt;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @MethodName nvarchar(30),@Tender int,@Receivable int;
  SELECT @Tender=NULL,@Receivable=NULL,@MethodName=CASE @Method WHEN 1 THEN ''Cash'' WHEN 2 THEN ''Card'' WHEN 3 THEN ''Upi'' ELSE ''Online'' END;
  SELECT TOP 1 @Tender=FinancialAccountId FROM dbo.PaymentAccountMappings WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND PaymentMethod=@MethodName;
  SELECT @Receivable=Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''RECEIVABLE'';
  IF @Return=0 BEGIN
   DECLARE @Net decimal(18,2)=CASE WHEN @Sub-@Discount<0 THEN 0 ELSE @Sub-@Discount END;
   IF NOT EXISTS(SELECT 1 FROM dbo.FinancialJournals WHERE ClientTenantId=@Tenant AND ReferenceType=''Invoice'' AND ReferenceId=@InvoiceId AND PostingKey=''REVENUE'')
   BEGIN
    EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@InvoiceId,''REVENUE'',''POS sale revenue'',@At,''RECEIVABLE'',''SALES_REVENUE'',@Net;
    EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@InvoiceId,''TAX'',''Output tax on POS sale'',@At,''RECEIVABLE'',''OUTPUT_TAX'',@Tax;
   END;
   EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''Payment'',@Id,''SETTLEMENT'',''Invoice payment received'',@At,@Tender,@Receivable,@Amount;
  END
  ELSE EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''Refund'',@Id,''SETTLEMENT'',''Sales return refund'',@At,@Receivable,@Tender,@Amount;
  FETCH NEXT FROM c INTO @Id,@InvoiceId,@Tenant,@Outlet,@Return,@Amount,@Method,@At,@Sub,@Discount,@Tax,@InvoiceAt;
 END
 CLOSE c; DEALLOCATE c;
END');
""";

    /// <summary>
    /// Restores insert-time posting: an ordinary sale posts REVENUE and TAX against RECEIVABLE as
    /// soon as its invoice row is inserted, and a return posts the same reversals as in Up.
    /// </summary>
    private const string RevertSql = """
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Invoices ON dbo.Invoices AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Return bit,@Sub decimal(18,2),@Discount decimal(18,2),@Tax decimal(18,2),@At datetime2,@No nvarchar(80);
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,IsSalesReturn,SubTotal,Discount,Tax,InvoiceDate,InvoiceNumber FROM inserted WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Tax,@At,@No;
 WHILE @@FETCH_STATUS=0 BEGIN DECLARE @Net decimal(18,2)=CASE WHEN @Sub-@Discount<0 THEN 0 ELSE @Sub-@Discount END;
  IF @Return=0 BEGIN EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''REVENUE'',''POS sale revenue'',@At,''RECEIVABLE'',''SALES_REVENUE'',@Net; EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''TAX'',''Output tax on POS sale'',@At,''RECEIVABLE'',''OUTPUT_TAX'',@Tax; END
  ELSE BEGIN EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''REVENUE_REVERSAL'',''Sales return revenue reversal'',@At,''SALES_REVENUE'',''RECEIVABLE'',@Net; EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''TAX_REVERSAL'',''Sales return tax reversal'',@At,''OUTPUT_TAX'',''RECEIVABLE'',@Tax; END;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Tax,@At,@No;
 END CLOSE c;DEALLOCATE c;
END');
""";
}

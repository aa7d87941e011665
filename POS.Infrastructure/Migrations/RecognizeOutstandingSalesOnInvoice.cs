/*
 * Redefines the invoice insert trigger so ordinary sales again post REVENUE and TAX against
 * RECEIVABLE when the invoice is created, now labelled as outstanding sales, while returns keep
 * their reversals. It also renames the system RECEIVABLE accounts to match.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260809184500_RecognizeOutstandingSalesOnInvoice")]
public sealed class RecognizeOutstandingSalesOnInvoice : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(Sql);

    protected override void Down(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(RevertSql);

    private const string Sql = """
EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Invoices ON dbo.Invoices AFTER INSERT AS
BEGIN SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Return bit,@Sub decimal(18,2),@Discount decimal(18,2),@Tax decimal(18,2),@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,IsSalesReturn,SubTotal,Discount,Tax,InvoiceDate FROM inserted WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
 OPEN c;FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Tax,@At;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @Net decimal(18,2)=CASE WHEN @Sub-@Discount<0 THEN 0 ELSE @Sub-@Discount END;
  IF @Return=0 BEGIN
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''REVENUE'',''Borrow / outstanding sale revenue'',@At,''RECEIVABLE'',''SALES_REVENUE'',@Net;
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Invoice'',@Id,''TAX'',''Output tax on outstanding sale'',@At,''RECEIVABLE'',''OUTPUT_TAX'',@Tax;
  END ELSE BEGIN
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''REVENUE_REVERSAL'',''Sales return revenue reversal'',@At,''SALES_REVENUE'',''RECEIVABLE'',@Net;
   EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''SalesReturn'',@Id,''TAX_REVERSAL'',''Sales return tax reversal'',@At,''OUTPUT_TAX'',''RECEIVABLE'',@Tax;
  END;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Tax,@At;
 END CLOSE c;DEALLOCATE c;
END');

UPDATE dbo.FinancialAccounts
SET Name=N'Borrow / outstanding receivables',UpdatedAt=SYSUTCDATETIME()
WHERE Code=N'RECEIVABLE' AND IsSystem=1;
""";

    /// <summary>
    /// Down only renames the accounts back; the trigger keeps the definition Up gave it.
    /// </summary>
    private const string RevertSql = """
UPDATE dbo.FinancialAccounts SET Name=N'Customer receivables',UpdatedAt=SYSUTCDATETIME() WHERE Code=N'RECEIVABLE' AND IsSystem=1;
""";
}

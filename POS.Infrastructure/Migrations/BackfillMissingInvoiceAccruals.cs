/*
 * Posts missing revenue and tax journal pairs for invoices and sales returns that have a tenant
 * and an outlet but no revenue journal, then renames the system receivable account. A local cursor
 * walks the matching invoices and calls usp_Finance_PostPair twice for each row. Each repaired
 * document therefore gains one revenue pair and one tax pair, both dated at the invoice date.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
#nullable disable
namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260809210000_BackfillMissingInvoiceAccruals")]
    public sealed class BackfillMissingInvoiceAccruals : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // XACT_ABORT makes any failing posting abort the batch. The IsSuperAdmin session value
            // is set before posting and cleared at the end. Net is SubTotal minus Discount floored
            // at zero, so a subtotal of 100 with a discount of 120 posts 0. Only the REVENUE or
            // REVENUE_REVERSAL key is checked, so a document stays eligible only while that key is
            // absent. Returns pass the same two account codes as sales, in reverse order.
            migrationBuilder.Sql(@"SET XACT_ABORT ON;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;

DECLARE @Id int,@Tenant int,@Outlet int,@IsReturn bit,@At datetime2,@Net decimal(18,2),@Tax decimal(18,2);
DECLARE missing CURSOR LOCAL FAST_FORWARD FOR
 SELECT i.Id,i.ClientTenantId,i.OutletId,i.IsSalesReturn,i.InvoiceDate,
        CASE WHEN i.SubTotal-i.Discount<0 THEN 0 ELSE i.SubTotal-i.Discount END,i.Tax
 FROM dbo.Invoices i
 WHERE i.ClientTenantId IS NOT NULL AND i.OutletId IS NOT NULL
 AND NOT EXISTS
 (
  SELECT 1 FROM dbo.FinancialJournals j
  WHERE j.ClientTenantId=i.ClientTenantId
    AND j.ReferenceType=CASE WHEN i.IsSalesReturn=1 THEN N'SalesReturn' ELSE N'Invoice' END
    AND j.ReferenceId=i.Id
    AND j.PostingKey=CASE WHEN i.IsSalesReturn=1 THEN N'REVENUE_REVERSAL' ELSE N'REVENUE' END
 );
OPEN missing; FETCH NEXT FROM missing INTO @Id,@Tenant,@Outlet,@IsReturn,@At,@Net,@Tax;
WHILE @@FETCH_STATUS=0
BEGIN
 IF @IsReturn=0
 BEGIN
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,N'Invoice',@Id,N'REVENUE',N'Borrow / outstanding sale revenue (ledger repair)',@At,N'RECEIVABLE',N'SALES_REVENUE',@Net;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,N'Invoice',@Id,N'TAX',N'Output tax on outstanding sale (ledger repair)',@At,N'RECEIVABLE',N'OUTPUT_TAX',@Tax;
 END
 ELSE
 BEGIN
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,N'SalesReturn',@Id,N'REVENUE_REVERSAL',N'Sales return revenue reversal (ledger repair)',@At,N'SALES_REVENUE',N'RECEIVABLE',@Net;
  EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,N'SalesReturn',@Id,N'TAX_REVERSAL',N'Sales return tax reversal (ledger repair)',@At,N'OUTPUT_TAX',N'RECEIVABLE',@Tax;
 END;
 FETCH NEXT FROM missing INTO @Id,@Tenant,@Outlet,@IsReturn,@At,@Net,@Tax;
END;
CLOSE missing; DEALLOCATE missing;

UPDATE dbo.FinancialAccounts SET Name=N'Borrow / outstanding receivables',UpdatedAt=SYSUTCDATETIME()
WHERE Code=N'RECEIVABLE' AND IsSystem=1;
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=NULL;");
        }
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}

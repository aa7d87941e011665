/*
 * Removes payments recorded under method codes 4 and 5 along with the journals posted for them. It
 * then recomputes each invoice's payment and refund state from the remaining method 1–3 payments
 * and redefines the payments trigger so that only codes 1–3 post settlement journals. Deletion
 * runs in the order lines, then journals, then payments, because lines reference journals and
 * journals are found through the payments they point to.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260821120000_CorrectCreditSaleReceivableAccounting")]
public sealed class CorrectCreditSaleReceivableAccounting : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // For an invoice with GrandTotal 100, no method 1–3 payments or a sum of 0 gives status 1,
        // a sum of 40 gives 2, and 100 or more gives 3. For a sales return the same sum becomes
        // RefundAmount, and RefundStatus becomes Pending, Partial or Refunded. In the trigger,
        // @Tender and @Receivable are reset to NULL on each pass because a SELECT that finds no
        // row leaves a variable unchanged, so a missing mapping would otherwise reuse the previous
        // payment's account. Refunds pass the two accounts to usp_Finance_PostAccounts in the
        // reverse order of payments.
        migrationBuilder.Sql("""
-- Credit and Split describe an unpaid/composite checkout choice. They are not collected tenders.
-- Remove any settlement journals created for those legacy pseudo-payments, then restore invoices
-- to the status implied by genuine Cash/Card/UPI collections.
DELETE l
FROM dbo.FinancialJournalLines l
JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId
JOIN dbo.Payments p ON j.ReferenceType IN ('Payment','Refund') AND j.ReferenceId=p.Id
WHERE p.Method IN (4,5);

DELETE j
FROM dbo.FinancialJournals j
JOIN dbo.Payments p ON j.ReferenceType IN ('Payment','Refund') AND j.ReferenceId=p.Id
WHERE p.Method IN (4,5);

DELETE FROM dbo.Payments WHERE Method IN (4,5);

UPDATE i
SET PaymentStatus=CASE
    WHEN COALESCE(p.Paid,0)<=0 THEN 1
    WHEN COALESCE(p.Paid,0)<i.GrandTotal THEN 2
    ELSE 3 END,
    RefundAmount=CASE WHEN i.IsSalesReturn=1 THEN COALESCE(p.Paid,0) ELSE i.RefundAmount END,
    RefundStatus=CASE WHEN i.IsSalesReturn=0 THEN i.RefundStatus
        WHEN COALESCE(p.Paid,0)<=0 THEN 'Pending'
        WHEN COALESCE(p.Paid,0)<i.GrandTotal THEN 'Partial'
        ELSE 'Refunded' END
FROM dbo.Invoices i
OUTER APPLY(SELECT SUM(Amount) Paid FROM dbo.Payments p WHERE p.InvoiceId=i.Id AND p.Method IN (1,2,3)) p;

EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Payments ON dbo.Payments AFTER INSERT AS
BEGIN
 SET NOCOUNT ON;
 DECLARE @Id int,@Tenant int,@Outlet int,@Return bit,@Amount decimal(18,2),@Method int,@At datetime2;
 DECLARE c CURSOR LOCAL FAST_FORWARD FOR
  SELECT p.Id,i.ClientTenantId,i.OutletId,i.IsSalesReturn,p.Amount,p.Method,p.PaymentDate
  FROM inserted p JOIN dbo.Invoices i ON i.Id=p.InvoiceId
  WHERE i.ClientTenantId IS NOT NULL AND i.OutletId IS NOT NULL AND p.Method IN (1,2,3);
 OPEN c; FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Amount,@Method,@At;
 WHILE @@FETCH_STATUS=0 BEGIN
  DECLARE @MethodName nvarchar(30),@Tender int,@Receivable int;
  SELECT @Tender=NULL,@Receivable=NULL;
  SET @MethodName=CASE @Method WHEN 1 THEN ''Cash'' WHEN 2 THEN ''Card'' WHEN 3 THEN ''Upi'' END;
  SELECT TOP 1 @Tender=FinancialAccountId FROM dbo.PaymentAccountMappings WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND PaymentMethod=@MethodName;
  SELECT @Receivable=Id FROM dbo.FinancialAccounts WHERE ClientTenantId=@Tenant AND OutletId=@Outlet AND Code=''RECEIVABLE'';
  IF @Return=0 EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''Payment'',@Id,''SETTLEMENT'',''Invoice payment received'',@At,@Tender,@Receivable,@Amount;
  ELSE EXEC dbo.usp_Finance_PostAccounts @Tenant,@Outlet,''Refund'',@Id,''SETTLEMENT'',''Sales return refund'',@At,@Receivable,@Tender,@Amount;
  FETCH NEXT FROM c INTO @Id,@Tenant,@Outlet,@Return,@Amount,@Method,@At;
 END
 CLOSE c; DEALLOCATE c;
END');
""");
    }
    /// <summary>
    /// Down runs no SQL, so a rollback does not put back the removed payments or journals.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {}
}

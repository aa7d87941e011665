/*
 * Backfills a ledger of paired account postings from existing sales invoices, payments, repair
 * jobsheet advances and deliveries, and operating expenses, and installs a trigger so new payment
 * rows are posted the same way. Everything runs as one raw SQL batch in Up: each source table is
 * read by its own cursor, and every posting goes through dbo.usp_Finance_PostPair with a tenant,
 * outlet, source type, source id, entry kind, description, date, two account codes and an amount.
 * Invoice, payment and expense rows are skipped when they lack a tenant or outlet. Jobsheet
 * advances are taken only when positive, and deliveries are taken without either filter. The
 * trigger and the payments loop use the same Method-to-tender mapping, where 1 gives CASH and
 * anything else gives BANK, so the two must change together.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// These attributes bind the migration to PosDbContext and give it the identifier EF Core uses to
/// order it among migrations and record it in the migrations history table.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260803091000_BackfillUnifiedFinancialLedger")]
public sealed class BackfillUnifiedFinancialLedger : Migration
{
    /// <summary>
    /// XACT_ABORT makes a runtime error doom the open transaction, and the CATCH block rolls back
    /// and rethrows, so one failing posting undoes the whole backfill and fails the migration. The
    /// trigger is created through EXEC because CREATE TRIGGER must start its own batch, which is
    /// why its quotes are doubled. Invoice revenue is SubTotal minus Discount floored at zero, so
    /// 100 and 20 give 80 while 100 and 120 give 0, and Tax is posted unchanged. A delivery refund
    /// uses CASH if cash was taken, else BANK if online was, else the advance method, and a null
    /// method falls to BANK.
    /// </summary>
    protected override void Up(MigrationBuilder m) => m.Sql(
        """
        SET XACT_ABORT ON;
        EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;

        -- PaymentMethod.Cash is 1. Keep trigger mapping aligned with the application enum.
        EXEC(N'CREATE OR ALTER TRIGGER dbo.trg_Finance_Payments ON dbo.Payments AFTER INSERT AS
        BEGIN SET NOCOUNT ON;
         DECLARE @Id int,@Invoice int,@Tenant int,@Outlet int,@Return bit,@Amount decimal(18,2),@Method int,@At datetime2;
         DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT p.Id,p.InvoiceId,i.ClientTenantId,i.OutletId,i.IsSalesReturn,p.Amount,p.Method,p.PaymentDate FROM inserted p JOIN dbo.Invoices i ON i.Id=p.InvoiceId WHERE i.ClientTenantId IS NOT NULL AND i.OutletId IS NOT NULL;
         OPEN c;FETCH NEXT FROM c INTO @Id,@Invoice,@Tenant,@Outlet,@Return,@Amount,@Method,@At;
         WHILE @@FETCH_STATUS=0 BEGIN
          DECLARE @Tender nvarchar(50)=CASE WHEN @Method=1 THEN ''CASH'' ELSE ''BANK'' END;
          IF @Return=0 EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Payment'',@Id,''SETTLEMENT'',''Invoice payment received'',@At,@Tender,''RECEIVABLE'',@Amount;
          ELSE EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,''Refund'',@Id,''SETTLEMENT'',''Sales return refund'',@At,''RECEIVABLE'',@Tender,@Amount;
          FETCH NEXT FROM c INTO @Id,@Invoice,@Tenant,@Outlet,@Return,@Amount,@Method,@At;
         END CLOSE c;DEALLOCATE c;
        END');

        BEGIN TRY
         BEGIN TRAN;
         DECLARE @Id int,@Tenant int,@Outlet int,@Return bit,@Sub decimal(18,2),@Discount decimal(18,2),@Tax decimal(18,2),@At datetime2,@Amount decimal(18,2),@Method int;
         DECLARE invoices CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,IsSalesReturn,SubTotal,Discount,Tax,InvoiceDate FROM dbo.Invoices WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;
         OPEN invoices;FETCH NEXT FROM invoices INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Tax,@At;
         WHILE @@FETCH_STATUS=0 BEGIN
          DECLARE @Net decimal(18,2)=CASE WHEN @Sub-@Discount<0 THEN 0 ELSE @Sub-@Discount END;
          IF @Return=0 BEGIN EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'Invoice',@Id,'REVENUE','POS sale revenue',@At,'RECEIVABLE','SALES_REVENUE',@Net;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'Invoice',@Id,'TAX','Output tax on POS sale',@At,'RECEIVABLE','OUTPUT_TAX',@Tax;END
          ELSE BEGIN EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'SalesReturn',@Id,'REVENUE_REVERSAL','Sales return revenue reversal',@At,'SALES_REVENUE','RECEIVABLE',@Net;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'SalesReturn',@Id,'TAX_REVERSAL','Sales return tax reversal',@At,'OUTPUT_TAX','RECEIVABLE',@Tax;END;
          FETCH NEXT FROM invoices INTO @Id,@Tenant,@Outlet,@Return,@Sub,@Discount,@Tax,@At;
         END CLOSE invoices;DEALLOCATE invoices;

         DECLARE payments CURSOR LOCAL FAST_FORWARD FOR SELECT p.Id,i.ClientTenantId,i.OutletId,i.IsSalesReturn,p.Amount,p.Method,p.PaymentDate FROM dbo.Payments p JOIN dbo.Invoices i ON i.Id=p.InvoiceId WHERE i.ClientTenantId IS NOT NULL AND i.OutletId IS NOT NULL;
         OPEN payments;FETCH NEXT FROM payments INTO @Id,@Tenant,@Outlet,@Return,@Amount,@Method,@At;
         WHILE @@FETCH_STATUS=0 BEGIN DECLARE @Tender nvarchar(50)=CASE WHEN @Method=1 THEN 'CASH' ELSE 'BANK' END;IF @Return=0 EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'Payment',@Id,'SETTLEMENT','Invoice payment received',@At,@Tender,'RECEIVABLE',@Amount;ELSE EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'Refund',@Id,'SETTLEMENT','Sales return refund',@At,'RECEIVABLE',@Tender,@Amount;FETCH NEXT FROM payments INTO @Id,@Tenant,@Outlet,@Return,@Amount,@Method,@At;END
         CLOSE payments;DEALLOCATE payments;

         DECLARE @Advance decimal(18,2),@AdvanceMethod nvarchar(20);
         DECLARE advances CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,AdvanceAmount,AdvancePaymentMethod,ReceivedAt FROM dbo.Jobsheets WHERE AdvanceAmount>0;
         OPEN advances;FETCH NEXT FROM advances INTO @Id,@Tenant,@Outlet,@Advance,@AdvanceMethod,@At;
         WHILE @@FETCH_STATUS=0 BEGIN DECLARE @AdvanceTender nvarchar(50)=CASE WHEN UPPER(@AdvanceMethod)='CASH' THEN 'CASH' ELSE 'BANK' END;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'Jobsheet',@Id,'ADVANCE','Jobsheet customer advance',@At,@AdvanceTender,'CUSTOMER_ADVANCE',@Advance;FETCH NEXT FROM advances INTO @Id,@Tenant,@Outlet,@Advance,@AdvanceMethod,@At;END
         CLOSE advances;DEALLOCATE advances;

         DECLARE @Repair decimal(18,2),@Parts decimal(18,2),@Cash decimal(18,2),@Online decimal(18,2),@Refund decimal(18,2),@By nvarchar(150);
         DECLARE deliveries CURSOR LOCAL FAST_FORWARD FOR SELECT d.Id,d.ClientTenantId,d.OutletId,d.RepairAmount,d.PartsAmount,d.AdvanceAdjusted,d.CashAmount,d.OnlineAmount,d.ReturnAmount,d.DeliveredAt,d.DeliveredBy,j.AdvancePaymentMethod FROM dbo.JobsheetDeliveries d JOIN dbo.Jobsheets j ON j.Id=d.JobsheetId;
         OPEN deliveries;FETCH NEXT FROM deliveries INTO @Id,@Tenant,@Outlet,@Repair,@Parts,@Advance,@Cash,@Online,@Refund,@At,@By,@AdvanceMethod;
         WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'JobsheetDelivery',@Id,'ADVANCE_APPLIED','Customer advance applied',@At,'CUSTOMER_ADVANCE','REPAIR_REVENUE',@Advance,@By;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'JobsheetDelivery',@Id,'CASH_RECEIPT','Repair payment received in cash',@At,'CASH','REPAIR_REVENUE',@Cash,@By;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'JobsheetDelivery',@Id,'BANK_RECEIPT','Repair payment received online',@At,'BANK','REPAIR_REVENUE',@Online,@By;DECLARE @RefundTender nvarchar(50)=CASE WHEN @Cash>0 THEN 'CASH' WHEN @Online>0 THEN 'BANK' WHEN UPPER(@AdvanceMethod)='CASH' THEN 'CASH' ELSE 'BANK' END;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'JobsheetDelivery',@Id,'CUSTOMER_REFUND','Repair payment refunded',@At,'REPAIR_REVENUE',@RefundTender,@Refund,@By;FETCH NEXT FROM deliveries INTO @Id,@Tenant,@Outlet,@Repair,@Parts,@Advance,@Cash,@Online,@Refund,@At,@By,@AdvanceMethod;END
         CLOSE deliveries;DEALLOCATE deliveries;

         DECLARE @ExpenseMethod nvarchar(40);
         DECLARE expenses CURSOR LOCAL FAST_FORWARD FOR SELECT Id,ClientTenantId,OutletId,Amount+TaxAmount,PaymentMethod,ExpenseDate FROM dbo.OperatingExpenses WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL AND IsDeleted=0;
         OPEN expenses;FETCH NEXT FROM expenses INTO @Id,@Tenant,@Outlet,@Amount,@ExpenseMethod,@At;
         WHILE @@FETCH_STATUS=0 BEGIN DECLARE @ExpenseTender nvarchar(50)=CASE WHEN UPPER(@ExpenseMethod)='CASH' THEN 'CASH' ELSE 'BANK' END;EXEC dbo.usp_Finance_PostPair @Tenant,@Outlet,'OperatingExpense',@Id,'EXPENSE','Operating expense paid',@At,'OPERATING_EXPENSE',@ExpenseTender,@Amount;FETCH NEXT FROM expenses INTO @Id,@Tenant,@Outlet,@Amount,@ExpenseMethod,@At;END
         CLOSE expenses;DEALLOCATE expenses;
         COMMIT;
        END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH;
        """, false);
    /// <summary>
    /// Down is empty, so reverting this migration leaves the payments trigger and every backfilled
    /// ledger entry in place.
    /// </summary>
    protected override void Down(MigrationBuilder m) { }
}

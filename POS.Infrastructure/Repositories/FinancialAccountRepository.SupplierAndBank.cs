/*
 * Records supplier payments, opening balances and bank-statement lines through stored procedures
 * on the shared db context, and computes a supplier's outstanding balance with one raw SQL query.
 * Each call passes the tenant id and request fields as SqlParameters. Null reference numbers,
 * notes and descriptions are sent as empty strings.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Repositories;

public partial class FinancialAccountRepository : IFinancialAccountRepository
{
    /// <summary>
    /// The caller's user goes in as CreatedBy. OperationId is passed through unchanged, so its
    /// meaning is up to the procedure.
    /// </summary>
    private Task PaySupplierCoreAsync(int tenantId, SupplierPaymentRequestDto r, string user, CancellationToken token = default)
        => db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_PaySupplier @ClientTenantId,@OutletId,@SupplierId,@FinancialAccountId,@Amount,@PaymentDate,@ReferenceNumber,@Note,@OperationId,@CreatedBy",
            new object[] { new SqlParameter("@ClientTenantId", tenantId), new SqlParameter("@OutletId", r.OutletId), new SqlParameter("@SupplierId", r.SupplierId), new SqlParameter("@FinancialAccountId", r.FinancialAccountId), new SqlParameter("@Amount", r.Amount), new SqlParameter("@PaymentDate", r.PaymentDate), new SqlParameter("@ReferenceNumber", r.ReferenceNumber ?? ""), new SqlParameter("@Note", r.Note ?? ""), new SqlParameter("@OperationId", r.OperationId), new SqlParameter("@CreatedBy", user) }, token);

    public Task<decimal> GetSupplierOutstandingAsync(int tenantId,int outletId,int supplierId,DateTime asOfDate,CancellationToken token=default)
        => db.Database.SqlQueryRaw<decimal>("SELECT CAST(\r\n    COALESCE((SELECT SUM(g.GrandTotal-g.AmountPaid) FROM dbo.GoodsReceiptNotes g WHERE g.ClientTenantId=@tenant AND g.OutletId=@outlet AND g.SupplierId=@supplier AND g.Status='Completed' AND g.GrnDate<@end),0)\r\n   -COALESCE((SELECT SUM(r.TotalAmount) FROM dbo.PurchaseReturns r WHERE r.ClientTenantId=@tenant AND r.OutletId=@outlet AND r.SupplierId=@supplier AND r.ReturnDate<@end),0)\r\n   -COALESCE((SELECT SUM(p.Amount) FROM dbo.SupplierPayments p WHERE p.ClientTenantId=@tenant AND p.OutletId=@outlet AND p.SupplierId=@supplier AND p.PaymentDate<@end),0)\r\nAS decimal(18,2)) Value",new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId),new SqlParameter("@supplier",supplierId),new SqlParameter("@end",asOfDate.Date.AddDays(1))).SingleAsync(token);

    /// <summary>
    /// Only the date part of AsOfDate is sent, so any time of day is dropped.
    /// </summary>
    private Task SetOpeningBalanceCoreAsync(int tenantId, OpeningBalanceRequestDto r, string user, CancellationToken token = default)
        => db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_SetOpeningBalance @ClientTenantId,@FinancialAccountId,@Amount,@AsOfDate,@OperationId,@Note,@CreatedBy",
            new object[] { new SqlParameter("@ClientTenantId", tenantId), new SqlParameter("@FinancialAccountId", r.FinancialAccountId), new SqlParameter("@Amount", r.Amount), new SqlParameter("@AsOfDate", r.AsOfDate.Date), new SqlParameter("@OperationId", r.OperationId), new SqlParameter("@Note", r.Note ?? ""), new SqlParameter("@CreatedBy", user) }, token);

    private async Task ImportBankStatementCoreAsync(int tenantId, BankStatementImportDto r, CancellationToken token = default)
    {
        // Only the first 5000 lines are imported. Each line is a separate awaited call, so if one
        // fails, the lines before it have already run.
        foreach (var b in r.Lines.Take(5000))
            await db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Finance_ImportBankLine @ClientTenantId,@FinancialAccountId,@StatementDate,@TransactionDate,@Description,@ReferenceNumber,@DebitAmount,@CreditAmount,@ImportBatchId", new object[] { new SqlParameter("@ClientTenantId",tenantId), new SqlParameter("@FinancialAccountId",r.FinancialAccountId), new SqlParameter("@StatementDate",r.StatementDate.Date), new SqlParameter("@TransactionDate",b.TransactionDate), new SqlParameter("@Description",b.Description ?? ""), new SqlParameter("@ReferenceNumber",b.ReferenceNumber ?? ""), new SqlParameter("@DebitAmount",b.DebitAmount), new SqlParameter("@CreditAmount",b.CreditAmount), new SqlParameter("@ImportBatchId",r.ImportBatchId) }, token);
    }
}

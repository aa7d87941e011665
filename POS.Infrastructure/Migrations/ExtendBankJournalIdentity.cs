/*
 * Adds OperatingExpense, OperatingExpenseAdjustment and RecurringExpense branches to the
 * journal-identity view. Definition splices them into AddBankJournalSyncIdentity.Definition; Up
 * runs it, and Down puts back the base view from a literal copy. These branches read the SyncId
 * columns added by AddLegacyExpenseSyncIdentity and AddRecurringSyncIdentity. Those migration ids
 * sort before this one, so they run first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911040000_ExtendBankJournalIdentity")]
public sealed class ExtendBankJournalIdentity : Migration
{
 protected override void Up(MigrationBuilder m)
{
 m.Sql(Definition);
}

/// <summary>
/// Replace matches only the exact ELSE NULL END DocumentKey text. If that text changed in the base,
/// Replace would return it unchanged and the new branches would be absent without any error. The
/// replacement ends with the same text so that AddJobsheetJournalIdentity can splice again. Both
/// types key on the row's SyncId, matched within the journal's tenant and outlet.
/// </summary>
internal static string Definition => AddBankJournalSyncIdentity.Definition.Replace("ELSE NULL END DocumentKey",
 @"WHEN j.ReferenceType IN(N'OperatingExpense',N'OperatingExpenseAdjustment') THEN (SELECT CONVERT(nvarchar(36),e.SyncId) FROM dbo.OperatingExpenses e WHERE e.Id=j.ReferenceId AND e.ClientTenantId=j.ClientTenantId AND e.OutletId=j.OutletId)
 WHEN j.ReferenceType=N'RecurringExpense' THEN (SELECT CONVERT(nvarchar(36),r.SyncId) FROM dbo.RecurringFinancialRules r WHERE r.Id=j.ReferenceId AND r.ClientTenantId=j.ClientTenantId AND r.OutletId=j.OutletId)
 ELSE NULL END DocumentKey");

 protected override void Down(MigrationBuilder m)
{
 // This literal is separate from AddBankJournalSyncIdentity.Definition, so editing that constant
 // does not change what Down restores. Passing false for suppressTransaction keeps the statement
 // inside the migration transaction.
 m.Sql("""
CREATE OR ALTER VIEW dbo.OutletJournalIdentities AS
SELECT j.Id,j.ClientTenantId,j.OutletId,j.ReferenceType,j.PostingKey,j.OccurredAt,
CASE WHEN d.DocumentKey IS NULL THEN NULL ELSE CONCAT(j.ReferenceType,N'|',d.DocumentKey,N'|',j.PostingKey) END JournalKey
FROM dbo.FinancialJournals j
OUTER APPLY (SELECT CASE
 WHEN j.ReferenceType IN(N'Invoice',N'SalesReturn') THEN (SELECT CONVERT(nvarchar(36),i.PublicToken) FROM dbo.Invoices i WHERE i.Id=j.ReferenceId AND i.ClientTenantId=j.ClientTenantId AND i.OutletId=j.OutletId)
 WHEN j.ReferenceType IN(N'Payment',N'Refund') THEN (SELECT CONCAT(CONVERT(nvarchar(36),i.PublicToken),N'|',CONVERT(nvarchar(33),p.PaymentDate,126),N'|',p.Method,N'|',p.Amount,N'|',COALESCE(p.ReferenceNumber,N''),N'|',COALESCE(CONVERT(nvarchar(36),p.ClientCommandId),N'')) FROM dbo.Payments p JOIN dbo.Invoices i ON i.Id=p.InvoiceId WHERE p.Id=j.ReferenceId AND i.ClientTenantId=j.ClientTenantId AND i.OutletId=j.OutletId)
 WHEN j.ReferenceType=N'FinancialOperation' THEN (SELECT CONVERT(nvarchar(36),f.OperationId) FROM dbo.FinancialOperations f WHERE f.Id=j.ReferenceId AND f.ClientTenantId=j.ClientTenantId AND f.OutletId=j.OutletId)
 WHEN j.ReferenceType=N'AccountTransfer' THEN (SELECT CONVERT(nvarchar(36),f.OperationId) FROM dbo.FinancialTransfers f WHERE f.Id=j.ReferenceId AND f.ClientTenantId=j.ClientTenantId)
 WHEN j.ReferenceType=N'OpeningBalance' THEN (SELECT CONVERT(nvarchar(36),f.OperationId) FROM dbo.FinancialOpeningBalances f WHERE f.Id=j.ReferenceId AND f.ClientTenantId=j.ClientTenantId)
 WHEN j.ReferenceType=N'SupplierPayment' THEN (SELECT CONVERT(nvarchar(36),f.OperationId) FROM dbo.SupplierPayments f WHERE f.Id=j.ReferenceId AND f.ClientTenantId=j.ClientTenantId AND f.OutletId=j.OutletId)
 WHEN j.ReferenceType IN(N'ManualJournal',N'ReceivableAllocation') THEN j.PostingKey
 WHEN j.ReferenceType IN(N'GRN',N'GoodsReceipt',N'GoodsReceiptNote',N'Purchase') THEN (SELECT CONVERT(nvarchar(36),g.SyncId) FROM dbo.GoodsReceiptNotes g WHERE g.Id=j.ReferenceId AND g.ClientTenantId=j.ClientTenantId AND g.OutletId=j.OutletId)
 WHEN j.ReferenceType=N'PurchaseReturn' THEN (SELECT CONVERT(nvarchar(36),r.SyncId) FROM dbo.PurchaseReturns r WHERE r.Id=j.ReferenceId AND r.ClientTenantId=j.ClientTenantId AND r.OutletId=j.OutletId)
 WHEN j.ReferenceType=N'Shift' THEN (SELECT s.ShiftNumber FROM dbo.ShiftSessions s WHERE s.Id=j.ReferenceId AND s.ClientTenantId=j.ClientTenantId AND s.OutletId=j.OutletId)
 ELSE NULL END DocumentKey) d;
""", false);
}
}

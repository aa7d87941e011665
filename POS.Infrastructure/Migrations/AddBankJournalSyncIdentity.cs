/*
 * Creates the view dbo.OutletJournalIdentities, which gives each row of dbo.FinancialJournals a
 * JournalKey built from its reference type, a per-type document key and its posting key. Up runs
 * the Definition text and Down drops the view. ExtendBankJournalIdentity,
 * AddJobsheetJournalIdentity and AddGatewayEvidenceDelivery build their view text by splicing
 * extra branches into this constant. An edit here therefore also changes what those later
 * migrations run.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable
namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext)), Migration("20260911010000_AddBankJournalSyncIdentity")]
public sealed class AddBankJournalSyncIdentity : Migration
{
    /// <summary>
    /// The CASE yields one DocumentKey per journal. Most branches look up a stable token of the
    /// source row by ReferenceId, matched on the journal's tenant and outlet, except transfers and
    /// opening balances, which match on tenant only. A missing row or an unlisted type gives NULL,
    /// and so a NULL JournalKey. An Invoice journal whose invoice has PublicToken T and PostingKey
    /// P gets Invoice|T|P. Payment keys join token, ISO 8601 date, method, amount, reference number
    /// and command id, with NULLs turned to empty. Later migrations replace the exact text ELSE
    /// NULL END DocumentKey, so it must stay verbatim.
    /// </summary>
    internal const string Definition = """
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
""";

    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(Definition);

    /// <summary>
    /// Down removes the view entirely rather than restoring an earlier text.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("DROP VIEW IF EXISTS dbo.OutletJournalIdentities;");
}

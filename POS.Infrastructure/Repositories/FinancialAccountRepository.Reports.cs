/*
 * Builds a tenant's financial report bundle by running eight raw SQL queries one after another
 * through db.Database.SqlQueryRaw and then shaping the results in memory. The ledger query becomes
 * the trial balance. The profit-and-loss, balance-sheet and cash-flow lists are filtered or copied
 * from that trial balance. Receivable ageing, outstanding invoices and jobsheets, payable ageing,
 * supplier accounts and jobsheet profitability come straight from their own queries, and supplier
 * activity rows are attached to their suppliers. Every query binds the same tenant and outlet
 * parameters. Period queries use the window from fromDate to the end of toDate, while position
 * queries measure everything up to the end of toDate.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Repositories;

public partial class FinancialAccountRepository : IFinancialAccountRepository
{
    public async Task<FinancialReportDto> GetReportsAsync(int tenantId,int? outletId,DateTime fromDate,DateTime toDate,CancellationToken token=default)
    {
        // LEFT JOINs from the account table keep every matching account, with zero amounts when it
        // has no journal lines. Subquery p sums only the lines inside the period. Subquery c has
        // no lower date bound, so the closing figures include everything booked before the period.
        // Journal lines are filtered by the journal's outlet, and accounts by their own OutletId.
        // When an outlet is given, accounts with a null OutletId fail the equality test and drop
        // out. Rows come back ordered by account type and then by name.
        var ledger=await db.Database.SqlQueryRaw<FinancialLedgerAggregateRow>(
            "SELECT a.Id AccountId,COALESCE(a.Code,'') AccountCode,COALESCE(a.Name,'') AccountName,\r\n       COALESCE(a.AccountType,'') AccountType,COALESCE(o.Name,'Business-wide') OutletName,\r\n       CAST(COALESCE(p.Debit,0) AS decimal(18,2)) Debit,\r\n       CAST(COALESCE(p.Credit,0) AS decimal(18,2)) Credit,\r\n       CAST(COALESCE(c.Debit,0) AS decimal(18,2)) ClosingDebit,\r\n       CAST(COALESCE(c.Credit,0) AS decimal(18,2)) ClosingCredit\r\nFROM dbo.FinancialAccounts a\r\nLEFT JOIN dbo.Outlets o ON o.Id=a.OutletId\r\nLEFT JOIN (\r\n    SELECT l.FinancialAccountId,SUM(l.DebitAmount) Debit,SUM(l.CreditAmount) Credit\r\n    FROM dbo.FinancialJournalLines l\r\n    INNER JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId\r\n    WHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet)\r\n      AND j.OccurredAt>=@from AND j.OccurredAt<@to\r\n    GROUP BY l.FinancialAccountId\r\n) p ON p.FinancialAccountId=a.Id\r\nLEFT JOIN (\r\n    SELECT l.FinancialAccountId,SUM(l.DebitAmount) Debit,SUM(l.CreditAmount) Credit\r\n    FROM dbo.FinancialJournalLines l\r\n    INNER JOIN dbo.FinancialJournals j ON j.Id=l.FinancialJournalId\r\n    WHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet)\r\n      AND j.OccurredAt<@to\r\n    GROUP BY l.FinancialAccountId\r\n) c ON c.FinancialAccountId=a.Id\r\nWHERE a.ClientTenantId=@tenant AND (@outlet IS NULL OR a.OutletId=@outlet)\r\nORDER BY a.AccountType,a.Name",
            new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? outletId.Value : DBNull.Value),
            new SqlParameter("@from",fromDate.Date),new SqlParameter("@to",toDate.Date.AddDays(1))).ToListAsync(token);
        var trial=ledger.Select(a=>{
            // Debit and Credit carry the period movement only, while Balance below is computed
            // from the closing totals.
            var row=new FinancialReportRowDto{AccountId=a.AccountId,AccountCode=a.AccountCode,AccountName=a.AccountName,
                AccountType=a.AccountType,OutletName=a.OutletName,Debit=a.Debit,Credit=a.Credit};
            // Asset and Expense accounts are treated as debit-normal, and every other type as
            // credit-normal. An asset with closing debit 500 and credit 200 gets 300. An income
            // account with closing credit 900 and debit 100 gets 800.
            row.Balance=a.AccountType is "Asset" or "Expense"?a.ClosingDebit-a.ClosingCredit:a.ClosingCredit-a.ClosingDebit;
            return row;}).ToList();
        // A party's ageing sums the per-invoice unpaid amount: GrandTotal minus payments and
        // receivable allocations dated up to the end of the as-of day. Days overdue are counted
        // from the invoice date plus the customer's credit days. For example, with 30 credit days
        // and an as-of date 45 days after the invoice, the difference is 15, so the invoice lands
        // in Days1To30. Invoices without a customer are grouped as party 0. Sales returns are
        // excluded, and parties whose total is 0.01 or less are dropped.
        var receivables=await db.Database.SqlQueryRaw<PartyAgeingRowDto>(
            "SELECT COALESCE(c.Id,0) PartyId,COALESCE(c.Name,'Walk-in / unassigned') PartyName,\r\n SUM(CASE WHEN DATEDIFF(day,DATEADD(day,COALESCE(c.CreditDays,0),CONVERT(date,i.InvoiceDate)),@asOf)<=0 THEN i.GrandTotal-COALESCE(p.Paid,0) ELSE 0 END) [Current],\r\n SUM(CASE WHEN DATEDIFF(day,DATEADD(day,COALESCE(c.CreditDays,0),CONVERT(date,i.InvoiceDate)),@asOf) BETWEEN 1 AND 30 THEN i.GrandTotal-COALESCE(p.Paid,0) ELSE 0 END) Days1To30,\r\n SUM(CASE WHEN DATEDIFF(day,DATEADD(day,COALESCE(c.CreditDays,0),CONVERT(date,i.InvoiceDate)),@asOf) BETWEEN 31 AND 60 THEN i.GrandTotal-COALESCE(p.Paid,0) ELSE 0 END) Days31To60,\r\n SUM(CASE WHEN DATEDIFF(day,DATEADD(day,COALESCE(c.CreditDays,0),CONVERT(date,i.InvoiceDate)),@asOf) BETWEEN 61 AND 90 THEN i.GrandTotal-COALESCE(p.Paid,0) ELSE 0 END) Days61To90,\r\n SUM(CASE WHEN DATEDIFF(day,DATEADD(day,COALESCE(c.CreditDays,0),CONVERT(date,i.InvoiceDate)),@asOf)>90 THEN i.GrandTotal-COALESCE(p.Paid,0) ELSE 0 END) Over90Days,\r\n SUM(i.GrandTotal-COALESCE(p.Paid,0)) Total\r\nFROM dbo.Invoices i LEFT JOIN dbo.Customers c ON c.Id=i.CustomerId\r\nOUTER APPLY(SELECT SUM(receipt.Amount) Paid FROM (SELECT p.Amount FROM dbo.Payments p WHERE p.InvoiceId=i.Id AND p.PaymentDate<DATEADD(day,1,@asOf) UNION ALL SELECT a.Amount FROM dbo.ReceivableAllocations a WHERE a.InvoiceId=i.Id AND a.ClientTenantId=i.ClientTenantId AND a.OutletId=i.OutletId AND a.AllocatedAt<DATEADD(day,1,@asOf)) receipt) p\r\nWHERE i.ClientTenantId=@tenant AND i.IsSalesReturn=0 AND i.InvoiceDate<DATEADD(day,1,@asOf)\r\n AND (@outlet IS NULL OR i.OutletId=@outlet)\r\nGROUP BY c.Id,c.Name HAVING SUM(i.GrandTotal-COALESCE(p.Paid,0))>0.01",
            new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? outletId.Value : DBNull.Value),
            new SqlParameter("@asOf",toDate.Date)).ToListAsync(token);
        // This uses the same paid-amount rule as the ageing query but returns one row per invoice,
        // keeping only those with more than 0.01 still due. DueDate adds the credit days to the
        // raw InvoiceDate without converting it to a date first, so any time of day is kept. Rows
        // are sorted by customer name, invoice date and id.
        var outstandingInvoices=await db.Database.SqlQueryRaw<OutstandingInvoiceDto>(
            "SELECT i.Id InvoiceId,COALESCE(c.Id,0) PartyId,COALESCE(i.InvoiceNumber,'') InvoiceNumber,\r\n COALESCE(c.Name,'Walk-in / unassigned') CustomerName,COALESCE(c.PhoneNumber,'') PhoneNumber,COALESCE(o.Name,'') OutletName,i.InvoiceDate,\r\n DATEADD(day,COALESCE(c.CreditDays,0),i.InvoiceDate) DueDate,COALESCE(c.CreditDays,0) CreditDays,CAST(COALESCE(c.CreditLimit,0) AS decimal(18,2)) CreditLimit,\r\n CAST(i.GrandTotal AS decimal(18,2)) InvoiceTotal,CAST(COALESCE(p.Paid,0) AS decimal(18,2)) PaidAmount,CAST(i.GrandTotal-COALESCE(p.Paid,0) AS decimal(18,2)) BalanceDue\r\nFROM dbo.Invoices i LEFT JOIN dbo.Customers c ON c.Id=i.CustomerId LEFT JOIN dbo.Outlets o ON o.Id=i.OutletId\r\nOUTER APPLY(SELECT SUM(receipt.Amount) Paid FROM (SELECT p.Amount FROM dbo.Payments p WHERE p.InvoiceId=i.Id AND p.PaymentDate<DATEADD(day,1,@asOf) UNION ALL SELECT a.Amount FROM dbo.ReceivableAllocations a WHERE a.InvoiceId=i.Id AND a.ClientTenantId=i.ClientTenantId AND a.OutletId=i.OutletId AND a.AllocatedAt<DATEADD(day,1,@asOf)) receipt) p\r\nWHERE i.ClientTenantId=@tenant AND i.IsSalesReturn=0 AND i.InvoiceDate<DATEADD(day,1,@asOf) AND i.GrandTotal-COALESCE(p.Paid,0)>0.01\r\n AND (@outlet IS NULL OR i.OutletId=@outlet)\r\nORDER BY c.Name,i.InvoiceDate,i.Id",
            new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? outletId.Value : DBNull.Value),
            new SqlParameter("@asOf",toDate.Date)).ToListAsync(token);
        // Only deliveries flagged as outstanding and delivered by the end of the as-of day are
        // included. The balance is the delivery's BalanceAmount minus receivable payments received
        // by that day. RepairTotal is the repair amount plus the parts amount minus any bargain
        // amount. DueDate is simply the delivery time. Inner joins drop deliveries that have no
        // matching jobsheet or outlet. Rows come back newest first.
        var outstandingJobsheets=await db.Database.SqlQueryRaw<OutstandingJobsheetDto>(
            "SELECT j.Id JobsheetId,COALESCE(j.JobsheetNumber,'') JobsheetNumber,COALESCE(j.CustomerName,'') CustomerName,\r\n COALESCE(j.Mobile,'') PhoneNumber,COALESCE(o.Name,'') OutletName,d.DeliveredAt,d.DeliveredAt DueDate,\r\n CAST(d.RepairAmount+d.PartsAmount-COALESCE(d.BargainAmount,0) AS decimal(18,2)) RepairTotal,\r\n CAST(COALESCE(p.Paid,0) AS decimal(18,2)) PaidAmount,CAST(d.BalanceAmount-COALESCE(p.Paid,0) AS decimal(18,2)) BalanceDue\r\nFROM dbo.JobsheetDeliveries d JOIN dbo.Jobsheets j ON j.Id=d.JobsheetId JOIN dbo.Outlets o ON o.Id=d.OutletId\r\nOUTER APPLY(SELECT SUM(x.Amount) Paid FROM dbo.JobsheetReceivablePayments x WHERE x.JobsheetId=j.Id AND x.ReceivedAt<DATEADD(day,1,@asOf)) p\r\nWHERE d.ClientTenantId=@tenant AND d.IsOutstanding=1 AND d.DeliveredAt<DATEADD(day,1,@asOf)\r\n AND d.BalanceAmount-COALESCE(p.Paid,0)>0.01 AND (@outlet IS NULL OR d.OutletId=@outlet)\r\nORDER BY d.DeliveredAt DESC,j.Id DESC",
            new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? outletId.Value : DBNull.Value),
            new SqlParameter("@asOf",toDate.Date)).ToListAsync(token);
        // Per supplier, the CTE subtracts from the unpaid part of completed GRNs up to the as-of
        // day all purchase returns and supplier payments for the tenant and outlet. Those two
        // subqueries have no date limit. The whole total goes into a single bucket chosen by the
        // oldest GRN due date. For example, if that date is 40 days before the as-of date, the
        // entire total appears in Days31To60 and the other buckets are 0. Suppliers at 0.01 or
        // less are omitted.
        var payables=await db.Database.SqlQueryRaw<PartyAgeingRowDto>(
            "WITH d AS(SELECT s.Id PartyId,s.Name PartyName,MIN(g.DueDate) OldestDate,\r\n CAST(SUM(g.GrandTotal-g.AmountPaid)-COALESCE((SELECT SUM(pr.TotalAmount) FROM dbo.PurchaseReturns pr WHERE pr.ClientTenantId=@tenant AND pr.SupplierId=s.Id AND (@outlet IS NULL OR pr.OutletId=@outlet)),0)-COALESCE((SELECT SUM(sp.Amount) FROM dbo.SupplierPayments sp WHERE sp.ClientTenantId=@tenant AND sp.SupplierId=s.Id AND (@outlet IS NULL OR sp.OutletId=@outlet)),0) AS decimal(18,2)) Total\r\n FROM dbo.GoodsReceiptNotes g JOIN dbo.Suppliers s ON s.Id=g.SupplierId WHERE g.ClientTenantId=@tenant AND g.Status='Completed' AND g.GrnDate<DATEADD(day,1,@asOf)\r\n AND (@outlet IS NULL OR g.OutletId=@outlet)\r\n GROUP BY s.Id,s.Name) SELECT PartyId,PartyName,CASE WHEN DATEDIFF(day,OldestDate,@asOf)<=0 THEN Total ELSE 0 END [Current],CASE WHEN DATEDIFF(day,OldestDate,@asOf) BETWEEN 1 AND 30 THEN Total ELSE 0 END Days1To30,CASE WHEN DATEDIFF(day,OldestDate,@asOf) BETWEEN 31 AND 60 THEN Total ELSE 0 END Days31To60,CASE WHEN DATEDIFF(day,OldestDate,@asOf) BETWEEN 61 AND 90 THEN Total ELSE 0 END Days61To90,CASE WHEN DATEDIFF(day,OldestDate,@asOf)>90 THEN Total ELSE 0 END Over90Days,Total FROM d WHERE Total>0.01",
            new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? outletId.Value : DBNull.Value),
            new SqlParameter("@asOf",toDate.Date)).ToListAsync(token);
        // Each OUTER APPLY sums one source up to the end of the as-of day: completed GRNs with
        // their amount paid at receipt, later supplier payments, and purchase returns.
        // OutstandingBalance subtracts the last three from purchases. LastActivityAt is the latest
        // date across all three sources. Suppliers with no purchases, payments or returns are
        // excluded. Rows are sorted by most recent activity and then by name.
        var supplierAccounts=await db.Database.SqlQueryRaw<SupplierAccountDto>(
            @"SELECT s.Id SupplierId,COALESCE(s.Name,'') SupplierName,COALESCE(s.Phone,'') PhoneNumber,COALESCE(s.Gstin,'') Gstin,
 CAST(COALESCE(g.Purchases,0) AS decimal(18,2)) TotalPurchases,
 CAST(COALESCE(g.PaidAtReceipt,0) AS decimal(18,2)) PaidAtReceipt,
 CAST(COALESCE(p.Payments,0) AS decimal(18,2)) LaterPayments,
 CAST(COALESCE(r.Returns,0) AS decimal(18,2)) PurchaseReturns,
 CAST(COALESCE(g.Purchases,0)-COALESCE(g.PaidAtReceipt,0)-COALESCE(p.Payments,0)-COALESCE(r.Returns,0) AS decimal(18,2)) OutstandingBalance,
 a.LastActivityAt
FROM dbo.Suppliers s
OUTER APPLY(SELECT SUM(x.GrandTotal) Purchases,SUM(x.AmountPaid) PaidAtReceipt FROM dbo.GoodsReceiptNotes x WHERE x.ClientTenantId=@tenant AND x.SupplierId=s.Id AND x.Status='Completed' AND x.GrnDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR x.OutletId=@outlet)) g
OUTER APPLY(SELECT SUM(x.Amount) Payments FROM dbo.SupplierPayments x WHERE x.ClientTenantId=@tenant AND x.SupplierId=s.Id AND x.PaymentDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR x.OutletId=@outlet)) p
OUTER APPLY(SELECT SUM(x.TotalAmount) Returns FROM dbo.PurchaseReturns x WHERE x.ClientTenantId=@tenant AND x.SupplierId=s.Id AND x.ReturnDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR x.OutletId=@outlet)) r
OUTER APPLY(SELECT MAX(v.ActivityAt) LastActivityAt FROM (SELECT x.GrnDate ActivityAt FROM dbo.GoodsReceiptNotes x WHERE x.ClientTenantId=@tenant AND x.SupplierId=s.Id AND x.Status='Completed' AND x.GrnDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR x.OutletId=@outlet) UNION ALL SELECT x.PaymentDate FROM dbo.SupplierPayments x WHERE x.ClientTenantId=@tenant AND x.SupplierId=s.Id AND x.PaymentDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR x.OutletId=@outlet) UNION ALL SELECT x.ReturnDate FROM dbo.PurchaseReturns x WHERE x.ClientTenantId=@tenant AND x.SupplierId=s.Id AND x.ReturnDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR x.OutletId=@outlet)) v) a
WHERE s.ClientTenantId=@tenant AND (COALESCE(g.Purchases,0)<>0 OR COALESCE(p.Payments,0)<>0 OR COALESCE(r.Returns,0)<>0)
ORDER BY a.LastActivityAt DESC,s.Name",
            new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? outletId.Value : DBNull.Value),
            new SqlParameter("@asOf",toDate.Date)).ToListAsync(token);
        // GRNs post GrandTotal as a debit and AmountPaid as a credit. Payments and returns post
        // only credits. Column names and types come from the first branch, including the bigint
        // ActivityId. A GRN shows its supplier invoice number when that is non-empty and its GRN
        // number otherwise. Payments get a "PAY-" number, and returns fall back to a "RETURN-"
        // number. The combined list is newest first.
        var supplierActivities=await db.Database.SqlQueryRaw<SupplierAccountActivityDto>(
            @"SELECT * FROM (
 SELECT g.SupplierId,CAST(g.Id AS bigint) ActivityId,'PURCHASE' ActivityType,COALESCE(NULLIF(g.SupplierInvoiceNumber,''),g.GrnNumber) DocumentNumber,g.GrnDate ActivityDate,COALESCE(o.Name,'') OutletName,CAST(g.GrandTotal AS decimal(18,2)) DebitAmount,CAST(g.AmountPaid AS decimal(18,2)) CreditAmount,COALESCE(g.GrnNumber,'') ReferenceNumber,'Inventory received through GRN' Note
 FROM dbo.GoodsReceiptNotes g JOIN dbo.Outlets o ON o.Id=g.OutletId WHERE g.ClientTenantId=@tenant AND g.Status='Completed' AND g.GrnDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR g.OutletId=@outlet)
 UNION ALL
 SELECT p.SupplierId,CAST(p.Id AS bigint),'PAYMENT',CONCAT('PAY-',p.Id),p.PaymentDate,COALESCE(o.Name,''),CAST(0 AS decimal(18,2)),CAST(p.Amount AS decimal(18,2)),COALESCE(p.ReferenceNumber,''),COALESCE(p.Note,'Supplier payment')
 FROM dbo.SupplierPayments p JOIN dbo.Outlets o ON o.Id=p.OutletId WHERE p.ClientTenantId=@tenant AND p.PaymentDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR p.OutletId=@outlet)
 UNION ALL
 SELECT r.SupplierId,CAST(r.Id AS bigint),'RETURN',COALESCE(r.ReturnNumber,CONCAT('RETURN-',r.Id)),r.ReturnDate,COALESCE(o.Name,''),CAST(0 AS decimal(18,2)),CAST(r.TotalAmount AS decimal(18,2)),COALESCE(r.ReturnNumber,''),COALESCE(r.Reason,'Purchase return')
 FROM dbo.PurchaseReturns r JOIN dbo.Outlets o ON o.Id=r.OutletId WHERE r.ClientTenantId=@tenant AND r.ReturnDate<DATEADD(day,1,@asOf) AND (@outlet IS NULL OR r.OutletId=@outlet)
) x ORDER BY ActivityDate DESC,ActivityId DESC",
            new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? outletId.Value : DBNull.Value),
            new SqlParameter("@asOf",toDate.Date)).ToListAsync(token);
        // Where keeps the query order, so each supplier's list stays newest first. Activities of
        // suppliers absent from supplierAccounts are not attached to any row. The whole activity
        // list is scanned once per supplier.
        foreach(var supplier in supplierAccounts)supplier.Activities=supplierActivities.Where(x=>x.SupplierId==supplier.SupplierId).ToList();
        // This covers jobsheets received within the period. Revenue is the sum of repair item line
        // totals. Parts cost is quantity times unit cost, with a missing cost counted as 0. Labour
        // cost is then subtracted from the result. For example, revenue 1000, parts 600 and labour
        // 150 give a gross profit of 250 and a margin of 25.00. A jobsheet without items still
        // appears through the LEFT JOIN, with a margin of 0.
        var profitability=await db.Database.SqlQueryRaw<JobsheetProfitabilityDto>(
            "SELECT j.Id JobsheetId,COALESCE(j.JobsheetNumber,'') JobsheetNumber,COALESCE(o.Name,'') OutletName,\r\n       COALESCE(j.CustomerName,'') CustomerName,CAST(COALESCE(SUM(r.LineTotal),0) AS decimal(18,2)) Revenue,\r\n       CAST(COALESCE(SUM(r.Quantity*COALESCE(r.UnitCost,0)),0) AS decimal(18,2)) PartsCost,COALESCE(j.LabourCost,0) LabourCost,\r\n       CAST(COALESCE(SUM(r.LineTotal),0)-COALESCE(SUM(r.Quantity*COALESCE(r.UnitCost,0)),0)-COALESCE(j.LabourCost,0) AS decimal(18,2)) GrossProfit,\r\n       CAST(CASE WHEN COALESCE(SUM(r.LineTotal),0)=0 THEN 0 ELSE (COALESCE(SUM(r.LineTotal),0)-COALESCE(SUM(r.Quantity*COALESCE(r.UnitCost,0)),0)-COALESCE(j.LabourCost,0))*100.0/COALESCE(SUM(r.LineTotal),0) END AS decimal(18,2)) MarginPercent\r\nFROM dbo.Jobsheets j JOIN dbo.Outlets o ON o.Id=j.OutletId LEFT JOIN dbo.JobsheetRepairItems r ON r.JobsheetId=j.Id\r\nWHERE j.ClientTenantId=@tenant AND (@outlet IS NULL OR j.OutletId=@outlet) AND j.ReceivedAt>=@from AND j.ReceivedAt<@to\r\nGROUP BY j.Id,j.JobsheetNumber,o.Name,j.CustomerName,j.LabourCost ORDER BY j.Id DESC",
            new SqlParameter("@tenant",tenantId),new SqlParameter("@outlet",outletId is > 0 ? outletId.Value : DBNull.Value),
            new SqlParameter("@from",fromDate.Date),new SqlParameter("@to",toDate.Date.AddDays(1))).ToListAsync(token);
        // The list is new, but its elements are the same row objects as in the trial balance.
        var balanceRows=trial.Where(x=>x.AccountType is "Asset"or"Liability"or"Equity").ToList();
        // Both balances come from closing totals, so this covers everything booked up to toDate,
        // not just the period. Income of 800 and expense of 300 give 500.
        var currentEarnings=trial.Where(x=>x.AccountType=="Income").Sum(x=>x.Balance)
            -trial.Where(x=>x.AccountType=="Expense").Sum(x=>x.Balance);
        // The earnings row is added as a synthetic equity row with AccountId 0 and is left out
        // when earnings are exactly zero. For a single outlet, it borrows the first ledger row's
        // outlet name, or "Outlet" when the ledger returned no rows.
        if(currentEarnings!=0)balanceRows.Add(new FinancialReportRowDto{AccountId=0,AccountCode="CURRENT_EARNINGS",AccountName="Current and accumulated earnings",
            AccountType="Equity",OutletName=outletId is > 0 ? ledger.FirstOrDefault()?.OutletName??"Outlet":"Consolidated",Debit=0,Credit=0,Balance=currentEarnings});
        // The profit-and-loss and cash-flow lists get fresh row copies. Cash flow keeps accounts
        // coded CASH or BANK and sets Balance to the period credit minus debit. Debit 700 and
        // credit 200 therefore give -500.
        return new FinancialReportDto{TrialBalance=trial,
            ProfitAndLoss=trial.Where(x=>x.AccountType is "Income" or "Expense").Select(x=>new FinancialReportRowDto
            {AccountId=x.AccountId,AccountCode=x.AccountCode,AccountName=x.AccountName,AccountType=x.AccountType,OutletName=x.OutletName,
             Debit=x.Debit,Credit=x.Credit,Balance=x.Balance}).ToList(),
            BalanceSheet=balanceRows,
            CashFlow=trial.Where(x=>x.AccountCode is "CASH" or "BANK").Select(x=>new FinancialReportRowDto
            {AccountId=x.AccountId,AccountCode=x.AccountCode,AccountName=x.AccountName,AccountType=x.AccountType,OutletName=x.OutletName,
             Debit=x.Debit,Credit=x.Credit,Balance=x.Credit-x.Debit}).ToList(),
            Receivables=receivables, OutstandingInvoices=outstandingInvoices, OutstandingJobsheets=outstandingJobsheets,
            Payables=payables, SupplierAccounts=supplierAccounts, JobsheetProfitability=profitability};
    }
}

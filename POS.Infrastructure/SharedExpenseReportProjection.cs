/*
 * Builds the list of operating expenses shared into one outlet for reporting. ReadAsync picks the
 * outlet from the argument, or else from the hub configuration row if that table exists. It loads
 * stored report rows, then overlays the newest correction application for each expense, so a
 * correction replaces the stored row with the same SyncId. Project copies each expense and
 * rewrites its id, outlet and amounts to that outlet's share.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure;

public static class SharedExpenseReportProjection
{
    private sealed class ReportRow
    {
        public Guid ExpenseSyncId { get; set; }
        public string PayloadJson { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
    }

    public static async Task<List<OperatingExpense>> ReadAsync(PosDbContext db, int? tenant, int? outlet, CancellationToken ct)
    {
        // The existence check runs first so the second query never reads a missing table; with no
        // table or no matching row, hub stays null.
        var hub = await db.Database.SqlQuery<int>($"SELECT CASE WHEN OBJECT_ID(N'dbo.OutletHubConfiguration',N'U') IS NULL THEN 0 ELSE 1 END AS Value").SingleAsync(ct)==1 ? await db.Database.SqlQuery<int?>($"SELECT OutletId AS Value FROM dbo.OutletHubConfiguration WHERE Id=1 AND OutletId IS NOT NULL").SingleOrDefaultAsync(ct) : null;
        outlet ??= hub;
        // With no outlet from either source, an empty list is returned before any report query
        // runs.
        if (outlet is null) return new();
        var stored = await db.Database.SqlQuery<ReportRow>($"SELECT ExpenseSyncId,PayloadJson,Amount,TaxAmount FROM dbo.SharedExpenseReportRows WHERE ({tenant} IS NULL OR ClientTenantId={tenant}) AND OutletId={outlet}").ToListAsync(ct);
        var result = stored.ToDictionary(x=>x.ExpenseSyncId, x=>Project(JsonSerializer.Deserialize<OperatingExpense>(x.PayloadJson)!, outlet.Value, x.Amount, x.TaxAmount));
        // NOT EXISTS keeps only the row with the highest Id per tenant, outlet and expense, so
        // only the latest application is overlaid.
        foreach (var json in await db.Database.SqlQuery<string>($"SELECT a.PayloadJson AS Value FROM dbo.SharedExpenseApplications a WHERE ({tenant} IS NULL OR a.ClientTenantId={tenant}) AND a.OutletId={outlet} AND NOT EXISTS(SELECT 1 FROM dbo.SharedExpenseApplications newer WHERE newer.ClientTenantId=a.ClientTenantId AND newer.OutletId=a.OutletId AND newer.ExpenseSyncId=a.ExpenseSyncId AND newer.Id>a.Id)").ToListAsync(ct))
        {
            var app = JsonSerializer.Deserialize<SharedExpenseApplication>(json)!;
            var e = app.Correction.After!;
            // Single throws if the correction has no part, or more than one part, for this outlet.
            var part = app.Correction.Parts.Single(x=>x.OutletId==outlet);
            result[e.SyncId] = Project(e, outlet.Value, part.AfterAmount, part.AfterTax);
        }
        return result.Values.ToList();
    }

    private static OperatingExpense Project(OperatingExpense expense, int outlet, decimal amount, decimal tax)
    {
        var e = OutletSnapshotScalars.Copy(expense);
        // The id becomes non-positive: 42 and -42 both end as -42.
        e.Id = -Math.Abs(e.Id); e.OutletId = outlet; e.OutletIdsCsv = $",{outlet},"; e.Amount = amount; e.TaxAmount = tax;
        return e;
    }
}

using System.Linq.Expressions;
using Microsoft.AspNetCore.DataProtection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient.Server;
using System.Linq;
using POS.Shared.Services;
using System.Net.Http;
using System.Net.Http.Json;
using POS.Shared.Entities;
using POS.Shared.Dtos;
using POS.Application.Interfaces;

namespace POS.Infrastructure;
public sealed partial class OutletTransactionImporter
{
    /// <summary>
    /// Rows are fingerprinted in place: OccurredAt's Kind is reset on the caller's own objects, so
    /// the caller sees that change afterwards.
    /// </summary>
    internal static string[] PostingFingerprints(IEnumerable<OutletFinancialPosting> rows) => rows
            .Select(x =>
            {
                // The Kind is cleared so the same wall-clock time yields the same JSON whether it
                // arrived as Utc, Local or Unspecified.
                x.OccurredAt = DateTime.SpecifyKind(x.OccurredAt, DateTimeKind.Unspecified);
                // Sorting the canonical strings ordinally makes the result independent of row
                // order; duplicate rows stay as duplicates.
                return BillingRequestFingerprint.CanonicalJson(x);
            })
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();
    internal static string GoodsReceiptFingerprint(GoodsReceiptNote value) => ReceiptFingerprint(value, "Id", nameof(GoodsReceiptNote.SupplierId), nameof(GoodsReceiptNote.PaymentAccountId));
    internal static string[] GoodsReceiptLineFingerprints(IEnumerable<GoodsReceiptNoteLine> lines) => lines.Select(x => ReceiptFingerprint(x, "Id", nameof(GoodsReceiptNoteLine.GoodsReceiptNoteId))).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    internal static string PurchaseOrderFingerprint(PurchaseOrder value)
    {
        // A copy is zeroed, not the original, because the identity and supplier keys are assigned
        // per database and would make repeated submissions differ.
        var x = OutletSnapshotScalars.Copy(value);
        x.Id = 0;
        x.SupplierId = 0;
        x.OrderDate = DateTime.SpecifyKind(x.OrderDate, DateTimeKind.Unspecified);
        x.CreatedAt = DateTime.SpecifyKind(x.CreatedAt, DateTimeKind.Unspecified);
        x.UpdatedAt = DateTime.SpecifyKind(x.UpdatedAt, DateTimeKind.Unspecified);
        return BillingRequestFingerprint.CanonicalJson(x);
    }

    internal static string[] PurchaseOrderLineFingerprints(IEnumerable<PurchaseOrderLine> lines) => lines
        .Select(x => { var y = OutletSnapshotScalars.Copy(x); y.Id = 0; y.PurchaseOrderId = 0; return BillingRequestFingerprint.CanonicalJson(y); })
        .OrderBy(x => x, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Returns null only when both code and local id are absent; a local id with no code is
    /// rejected.
    /// </summary>
    async Task<int?> ResolveReceiptPaymentAccountIdAsync(string? code, int? localId, int tenant, int outlet, CancellationToken ct)
    {
        if (!localId.HasValue && code is null) return null;
        if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Receipt payment account identity is missing.");
        // An account without an outlet is shared across the tenant's outlets. If two accounts
        // share the code, SingleOrDefaultAsync throws.
        var receiptPaymentAccount = await cdy.FinancialAccounts
            .Where(x => x.ClientTenantId == tenant && x.Code == code! && (x.OutletId == null || x.OutletId == outlet))
            .Select(x => (int?)x.Id)
            .SingleOrDefaultAsync(ct);
        return receiptPaymentAccount ?? throw new InvalidOperationException("Receipt payment account has not synchronized.");
    }
}

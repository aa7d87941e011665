/*
 * Reports on platform subscription checkout payments for super administrators on the cloud
 * deployment: a summary page and a CSV export. Each public method first calls Authorize, then
 * opens a serializable transaction and runs one or more raw SQL queries. Every query is the shared
 * filtered CTE with a different SELECT appended. Parameters validates and normalizes the caller's
 * filter object in place, and builds a fresh parameter set for each query. Money is reported per
 * currency and per live or test mode.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Billing
{
    /// <summary>
    /// Dependencies are copied into private fields. A non-null hub barrier marks an outlet-hub
    /// host, and Authorize rejects such a host.
    /// </summary>
    public sealed class PlatformBillingService(PosDbContext db, ICurrentUserContext user, Microsoft.Extensions.Configuration.IConfiguration configuration, IOutletHubTransactionBarrier? hubHost = null)
    {
        /// <summary>
        /// These are the only values accepted for the status filter. An empty status means any
        /// status.
        /// </summary>
        private static readonly string[] Statuses = ["Creating", "Ready", "CreationUnknown", "Activated", "ReviewRequired", "Refunded", "Cancelled"];
        /// <summary>
        /// Filter dates are calendar days in this zone. The monthly breakdown also buckets by this
        /// zone.
        /// </summary>
        private static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
        private PosDbContext _db = db;
        private ICurrentUserContext _user = user;
        private Microsoft.Extensions.Configuration.IConfiguration _configuration = configuration;
        private IOutletHubTransactionBarrier? _hubHost = hubHost;
        /// <summary>
        /// Every query starts with this CTE. Plan, cycle, currency and amounts come from each
        /// order's QuoteJson. Captured is the quote total only when a payment exists and the status
        /// is Activated, ReviewRequired or Refunded. Refunded scales the total by the refunded
        /// share of subunits: a total of 1180.00 with 118000 subunits and 59000 refunded gives
        /// 590.00. It is NULL for a Refunded order with no recorded amount, which means the refund
        /// is unknown. Empty strings and NULL parameters disable their filter.
        /// </summary>
        private const string Filtered = """
            WITH filtered AS (
             SELECT o.*,c.Name ClientName,c.Code ClientCode,q.PlanName,q.PlanCode,q.Cycle,q.Currency,q.Subtotal,q.Tax,q.Total,
             o.RecordedAtUtc RecordedAt,
             CASE WHEN o.PaymentId IS NOT NULL AND o.Status IN('Activated','ReviewRequired','Refunded') THEN q.Total ELSE 0 END Captured,
             CAST(CASE WHEN o.RefundedAmountSubunits IS NOT NULL THEN q.Total*o.RefundedAmountSubunits/NULLIF(q.AmountSubunits,0)
             WHEN o.Status='Refunded' THEN NULL ELSE 0 END AS decimal(20,4)) Refunded
             FROM dbo.SubscriptionCheckoutOrders o JOIN dbo.ClientTenants c ON c.Id=o.ClientTenantId
             CROSS APPLY OPENJSON(o.QuoteJson) WITH(PlanName nvarchar(160) '$.Plan.Name',PlanCode nvarchar(80) '$.Plan.Code',
             Cycle nvarchar(30) '$.Cycle',Currency nvarchar(3) '$.Plan.Currency',Subtotal decimal(20,4) '$.Subtotal',
             Tax decimal(20,4) '$.Tax',Total decimal(20,4) '$.Total',AmountSubunits bigint '$.AmountSubunits') q
             WHERE o.IsTestMode=@test AND q.Currency=@currency
             AND o.RecordedAtUtc>=@from AND o.RecordedAtUtc<@to
             AND (@tenant IS NULL OR o.ClientTenantId=@tenant) AND (@status='' OR o.Status=@status)
             AND (@plan='' OR q.PlanCode=@plan) AND (@cycle='' OR q.Cycle=@cycle)
             AND (@min IS NULL OR q.Total>=@min) AND (@max IS NULL OR q.Total<=@max)
             AND (@search='' OR c.Name LIKE '%'+@search+'%' ESCAPE '~' OR c.Code LIKE '%'+@search+'%' ESCAPE '~'
             OR o.InvoiceNumber LIKE '%'+@search+'%' ESCAPE '~' OR o.PaymentId LIKE '%'+@search+'%' ESCAPE '~'
             OR o.ProviderOrderId LIKE '%'+@search+'%' ESCAPE '~')
            )
            """;
        /// <summary>
        /// The tenant-filtered rows get their email and SMS notification status, or 'Not queued'
        /// when none exists. Id breaks ties on equal timestamps, so OFFSET paging stays stable.
        /// </summary>
        private const string Rows = """
            SELECT f.Id,f.ClientTenantId,f.ClientName,f.ClientCode,f.PlanName,f.Cycle BillingCycle,f.Currency,f.Status,
             COALESCE(f.InvoiceNumber,'') InvoiceNumber,COALESCE(f.PaymentId,'') PaymentId,f.Total,f.Captured,f.Refunded,f.RecordedAt,
             COALESCE(e.Status,'Not queued') EmailStatus,COALESCE(s.Status,'Not queued') SmsStatus
            FROM filtered f LEFT JOIN dbo.SubscriptionPaymentNotifications e ON e.CheckoutId=f.Id AND e.Channel='Email'
            LEFT JOIN dbo.SubscriptionPaymentNotifications s ON s.CheckoutId=f.Id AND s.Channel='SMS'
            ORDER BY f.RecordedAt DESC,f.Id OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY
            """;
        /// <summary>
        /// The caller must be a super admin. The code must also not be running as an outlet hub,
        /// which is detected either by an injected barrier or by the OutletHub:Enabled setting.
        /// </summary>
        private void Authorize()
        {
            if (!_user.IsSuperAdmin)
            {
                throw new UnauthorizedAccessException("Only GaldaNo platform administrators can view business collections.");
            }

            if (_hubHost is not null || _configuration.GetValue("OutletHub:Enabled", false))
            {
                throw new InvalidOperationException("The platform payment account is available only on Cloud.");
            }
        }
        /// <summary>
        /// This method mutates the filter. A missing From becomes the first of the current month
        /// and a missing To becomes today, both in India time. The span is capped at 3660 days. To
        /// cannot be DateOnly.MaxValue, because AddDays(1) below would overflow. The method returns
        /// a half-open UTC range whose upper bound is midnight after To in India time, so it falls
        /// at 18:30 UTC on To itself.
        /// </summary>
        private static (DateTime From, DateTime To) Validate(PlatformBillingFilter f)
        {
            var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone));
            f.From ??= new DateOnly(today.Year, today.Month, 1);
            f.To ??= today;
            if (f.To < f.From || f.To.Value.DayNumber - f.From.Value.DayNumber > 3660 || f.To == DateOnly.MaxValue)
            {
                throw new ArgumentException("Choose a valid recorded-date range of at most ten years.");
            }
            f.Currency = (f.Currency ?? "").Trim().ToUpperInvariant(); f.Search = (f.Search ?? "").Trim(); f.Status = (f.Status ?? "").Trim(); f.PlanCode = (f.PlanCode ?? "").Trim(); f.BillingCycle = (f.BillingCycle ?? "").Trim();
            // Currency must be exactly three ASCII letters. The caps on Page and PageSize keep the
            // skip value at or below 9,999,900. Min greater than max is rejected, but only when
            // both are set, because a comparison with null is false.
            if (f.Currency.Length != 3 || !f.Currency.All(char.IsAsciiLetter) || f.Search.Length > 120 || f.PlanCode.Length > 80 || (f.Status != "" && !Statuses.Contains(f.Status)) || (f.BillingCycle != "" && !SubscriptionBillingCycles.Commercial.Contains(f.BillingCycle)) || f.ClientTenantId is <= 0 || f.MinAmount < 0 || f.MaxAmount < 0 || f.MinAmount > f.MaxAmount || f.Page is < 1 or > 100000 || f.PageSize is < 1 or > 100)
            {
                throw new ArgumentException("Check the currency, filters, amount range and page size.");
            }
            return (TimeZoneInfo.ConvertTimeToUtc(f.From.Value.ToDateTime(TimeOnly.MinValue), Zone), TimeZoneInfo.ConvertTimeToUtc(f.To.Value.AddDays(1).ToDateTime(TimeOnly.MinValue), Zone));
        }
        /// <summary>
        /// This calls Validate, so every query sees the same normalized filter. Search text escapes
        /// '~', '%', '_' and '[' with the '~' escape character used by the LIKE clauses, so
        /// "50%_off" becomes "50~%~_off". A new array is built per call because a SqlParameter can
        /// belong to only one command's collection.
        /// </summary>
        private static SqlParameter[] Parameters(PlatformBillingFilter f)
        {
            var r = Validate(f); var pattern = f.Search.Replace("~", "~~").Replace("%", "~%").Replace("_", "~_").Replace("[", "~[");
            return [new("@from", r.From), new("@to", r.To), new("@test", f.TestMode), new("@currency", f.Currency), new("@tenant", f.ClientTenantId is { } c ? c : DBNull.Value), new("@search", pattern), new("@status", f.Status), new("@plan", f.PlanCode), new("@cycle", f.BillingCycle), new("@min", f.MinAmount is { } lo ? lo : DBNull.Value), new("@max", f.MaxAmount is { } hi ? hi : DBNull.Value), new("@skip", checked((f.Page - 1) * f.PageSize)), new("@take", f.PageSize)];
        }
        public async Task<PlatformBillingOverview> OverviewAsync(PlatformBillingFilter filter, CancellationToken ct)
        {
            Authorize();
            // Serializable isolation makes the summary, page, plan and month queries read one
            // consistent snapshot of the filtered orders.
            await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            // An aggregate with no GROUP BY always returns exactly one row, even when nothing
            // matches, so Single is safe here. The COALESCE calls turn empty sums into 0.
            var s = (await _db.Database.SqlQueryRaw<Summary>(Filtered + """
                SELECT COUNT(*) Total,COALESCE(SUM(Captured),0) GrossCaptured,COALESCE(SUM(Refunded),0) RecordedRefunds,
                 COALESCE(SUM(CASE WHEN InvoiceNumber IS NOT NULL THEN Subtotal ELSE 0 END),0) InvoicedSubtotal,
                 COALESCE(SUM(CASE WHEN InvoiceNumber IS NOT NULL THEN Tax ELSE 0 END),0) InvoicedTax,
                 COUNT(DISTINCT CASE WHEN Captured>0 THEN ClientTenantId END) PaidClients,
                 COALESCE(SUM(CASE WHEN Captured>0 THEN 1 ELSE 0 END),0) CapturedPayments,
                 COALESCE(SUM(CASE WHEN Status='ReviewRequired' AND Captured>0 THEN 1 ELSE 0 END),0) ReviewPayments,
                 COALESCE(SUM(CASE WHEN Status='Refunded' AND Refunded IS NULL THEN 1 ELSE 0 END),0) UnknownRefunds FROM filtered
                """, Parameters(filter)).ToListAsync(ct)).Single();
            // SUM skips NULL refunds, so net collected excludes unknown refund amounts. Those
            // orders are counted separately in UnknownRefunds.
            var result = new PlatformBillingOverview { Currency = filter.Currency, TestMode = filter.TestMode, Total = s.Total, GrossCaptured = s.GrossCaptured, RecordedRefunds = s.RecordedRefunds, NetCollected = s.GrossCaptured - s.RecordedRefunds, InvoicedSubtotal = s.InvoicedSubtotal, InvoicedTax = s.InvoicedTax, PaidClients = s.PaidClients, CapturedPayments = s.CapturedPayments, ReviewPayments = s.ReviewPayments, UnknownRefunds = s.UnknownRefunds };
            result.Payments = await _db.Database.SqlQueryRaw<PlatformBillingPayment>(Filtered + Rows, Parameters(filter)).ToListAsync(ct);
            result.Plans = await _db.Database.SqlQueryRaw<PlatformBillingGroup>(Filtered + "SELECT PlanName Name,COUNT(*) Payments,SUM(Captured) Amount FROM filtered WHERE Captured>0 GROUP BY PlanName ORDER BY Amount DESC", Parameters(filter)).ToListAsync(ct);
            // The UTC timestamp is shifted to India time, and style 126 truncated to char(7)
            // yields "yyyy-MM". As a result, sorting by Name is chronological.
            result.Months = await _db.Database.SqlQueryRaw<PlatformBillingGroup>(Filtered + "SELECT CONVERT(char(7),RecordedAt AT TIME ZONE 'UTC' AT TIME ZONE 'India Standard Time',126) Name,COUNT(*) Payments,SUM(Captured) Amount FROM filtered WHERE Captured>0 GROUP BY CONVERT(char(7),RecordedAt AT TIME ZONE 'UTC' AT TIME ZONE 'India Standard Time',126) ORDER BY Name", Parameters(filter)).ToListAsync(ct);
            await tx.CommitAsync(ct); return result;
        }
        /// <summary>
        /// Column aliases in the summary SELECT must match these property names for SqlQueryRaw to
        /// map them.
        /// </summary>
        private sealed class Summary { public int Total { get; set; } public decimal GrossCaptured { get; set; } public decimal RecordedRefunds { get; set; } public decimal InvoicedSubtotal { get; set; } public decimal InvoicedTax { get; set; } public int PaidClients { get; set; } public int CapturedPayments { get; set; } public int ReviewPayments { get; set; } public int UnknownRefunds { get; set; } }
        /// <summary>
        /// This method counts the matches inside the same serializable transaction, then fetches
        /// all of them in one go. It returns UTF-8 CSV bytes.
        /// </summary>
        public async Task<byte[]> ExportAsync(PlatformBillingFilter filter, CancellationToken ct)
        {
            Authorize();
            await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            // SqlQueryRaw with a scalar type reads a column named Value, hence the alias.
            if ((await _db.Database.SqlQueryRaw<int>(Filtered + "SELECT COUNT(*) Value FROM filtered", Parameters(filter)).ToListAsync(ct)).Single() > 10000)
            {
                throw new ArgumentException("The export exceeds 10,000 payments. Narrow the filters before downloading.");
            }

            var rowParameters = Parameters(filter);
            // The page settings are ignored for the export. The count check above guarantees 10000
            // rows is enough.
            rowParameters.Single(static x => x.ParameterName == "@skip").Value = 0;
            rowParameters.Single(static x => x.ParameterName == "@take").Value = 10000;
            var rows = await _db.Database.SqlQueryRaw<PlatformBillingPayment>(Filtered + Rows, rowParameters).ToListAsync(ct);
            await tx.CommitAsync(ct);
            var csv = new System.Text.StringBuilder("Recorded UTC,Mode,Client code,Client,Plan,Cycle,Status,Currency,Order amount,Captured,Recorded refund,Invoice,Payment reference,Email,SMS\r\n");
            foreach (var row in rows)
            {
                // A NULL refund is written as "Unknown" rather than 0. The timestamp uses
                // round-trip "O" format.
                csv.AppendLine(string.Join(",", new[] { row.RecordedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture), filter.TestMode ? "Test" : "Live", row.ClientCode, row.ClientName, row.PlanName, row.BillingCycle, row.Status, row.Currency, row.Total.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Captured.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Refunded?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "Unknown", row.InvoiceNumber, row.PaymentId, row.EmailStatus, row.SmsStatus }.Select(Csv)));
            }

            // The UTF-8 byte order mark is prepended before the encoded text.
            return [.. System.Text.Encoding.UTF8.GetPreamble(), .. System.Text.Encoding.UTF8.GetBytes(csv.ToString())];
        }
        /// <summary>
        /// This formats one CSV field. A value whose first non-space character is +, -, = or @, or
        /// that begins with a tab or carriage return, gets a leading apostrophe. The value is then
        /// quoted with inner quotes doubled: =SUM(A1) becomes "'=SUM(A1)".
        /// </summary>
        private static string Csv(string value) => (value.TrimStart().FirstOrDefault() is '+' or '-' or '=' or '@' || value.StartsWith('\t') || value.StartsWith('\r') ? "'" + value : value) is var safe ? "\"" + safe.Replace("\"", "\"\"") + "\"" : "";
    }
}

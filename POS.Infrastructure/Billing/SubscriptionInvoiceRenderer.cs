/*
 * Builds one list of invoice rows from a billing quote and a checkout record, then lays it out
 * twice: as an HTML page with every value HTML-encoded and the logo inlined as a base64 PNG, and
 * as a single A4 PDF page drawn with SkiaSharp. Both outputs share Rows and Place, so a change to
 * either shows up in both. The logo is drawn on first use and the same PNG bytes are reused
 * afterwards.
 */
using System.Net;
using POS.Shared.Dtos;
using POS.Shared.Services;
using SkiaSharp;

namespace POS.Infrastructure.Billing;

/// <summary>
/// Renders the GST tax invoice of an activated subscription payment as HTML (receipt page) and as
/// an A4 PDF (e-mail attachment), and the logo used in both.
/// </summary>
public static class SubscriptionInvoiceRenderer
{
    /// <summary>
    /// Lazy defers drawing until the first request and caches the bytes; its default mode runs
    /// RenderLogo only once even when callers race.
    /// </summary>
    private static readonly Lazy<byte[]> Logo = new(RenderLogo);

    public static byte[] BrandLogo() => Logo.Value;

    /// <summary>
    /// The invoice lines in print order: label and value. Tax rows are included only when
    /// charged.
    /// </summary>
    private static List<(string Label, string Value)> Rows(SubscriptionBillingService.BillingQuote q, SubscriptionCheckoutDto d)
    {
        string Money(decimal value) => CurrencyDisplayService.FormatAmount(value, q.Plan.Currency);
        // The rate is split evenly between the central and state rows, so 18 percent prints as 9
        // on each, and 5 prints as 2.5 because of the "0.##" format.
        var half = q.TaxRate / 2m;
        var rows = new List<(string, string)>
        {
            ("Invoice number", d.InvoiceNumber),
            ("Invoice date", SubscriptionBillingDate.Format(d.PaidAt, "dd MMM yyyy")),
            ("Service", $"{q.Plan.Name} subscription · {q.Cycle}"),
            ("SAC", q.ServiceAccountingCode),
            ("Valid until", SubscriptionBillingDate.Format(d.ServiceEndsAt, "dd MMM yyyy")),
            ("Taxable value", Money(q.Subtotal))
        };
        // Zero taxes are skipped, so an intra-state quote shows the CGST and state rows while an
        // inter-state quote shows only IGST.
        if (q.Cgst > 0) rows.Add(($"CGST @ {half:0.##}%", Money(q.Cgst)));
        if (q.Sgst > 0) rows.Add(($"{q.StateTaxLabel} @ {half:0.##}%", Money(q.Sgst)));
        if (q.Igst > 0) rows.Add(($"IGST @ {q.TaxRate:0.##}%", Money(q.Igst)));
        rows.Add(("Total", Money(q.Total)));
        // A null or zero refund leaves out the Refunded row.
        if (d.RefundedTotal is > 0) rows.Add(("Refunded", Money(d.RefundedTotal.Value)));
        rows.Add(("Payment reference", d.PaymentId));
        return rows;
    }

    /// <summary>
    /// Blank parts are dropped so no stray commas appear; an empty city with state Kerala and
    /// country India gives "Kerala, India".
    /// </summary>
    private static string Place(SubscriptionBillingService.BillingQuote q) =>
        string.Join(", ", new[] { q.BuyerCity, q.BuyerState, q.BuyerCountry }.Where(x => !string.IsNullOrWhiteSpace(x)));

    public static string Html(SubscriptionBillingService.BillingQuote q, SubscriptionCheckoutDto d)
    {
        // Null becomes an empty string before encoding, so a missing value prints as nothing.
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var rows = string.Concat(Rows(q, d).Select(r => $"<tr><td>{E(r.Label)}</td><td style=\"text-align:right\"><b>{E(r.Value)}</b></td></tr>"));
        // In a double-dollar raw string only double-brace holes are interpolated, and single
        // braces would stay literal.
        return $$"""
<!doctype html><html><head><meta charset="utf-8"><title>Tax invoice {{E(d.InvoiceNumber)}}</title></head>
<body style="font-family:Arial,sans-serif;color:#173743;max-width:720px;margin:24px auto">
<img src="data:image/png;base64,{{Convert.ToBase64String(BrandLogo())}}" width="170" alt="Logo">
<h1 style="font-size:22px">Tax invoice</h1>
{{(d.IsTestMode ? "<p style=\"padding:8px;background:#fff2ce\">TEST MODE · No real money was collected.</p>" : "")}}
<p><b>{{E(q.IssuerName)}}</b><br>{{E(q.IssuerAddress)}}<br>{{E(q.TaxLabel)}}IN: {{E(q.IssuerTaxId)}}</p>
<p>Billed to<br><b>{{E(q.BuyerName)}}</b><br>{{E(q.BuyerAddress)}}<br>{{E(Place(q))}}{{(q.BuyerGstin.Length > 0 ? "<br>GSTIN: " + E(q.BuyerGstin) : "")}}</p>
<table style="width:100%;border-collapse:collapse;line-height:2">{{rows}}</table>
</body></html>
""";
    }

    public static byte[] Pdf(SubscriptionBillingService.BillingQuote q, SubscriptionCheckoutDto d)
    {
        // The stream outlives the document: the inner using block closes the document and writes
        // the finished PDF into the stream before ToArray reads it.
        using var stream = new MemoryStream();
        using (var document = SKDocument.CreatePdf(stream))
        {
            // A4 in points.
            var canvas = document.BeginPage(595, 842);
            using var paint = new SKPaint { Color = new SKColor(0x17, 0x37, 0x43), IsAntialias = true };
            using var regular = new SKFont(SKTypeface.Default, 10);
            using var bold = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 10);
            using var title = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 18);
            using (var logo = SKImage.FromEncodedData(BrandLogo()))
                canvas.DrawImage(logo, new SKRect(40, 40, 210, 80));
            // y is the baseline of the next text line and starts below the logo, which spans 40 to
            // 80 points, so the order of Line calls is the top-to-bottom order.
            float y = 120;
            // Each call draws at the current y and then moves down by step, 15 points by default;
            // a larger step leaves a gap before the next block.
            void Line(string text, SKFont font, float x = 40, float step = 15) { canvas.DrawText(text, x, y, SKTextAlign.Left, font, paint); y += step; }
            Line("Tax invoice", title, step: 24);
            if (d.IsTestMode) Line("TEST MODE - no real money was collected.", bold, step: 20);
            Line(q.IssuerName, bold);
            Line(q.IssuerAddress, regular);
            Line($"{q.TaxLabel}IN: {q.IssuerTaxId}", regular, step: 24);
            Line("Billed to", regular);
            Line(q.BuyerName, bold);
            Line(q.BuyerAddress, regular);
            Line(Place(q), regular);
            if (q.BuyerGstin.Length > 0) Line("GSTIN: " + q.BuyerGstin, regular);
            y += 12;
            foreach (var (label, value) in Rows(q, d))
            {
                // Labels start at x 40 and values are right-aligned at 555, leaving a 40-point
                // margin on the 595-point page.
                canvas.DrawText(label, 40, y, SKTextAlign.Left, regular, paint);
                // The rupee sign is written as INR so the PDF needs no font with that glyph.
                canvas.DrawText(value.Replace("₹", "INR "), 555, y, SKTextAlign.Right, bold, paint);
                y += 18;
            }
            // The page must be ended before Close completes the document.
            document.EndPage();
            document.Close();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The 340 by 80 image has a 4.25 to 1 shape; the PDF draws it into a 170 by 40 box and the
    /// HTML sets width 170, which halves it in both.
    /// </summary>
    private static byte[] RenderLogo()
    {
        using var surface = SKSurface.Create(new SKImageInfo(340, 80));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        using var fill = new SKPaint { Color = new SKColor(0x0B, 0x8A, 0x80), IsAntialias = true };
        canvas.DrawRoundRect(new SKRoundRect(new SKRect(0, 0, 340, 80), 18), fill);
        using var text = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var font = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 44);
        // Text is centred on x 170, the middle of the 340-pixel width, with its baseline at 56.
        canvas.DrawText("POS", 170, 56, SKTextAlign.Center, font, text);
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}

/*
 * Checks the shared secret on MSG91 delivery reports and turns one JSON report into a receipt DTO.
 * It returns null when the status only means the provider accepted the message. Parse reads fields
 * through Value, validates the reference and the status, and derives the event id from both.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Messaging;

public static class Msg91SmsReceipts
{
    /// <summary>
    /// Secrets shorter than 32 or longer than 256 chars always fail. Char lengths are compared
    /// before the byte comparison, which takes the same time wherever the bytes differ.
    /// </summary>
    public static bool Authenticate(string secret,string supplied)
        =>secret.Length is >=32 and <=256 &&
          supplied.Length==secret.Length &&
          CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret),Encoding.UTF8.GetBytes(supplied));

    public static SmsReceiptDto Parse(string body)
    {
        using var doc=JsonDocument.Parse(body,new JsonDocumentOptions{MaxDepth=8});
        var root=doc.RootElement;
        if(root.ValueKind!=JsonValueKind.Object)
            throw new InvalidOperationException("Expected one MSG91 report.");
        // Ordinal grouping rejects a body that names any field twice, so TryGetProperty never has
        // to choose between conflicting values.
        if(root.EnumerateObject().GroupBy(p=>p.Name,StringComparer.Ordinal).Any(g=>g.Count()>1))
            throw new InvalidOperationException("Duplicate MSG91 report fields.");
        string requestId=Value(root,"requestId");
        string status=Value(root,"status");
        if(requestId.Length is < 1 or >120 || !requestId.All(char.IsAsciiLetterOrDigit))
            throw new InvalidOperationException("Invalid MSG91 request reference.");
        // 0=Submitted is acceptance, not recipient delivery proof. Do not emit
        // a marketing-consuming terminal receipt for it.
        if(status=="0") return null;
        // Status 1 is the only delivered outcome; the other listed codes become Undeliverable with
        // the code kept in ReasonCode.
        if(status is not ("16" or "17" or "20" or "25" or "1" or "2" or "9"))
            throw new InvalidOperationException("Unsupported MSG91 delivery status.");
        string delivered=status=="1" ? "Delivered" : "Undeliverable";
        // A report repeated with the same requestId and status gets the same EventId, while a
        // later status for the same request gets a new one.
        string hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{requestId}:{status}")));
        return new SmsReceiptDto{
            EventId="msg91-"+hash,
            ProviderReference="msg91-"+requestId,
            Status=delivered,
            ReasonCode=delivered=="Delivered" ? "" : "MSG91_STATUS_"+status};
    }

    /// <summary>
    /// A missing field, any other JSON kind, or a number outside Int32 yields an empty string,
    /// which Parse then rejects.
    /// </summary>
    private static string Value(JsonElement root,string name)
        => root.TryGetProperty(name,out var e)?e.ValueKind switch {
             JsonValueKind.String=>e.GetString()??"",
             JsonValueKind.Number=>e.TryGetInt32(out int n)?n.ToString(System.Globalization.CultureInfo.InvariantCulture):"",
             _=>""}:"";
}

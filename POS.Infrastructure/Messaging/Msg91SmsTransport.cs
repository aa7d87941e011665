/*
 * Sends one templated SMS through the MSG91 flow API and maps the reply to a delivery result.
 * Server errors and unrecognised replies throw, so the caller does not treat an uncertain send as
 * failed. A 429 error comes back as retryable with a wait, and other provider errors come back as
 * a plain rejection. A success carries a reference in the same msg91- form that the receipt parser
 * builds from requestId.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace POS.Infrastructure.Messaging;

public sealed class Msg91SmsTransport(HttpClient http,string? apiKey) : ISmsTransport
{
    public string ProviderCode => "MSG91";
    public bool IsAvailable => !string.IsNullOrWhiteSpace(apiKey);

    public async Task<SmsDeliveryResult> SendAsync(SmsDelivery delivery,CancellationToken ct)
    {
        if (!IsAvailable) throw new InvalidOperationException("MSG91 credentials are missing.");
        // The template variables are copied, and mobiles is set last, so a variable with that name
        // is replaced by the recipient.
        var vars=new Dictionary<string,string>(delivery.Variables){["mobiles"]=delivery.Recipient};
        using var req=new HttpRequestMessage(HttpMethod.Post,"https://control.msg91.com/api/v5/flow/");
        req.Headers.Add("authkey",apiKey);
        req.Headers.Accept.ParseAdd("application/json");
        req.Content=JsonContent.Create(new Dictionary<string,object>{
            ["template_id"]=delivery.TemplateId,
            ["short_url"]="0",
            ["CRQID"]=delivery.IdempotencyKey,
            ["recipients"]=new[]{vars}});
        using var res=await http.SendAsync(req,ct);
        if((int)res.StatusCode>=500) throw new HttpRequestException("MSG91 delivery outcome is uncertain.");
        // A reply body that is not JSON throws here.
        using var body=await JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync(ct),cancellationToken:ct);
        var root=body.RootElement;
        string? kind=root.TryGetProperty("type",out var ty)&&ty.ValueKind==JsonValueKind.String?ty.GetString():null;
        // Retry-After uses its delta, or else its date minus now, or else zero. The value is
        // rounded up and clamped to 0..3600, so a past date gives 0 and 7200 seconds gives 3600.
        if(kind=="error") return res.StatusCode==System.Net.HttpStatusCode.TooManyRequests
            ?new SmsDeliveryResult(false,"","MSG91_RATE_LIMITED"){Retryable=true,
                RetryAfterSeconds=(int)Math.Clamp(Math.Ceiling((res.Headers.RetryAfter?.Delta
                ?? (res.Headers.RetryAfter?.Date is {} d?d-DateTimeOffset.UtcNow:TimeSpan.Zero))
                .TotalSeconds),0,3600)}
            :new SmsDeliveryResult(false,"","MSG91_REJECTED");
        // Success needs a 2xx status, type success and a message of 1 to 120 ASCII letters or
        // digits.
        if(res.IsSuccessStatusCode&&kind=="success"&&root.TryGetProperty("message",out var m)
            &&m.ValueKind==JsonValueKind.String&&m.GetString() is { Length: > 0 and <=120 } v
            &&v.All(char.IsAsciiLetterOrDigit))
            return new SmsDeliveryResult(true,"msg91-"+v,"");
        // Reached by any reply, including a 4xx, that is neither an error type nor a well-formed
        // success.
        throw new HttpRequestException("MSG91 returned an unrecognized outcome. Review the provider log before resending.");
    }
}

/*
 * Wraps the Razorpay REST API for subscription checkout. It creates and fetches orders and fetches
 * payments. It also offers static helpers that check HMAC-SHA256 webhook signatures and turn
 * decimal plan prices into whole currency subunits. Every API call first goes through Client,
 * which refuses to run unless the options report IsConfigured.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace POS.Infrastructure.Billing;

public sealed class SubscriptionRazorpayOptions{
    public bool Enabled{get;set;}
    public bool TestMode{get;set;}=true;
    public bool InternationalEnabled{get;set;}
    public bool AllowTestActivation{get;set;}
    public string KeyId{get;set;}="";
    public string KeySecret{get;set;}="";
    public string WebhookSecret{get;set;}="";
    public string PreviousWebhookSecret{get;set;}="";
    public string PortalUrl{get;set;}="https://galdano.example/subscription";
    public string[] Currencies{get;set;}=["INR"];
    /// <summary>
    /// Configured only when enabled and the key id prefix matches the mode, so a live key with
    /// TestMode true fails. The key secret also needs at least 8 characters and the webhook secret
    /// at least 16.
    /// </summary>
    public bool IsConfigured=>Enabled&&KeyId.StartsWith(TestMode?"rzp_test_":"rzp_live_",StringComparison.Ordinal)&&KeySecret.Length>=8&&WebhookSecret.Length>=16;
}

public sealed record RazorpaySubscriptionOrder(string Id,long Amount,string Currency,string Receipt);
public sealed record RazorpaySubscriptionPayment(string Id,string OrderId,long Amount,string Currency,string Status,long RefundedAmount);

public sealed class RazorpaySubscriptionGateway:ISubscriptionPaymentGateway{
    IHttpClientFactory clients;IOptions<SubscriptionRazorpayOptions> settings;
    public RazorpaySubscriptionGateway(IHttpClientFactory clients,IOptions<SubscriptionRazorpayOptions> settings){this.clients=clients;this.settings=settings;}
    /// <summary>
    /// Builds a fresh named client on each call, with Basic auth made from KeyId:KeySecret. It
    /// throws before any request is sent if the configuration is incomplete.
    /// </summary>
    HttpClient Client(){var o=settings.Value;if(!o.IsConfigured)throw new InvalidOperationException("Subscription checkout is not configured.");var http=clients.CreateClient("Subscription.Razorpay");http.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Basic",Convert.ToBase64String(Encoding.UTF8.GetBytes($"{o.KeyId}:{o.KeySecret}")));return http;}
    public async Task<RazorpaySubscriptionOrder> CreateAsync(Guid receipt,long amount,string currency,CancellationToken token){
        // Amount must already be in subunits (see ToSubunits). payment_capture false asks for
        // payments to be authorised without automatic capture. The receipt is the Guid in its
        // 32-digit form without hyphens, after a fixed prefix.
        using var http=Client();using var response=await http.PostAsJsonAsync("orders",new{amount,currency,receipt=$"zb_{receipt:N}",payment_capture=false},token);
        // A non-success status throws HttpRequestException, and a property missing from the reply
        // throws from GetProperty.
        response.EnsureSuccessStatusCode();using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));var j=doc.RootElement;
        return new RazorpaySubscriptionOrder(j.GetProperty("id").GetString()!,j.GetProperty("amount").GetInt64(),j.GetProperty("currency").GetString()!,j.GetProperty("receipt").GetString()!);
    }
    public async Task<RazorpaySubscriptionPayment> FetchAsync(string paymentId,CancellationToken token){
        // Only ids of at most 80 characters that start with pay_ and hold just ASCII letters,
        // digits and underscores reach the URL. So the id cannot add path segments or query text.
        if(paymentId.Length>80||!paymentId.StartsWith("pay_",StringComparison.Ordinal)||paymentId.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'))throw new ArgumentException("Invalid payment reference.");
        using var http=Client();using var response=await http.GetAsync("payments/"+paymentId,token);response.EnsureSuccessStatusCode();
        using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));var p=doc.RootElement;
        return new(p.GetProperty("id").GetString()!,p.GetProperty("order_id").GetString()!,p.GetProperty("amount").GetInt64(),p.GetProperty("currency").GetString()!,p.GetProperty("status").GetString()!,p.GetProperty("amount_refunded").GetInt64());
    }
    public async Task<RazorpaySubscriptionOrder> FetchOrderAsync(string orderId,CancellationToken token){
        if(orderId.Length>80||!orderId.StartsWith("order_",StringComparison.Ordinal)||orderId.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'))throw new ArgumentException("Invalid order reference.");
        using var http=Client();using var response=await http.GetAsync("orders/"+orderId,token);response.EnsureSuccessStatusCode();
        using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));var o=doc.RootElement;
        return new(o.GetProperty("id").GetString()!,o.GetProperty("amount").GetInt64(),o.GetProperty("currency").GetString()!,o.GetProperty("receipt").GetString()!);
    }
    /// <summary>
    /// Compares the hex signature in constant time with the HMAC-SHA256 of the payload under the
    /// secret. 64 hex characters encode the 32-byte digest, and non-hex input returns false instead
    /// of throwing.
    /// </summary>
    public static bool Verify(string payload,string signature,string secret){
        if(secret.Length==0||signature.Length!=64)return false;
        try{var actual=Convert.FromHexString(signature);var expected=HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),Encoding.UTF8.GetBytes(payload));return CryptographicOperations.FixedTimeEquals(actual,expected);}
        catch(FormatException){return false;}
    }
    public static long ToSubunits(decimal amount,string currency){
        var multiplier=currency switch{"JPY"=>1m,"KWD" or "BHD" or "OMR"=>1000m,_=>100m};
        var result=amount*multiplier;
        // For example, 12.34 INR gives 1234 and 500 JPY gives 500. But 0.5 JPY stays fractional
        // and is rejected, as is any non-positive amount or a result over one billion subunits.
        if(amount<=0||result!=Math.Truncate(result)||result>1_000_000_000)throw new ArgumentException("The plan amount cannot be paid in this currency.");
        // Three-decimal currencies accept only whole hundredths: 1.23 KWD gives 1230 and passes,
        // while 1.235 gives 1235 and is rejected.
        if(multiplier==1000m&&result%10!=0)throw new ArgumentException("This currency requires amounts in increments of 0.01.");
        return (long)result;
    }
}

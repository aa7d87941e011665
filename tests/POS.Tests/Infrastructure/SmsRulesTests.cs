/*
 * Covers the SMS rules without sending anything: phone normalisation, template rendering, the
 * template and module catalogues, choosing a transport from options and the host environment, and
 * parsing and authenticating delivery receipts. Provider resolution runs against a throwaway
 * service provider built separately for each case. The signature test fixes the clock by passing a
 * set time, so the time-window checks are deterministic.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Options;
using POS.Infrastructure.Messaging;
using POS.Shared.Utilities;

namespace POS.Tests.Infrastructure;

public class SmsRulesTests
{
    /// <summary>
    /// Separators are stripped and a ten-digit number gains the 91 prefix; a number starting with
    /// 5, a 13-digit number with a different prefix, and null all become empty.
    /// </summary>
    [Theory]
    [InlineData("+91 98765-43210", "919876543210")]
    [InlineData("(987) 654 3210", "919876543210")]
    [InlineData("919876543210", "919876543210")]
    [InlineData("5876543210", "")]
    [InlineData("4498765432101", "")]
    [InlineData(null, "")]
    public void Phone_keeps_only_indian_mobiles_with_the_91_prefix(string? input, string expected) =>
        Assert.Equal(expected, SmsValues.Phone(input!));

    [Fact]
    public void Render_fills_tags_in_order_and_enforces_each_tag()
    {
        // Values fill the tags by position: number first, then alphanumeric, then url.
        const string content = "{#number#} opens {#alphanumeric#}: {#url#}";
        Assert.Equal("482910 opens Cake Hub: https://shop.example/ZIPPBL?c=Ab12Cd34",
            SmsDispatcher.Render(content, ["482910", "Cake Hub", "https://shop.example/ZIPPBL?c=Ab12Cd34"]));
        // Each refusal breaks one rule: too few values, a letter inside a number, a 41-character
        // alphanumeric value, and a plain http link.
        Assert.Throws<InvalidOperationException>(() => SmsDispatcher.Render(content, ["482910", "Cake Hub"]));
        Assert.Throws<InvalidOperationException>(() => SmsDispatcher.Render(content, ["48A910", "Cake Hub", "https://shop.example/x"]));
        Assert.Throws<InvalidOperationException>(() => SmsDispatcher.Render(content, ["482910", new string('x', 41), "https://shop.example/x"]));
        Assert.Throws<InvalidOperationException>(() => SmsDispatcher.Render(content, ["482910", "Cake Hub", "http://shop.example/x"]));
        // Plain http is accepted only for a loopback link rendered for the local inbox.
        Assert.EndsWith("http://localhost:5000/x", SmsDispatcher.Render(content, ["482910", "Cake Hub", "http://localhost:5000/x"], localInbox: true));
    }

    [Fact]
    public void Every_template_renders_with_its_variables_and_belongs_to_exactly_one_module()
    {
        foreach (var template in SmsTemplateCatalog.All)
        {
            // Makes one sample value for each tag found, in order, of the kind that tag accepts.
            var values = Regex.Matches(template.Content, @"\{#(number|alphanumeric|url)#\}")
                .Select(m => m.Groups[1].Value switch { "number" => "123456", "url" => "https://shop.example/x", _ => "Shop" })
                .ToArray();
            // The number of tags found must equal the number of variables the template declares.
            Assert.Equal(template.Variables.Length, values.Length);
            Assert.DoesNotContain("{#", SmsDispatcher.Render(template.Content, values));
            // Each template code must appear in the events of exactly one module.
            Assert.Single(SmsModuleCatalog.All, m => m.Events.Contains(template.Code));
        }
        // Get throws for an unknown code, so this passes only if every module event has a
        // template.
        Assert.All(SmsModuleCatalog.All.SelectMany(m => m.Events), code => SmsTemplateCatalog.Get(code));
        Assert.Throws<InvalidOperationException>(() => SmsTemplateCatalog.Get("ZB_UNKNOWN"));
    }

    [Fact]
    public void Provider_routing_honours_the_local_inbox_switch_and_refuses_unsafe_or_ambiguous_setups()
    {
        // A unique temporary folder serves as the content root, and the finally block deletes it
        // if it exists.
        var root = Path.Combine(Path.GetTempPath(), "pos-sms-" + Guid.NewGuid().ToString("N"));
        var msg91 = new Msg91SmsTransport(new HttpClient(), "key");
        // Builds a fresh provider for each case from the options, an environment name and any
        // transport registrations.
        IServiceProvider Services(SmsOptions options, string environment, params SmsProviderRegistration[] registrations)
        {
            var services = new ServiceCollection();
            services.AddSingleton(Options.Create(options));
            services.AddSingleton<IHostEnvironment>(new HostingEnvironment { EnvironmentName = environment, ContentRootPath = root });
            foreach (var registration in registrations) services.AddSingleton(registration);
            return services.BuildServiceProvider();
        }
        var registered = new SmsProviderRegistration("MSG91", _ => msg91);
        try
        {
            // The configured provider code matches its registration regardless of case.
            Assert.Same(msg91, SmsProviderRegistration.Resolve(Services(new SmsOptions { Provider = "msg91" }, "Production", registered)));
            // Passing Disabled as the second argument yields a transport that reports itself
            // unavailable.
            Assert.False(SmsProviderRegistration.Resolve(Services(new SmsOptions { Provider = "MSG91" }, "Production", registered), "Disabled").IsAvailable);
            var local = new SmsOptions { Provider = "MSG91", UseLocalInbox = true, PublicBaseUrl = "http://localhost:5000" };
            // In Development with a localhost base URL, the local inbox replaces the requested
            // MSG91 transport.
            Assert.Equal("LocalInbox", SmsProviderRegistration.Resolve(Services(local, "Development", registered), "MSG91").ProviderCode);
            // The local inbox never captures messages outside Development or for a public site.
            Assert.Throws<InvalidOperationException>(() => SmsProviderRegistration.Resolve(Services(local, "Production", registered)));
            // A public https base URL makes the local inbox fail even in Development.
            Assert.Throws<InvalidOperationException>(() => SmsProviderRegistration.Resolve(Services(new SmsOptions { UseLocalInbox = true, PublicBaseUrl = "https://shop.example" }, "Development")));
            // An unregistered provider code, and two registrations whose codes differ only in
            // case, must each throw.
            Assert.Throws<InvalidOperationException>(() => SmsProviderRegistration.Resolve(Services(new SmsOptions { Provider = "Other" }, "Production", registered)));
            Assert.Throws<InvalidOperationException>(() => SmsProviderRegistration.Resolve(Services(new SmsOptions { Provider = "MSG91" }, "Production", registered, new("msg91", _ => msg91))));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Msg91_reports_map_to_receipts_and_acceptance_is_not_delivery()
    {
        // Status 1 maps to Delivered with a reference prefixed msg91- and an empty reason code.
        var delivered = Msg91SmsReceipts.Parse("""{"requestId":"abc123","status":1}""");
        Assert.Equal("Delivered", delivered.Status);
        Assert.Equal("msg91-abc123", delivered.ProviderReference);
        Assert.Equal("", delivered.ReasonCode);
        // The status may be a number or a string; 16 becomes Undeliverable, with the status
        // carried into the reason code.
        var failed = Msg91SmsReceipts.Parse("""{"requestId":"abc123","status":"16"}""");
        Assert.Equal(("Undeliverable", "MSG91_STATUS_16"), (failed.Status, failed.ReasonCode));
        // The event id depends on the status and stays the same when the same report is parsed
        // again.
        Assert.NotEqual(delivered.EventId, failed.EventId);
        Assert.Equal(failed.EventId, Msg91SmsReceipts.Parse("""{"requestId":"abc123","status":"16"}""").EventId);
        // Status 0 produces no receipt at all.
        Assert.Null(Msg91SmsReceipts.Parse("""{"requestId":"abc123","status":"0"}"""));
        // A duplicated status key, a requestId containing a hyphen, and status 3 must each throw.
        Assert.Throws<InvalidOperationException>(() => Msg91SmsReceipts.Parse("""{"requestId":"abc123","status":"1","status":"16"}"""));
        Assert.Throws<InvalidOperationException>(() => Msg91SmsReceipts.Parse("""{"requestId":"abc-123","status":"1"}"""));
        Assert.Throws<InvalidOperationException>(() => Msg91SmsReceipts.Parse("""{"requestId":"abc123","status":"3"}"""));
    }

    [Fact]
    public void Receipt_signatures_cover_timestamp_and_body_within_five_minutes()
    {
        var secret = new string('s', 32);
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        // Signs the timestamp, a dot and the body with HMAC-SHA256 and returns uppercase hex.
        string Sign(string timestamp, string body) =>
            Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(timestamp + "." + body)));
        var timestamp = now.ToUnixTimeSeconds().ToString();
        const string body = """{"eventId":"e1"}""";
        Assert.True(SmsReceipts.VerifySignature(secret, timestamp, body, Sign(timestamp, body), now));
        // Each of these must fail: one extra space in the body, a clock 301 seconds later, a
        // shortened secret, or a signature that is not hex.
        Assert.False(SmsReceipts.VerifySignature(secret, timestamp, body + " ", Sign(timestamp, body), now));
        Assert.False(SmsReceipts.VerifySignature(secret, timestamp, body, Sign(timestamp, body), now.AddSeconds(301)));
        Assert.False(SmsReceipts.VerifySignature(secret[..31], timestamp, body, Sign(timestamp, body), now));
        Assert.False(SmsReceipts.VerifySignature(secret, timestamp, body, new string('z', 64), now));
        // Authenticate checks the received token against the secret, and changing the token's last
        // character makes it fail.
        Assert.True(Msg91SmsReceipts.Authenticate(secret, secret));
        Assert.False(Msg91SmsReceipts.Authenticate(secret, secret[..31] + "t"));
    }
}

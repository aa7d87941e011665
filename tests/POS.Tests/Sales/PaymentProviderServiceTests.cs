/*
 * Tests how PaymentProviderService handles payment webhooks, using a fake repository. The
 * constructor stubs three things: a connection (id 3, tenant 7) whose webhook secret is protected
 * with an ephemeral data protector, an order of amount 250 tied to that connection, and a
 * successful webhook record. Each test builds a fresh service, sends a JSON payload with a hex
 * HMAC-SHA256 signature, and then inspects the calls the fake recorded.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Tests.Admin;

namespace POS.Tests.Sales;

public class PaymentProviderServiceTests
{
    private readonly Fake<IPaymentProviderRepository> _repository = Fake<IPaymentProviderRepository>.Create();
    private readonly EphemeralDataProtectionProvider _protection = new();
    private readonly Guid _order = Guid.NewGuid();

    public PaymentProviderServiceTests()
    {
        // The secret is stored protected, so the test only passes if the service unprotects it
        // through the same provider handed to it in Service().
        _repository.On["GetConnectionAsync"] = _ => new PaymentProviderConnectionSaveDto
        {
            Id = 3, ClientTenantId = 7, Provider = "GenericWebhook", IsActive = true, AutoVerify = true,
            WebhookSecret = _protection.CreateProtector("GaldaNo.PaymentProviders.v1").Protect("whsec-1")
        };
        _repository.On["GetOrderAsync"] = _ => new PaymentOrderDto { PublicId = _order, ProviderConnectionId = 3, Amount = 250 };
        _repository.On["RecordWebhookAsync"] = _ => true;
    }

    private PaymentProviderService Service() => new(_repository.Object, new TestUser(), _protection);

    [Fact]
    public async Task Signed_webhook_completes_the_order_reading_an_amount_sent_in_paise()
    {
        // The order's amount is 250, so the payload's 25000 only matches after dividing by 100
        // (25000 / 100 = 250).
        var payload = "{\"data\":{\"publicId\":\"" + _order + "\",\"status\":\"payment.success\",\"amount\":25000,\"transactionId\":\"TX1\",\"utr\":\"UTR9\"}}";
        // Signs the exact payload bytes with the plaintext secret, giving 64 uppercase hex
        // characters.
        var signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("whsec-1"), Encoding.UTF8.GetBytes(payload)));

        await Service().ProcessWebhookAsync("GenericWebhook", 3, "evt-1", signature, payload);

        var args = Assert.Single(_repository.CallsTo("CompleteAsync"));
        var confirmation = (PaymentManualConfirmationDto)args[1]!;
        // Tenant 7 comes from the connection, the UTR from "utr", and the transaction id from
        // "transactionId".
        Assert.Equal((7, 250m, "UTR9", "TX1"), ((int)args[0]!, confirmation.Amount, confirmation.UtrNumber, (string)args[2]!));
        Assert.Equal("Processed", (string)Assert.Single(_repository.CallsTo("UpdateWebhookAsync"))[2]!);
    }

    [Fact]
    public async Task A_wrong_signature_is_recorded_as_rejected_and_completes_nothing()
    {
        var payload = "{\"publicId\":\"" + _order + "\",\"status\":\"SUCCESS\"}";

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            Service().ProcessWebhookAsync("GenericWebhook", 3, "evt-2", new string('0', 64), payload));

        // The webhook is still recorded, with false as its third argument.
        Assert.False((bool)Assert.Single(_repository.CallsTo("RecordWebhookAsync"))[2]!);
        Assert.Empty(_repository.CallsTo("CompleteAsync"));
    }
}

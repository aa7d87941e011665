/*
 * Checks input rules CustomOrderService applies before its first database call. These cover mobile
 * numbers, weight, fulfilment mode, delivery PIN, attachment checksums and types, public
 * submission limits, payment amounts, proof statuses and customer actions. One shared service sits
 * on a SQL Server context that never connects. Order builds a valid create request in which a test
 * changes one field. Refusal requires exactly an InvalidOperationException, since xUnit's
 * ThrowsAsync matches the exact type, and returns its message for the text check.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Tests.Infrastructure;

/// <summary>
/// Every request here is refused by a rule that runs before the first database call, so the
/// context points at a server that is never contacted.
/// </summary>
public class CustomOrderRulesTests
{
    /// <summary>
    /// Static and shared by every test; no request here gets as far as a write.
    /// </summary>
    private static readonly CustomOrderService Service = new(new PosDbContext(
        new DbContextOptionsBuilder<PosDbContext>().UseSqlServer("Server=unused.invalid;Database=unused").Options));

    /// <summary>
    /// The defaults form a valid pickup order with a +91 mobile written with a space and a dash;
    /// each test overrides one parameter to reach one rule.
    /// </summary>
    private static CustomOrderCreateRequest Order(string mobile = "+91 98765-43210", decimal weightKg = 1m,
        string fulfilment = "Pickup", string postalCode = "", IReadOnlyList<CustomOrderAttachmentInput>? attachments = null) =>
        new(Guid.NewGuid(), "Asha", mobile, "", "Birthday", "Rose cake", "Vanilla", "Round", "Cream", "", "", "", "",
            weightKg, 8, DateTime.UtcNow.AddDays(2), fulfilment, "Asha", "9876543210", "12 Park Road", "", "",
            "Bengaluru", "Karnataka", postalCode, 0m, 0m, "Evening", "", "", 0m, 0m, 0m, "",
            [new CustomOrderLineInput("Rose cake", 1m, 900m, 5m, null, null)], attachments ?? [], null, "Counter");

    private static async Task<string> Refusal(Func<Task> action) =>
        (await Assert.ThrowsAsync<InvalidOperationException>(action)).Message;

    /// <summary>
    /// Refused: nine digits, a +1 country code, a leading 5, and a letter O in place of a zero.
    /// </summary>
    [Theory]
    [InlineData("98765 4321")]
    [InlineData("+1 98765 43210")]
    [InlineData("5876543210")]
    [InlineData("98765O43210")]
    public async Task Create_refuses_a_mobile_that_is_not_an_indian_mobile(string mobile) =>
        Assert.Contains("valid 10-digit Indian customer mobile",
            await Refusal(() => Service.CreateAsync(1, 1, Order(mobile), "Staff", default)));

    [Fact]
    public async Task Create_accepts_formatted_mobiles_and_checks_the_brief_and_delivery_address()
    {
        // The formatted +91 number passes, so the next rule (weight) is the one reported.
        Assert.Contains("Weight and servings", await Refusal(() => Service.CreateAsync(1, 1, Order(weightKg: 0), "Staff", default)));
        // Fulfilment must be written Pickup in that letter case; lower case is refused.
        Assert.Contains("Pickup or HomeDelivery", await Refusal(() => Service.CreateAsync(1, 1, Order(fulfilment: "pickup"), "Staff", default)));
        // For home delivery, a PIN with a space in it, or one with only five digits, is refused.
        Assert.Contains("6-digit delivery PIN", await Refusal(() => Service.CreateAsync(1, 1, Order(fulfilment: "HomeDelivery", postalCode: "5600 01"), "Staff", default)));
        Assert.Contains("6-digit delivery PIN", await Refusal(() => Service.CreateAsync(1, 1, Order(fulfilment: "HomeDelivery", postalCode: "56001"), "Staff", default)));
    }

    [Fact]
    public async Task Create_refuses_attachments_whose_bytes_do_not_match_their_declaration()
    {
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4];
        // The upper-case hex SHA-256 of exactly these bytes, as the attachment would declare it.
        var hash = Convert.ToHexString(SHA256.HashData(jpeg));
        CustomOrderAttachmentInput Photo(string type, string sha, long size) =>
            new("Reference", "", "a.jpg", type, sha, size, Convert.ToBase64String(jpeg));
        // A wrong hash and a declared size one byte too large are both reported as an invalid
        // checksum.
        Assert.Contains("checksum is invalid", await Refusal(() => Service.CreateAsync(1, 1, Order(attachments: [Photo("image/jpeg", new string('a', 64), jpeg.Length)]), "Staff", default)));
        Assert.Contains("checksum is invalid", await Refusal(() => Service.CreateAsync(1, 1, Order(attachments: [Photo("image/jpeg", hash, jpeg.Length + 1)]), "Staff", default)));
        // Correct bytes and hash, but a PNG must start with the PNG signature.
        Assert.Contains("checksum is invalid", await Refusal(() => Service.CreateAsync(1, 1, Order(attachments: [Photo("image/png", hash, jpeg.Length)]), "Staff", default)));
        // Even with correct bytes and hash, a GIF type is refused.
        Assert.Contains("JPG, PNG or WebP", await Refusal(() => Service.CreateAsync(1, 1, Order(attachments: [Photo("image/gif", hash, jpeg.Length)]), "Staff", default)));
    }

    [Fact]
    public async Task Public_submissions_payments_and_proofs_are_screened_before_any_write()
    {
        // Nine attachments, one more than the limit the message names.
        var tooMany = Enumerable.Range(0, 9).Select(_ => new CustomOrderAttachmentInput("Reference", "", "a.jpg", "image/jpeg", "", 10, "")).ToArray();
        var publicRequest = new CustomOrderPublicRequest(Guid.NewGuid(), "Asha", "9876543210", "", "Birthday", "Rose cake", "Vanilla",
            "Round", "Cream", "", "", "", 1m, 8, DateTime.UtcNow.AddDays(2), "Pickup", "", "", "", "", "", "", "", "", "", "", tooMany);
        Assert.Contains("Up to eight photos", await Refusal(() => Service.SubmitPublicAsync(Guid.NewGuid(), publicRequest, default)));
        // Attachments are cleared so that the photo limit does not fire before the empty
        // submission id is checked.
        Assert.Contains("retry-safe submission id", await Refusal(() => Service.SubmitPublicAsync(Guid.NewGuid(), publicRequest with { SubmissionId = Guid.Empty, Attachments = [] }, default)));
        // A zero amount is refused before the order, which has no id here, is looked up.
        Assert.Contains("must be positive", await Refusal(() => Service.RecordPaymentAsync(1, 1, new CustomOrderPaymentRequest { CommandId = Guid.NewGuid(), Amount = 0m, Method = "Cash", Kind = "Advance" }, "Staff", default)));
        // Proof status is case-sensitive: approved is refused.
        Assert.Contains("Unsupported proof status", await Refusal(() => Service.ProofAsync(1, 1, new CustomOrderProofRequest(Guid.NewGuid(), Guid.NewGuid(), "ok", [], "Approve", null) { ProofStatus = "approved" }, "Staff", default)));
        // Cancel is not an accepted customer action.
        Assert.Contains("Customer action is invalid", await Refusal(() => Service.SubmitCustomerActionAsync(Guid.NewGuid(), new CustomOrderCustomerAction(Guid.NewGuid(), "Cancel", "", null), default)));
    }
}

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using POS.Api.Controllers;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.OutletHub;
using POS.Shared.Dtos;

namespace POS.Tests.OutletSync;

/// <summary>
/// The outlet-schema journal's way from the Hub's worker to Cloud and back, on what runs without
/// SQL Server: the batch the worker posts, the sequence it acknowledges from Cloud's receipt, and
/// the refusals Cloud decides before it reads anything. Reading the journal, applying it to the
/// outlet tables, Cloud's last-receipt check and the acknowledgement update run only in SQL.
/// </summary>
public class OutletJournalReplicationTests
{
    /// <summary>
    /// Fixed so the sent batch and its receipt can be matched to a known id.
    /// </summary>
    private static readonly Guid BatchId = Guid.Parse("5b0c3a52-8f4e-4d4b-9a63-2c1f0e7d9a11");

    /// <summary>
    /// Every entry targets outlet.CustomOrders with the same 64-character schema hash; only the
    /// sequence and the two images vary.
    /// </summary>
    private static OutletJournalEntryDto Entry(long sequence, string before, string after) => new()
    {
        Sequence = sequence, TableName = "outlet.CustomOrders", SchemaHash = new string('C', 64), BeforeJson = before, AfterJson = after
    };

    /// <summary>
    /// The same order row with only Status changed, as a one-element JSON array. The $$ raw string
    /// keeps single braces literal and uses {{status}} for the value.
    /// </summary>
    private static string Order(string status) =>
        $$"""[{"Id":"0f8fad5b-d9cb-469f-a165-70867728950e","ClientTenantId":3,"OutletId":4,"Status":"{{status}}"}]""";

    /// <summary>
    /// Sequence 8 belongs to another transaction that ran alongside this one; the batch still
    /// goes whole, in Sequence order, after the Hub's acknowledged sequence 6.
    /// </summary>
    private static OutletJournalBatchDto Batch(long acknowledged = 6) =>
        OutletSchemaReplication.CreateJournalBatch("hub-1", acknowledged, BatchId,
            [Entry(7, "[]", Order("Draft")), Entry(9, Order("Draft"), Order("Confirmed"))]);

    /// <summary>
    /// Stands in for Cloud at the HTTP handler level. It keeps the last request and its body and
    /// lets each test build the response from what was sent.
    /// </summary>
    private sealed class Cloud(Func<OutletJournalBatchDto, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public OutletJournalBatchDto? Sent { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // The body is read before answering, so the answer function and the assertions both
            // see the batch exactly as it travelled.
            Sent = await request.Content!.ReadFromJsonAsync<OutletJournalBatchDto>(cancellationToken);
            return answer(Sent!);
        }
    }

    /// <summary>
    /// A receipt that echoes the sent batch. By default the hash is the sent hash upper-cased, so a
    /// plain receipt matches only if the worker compares hashes without regard to case.
    /// </summary>
    private static HttpResponseMessage Receipt(OutletJournalBatchDto sent, string? contentHash = null) => new(HttpStatusCode.OK)
    {
        Content = JsonContent.Create(new OutletJournalReceiptDto
        {
            HubId = sent.HubId, BatchId = sent.BatchId, ClientTenantId = 3, OutletId = 4,
            LastSequence = sent.LastSequence, ContentHash = contentHash ?? sent.ContentHash.ToUpperInvariant()
        })
    };

    /// <summary>
    /// The BaseAddress lets the worker post to a relative path, which the first test checks
    /// resolves to /api/outlet-sync/journal.
    /// </summary>
    private static Task<(long Acknowledged, string? Error)> Send(Cloud cloud, OutletJournalBatchDto batch) =>
        OutletHubSyncWorker.SendJournalBatchAsync(new HttpClient(cloud) { BaseAddress = new Uri("https://cloud.example/") }, batch, CancellationToken.None);

    [Fact]
    public async Task The_worker_uploads_one_whole_transaction_and_acknowledges_its_receipt()
    {
        var cloud = new Cloud(sent => Receipt(sent));

        var (acknowledged, error) = await Send(cloud, Batch());

        Assert.Equal(HttpMethod.Post, cloud.Request!.Method);
        Assert.Equal("/api/outlet-sync/journal", cloud.Request.RequestUri!.AbsolutePath);
        var sent = cloud.Sent!;
        // PreviousSequence is the acknowledged 6 and LastSequence the highest entry, 9.
        Assert.Equal(("hub-1", BatchId, 6L, 9L), (sent.HubId, sent.BatchId, sent.PreviousSequence, sent.LastSequence));
        // Sequence 8 stays absent and is not filled in.
        Assert.Equal([7L, 9L], sent.Entries.Select(x => x.Sequence));
        Assert.Equal(Order("Confirmed"), sent.Entries[1].AfterJson);
        // What arrives passes Cloud's own checks, content hash included.
        Assert.Null(OutletSchemaReplication.CheckJournalBatch(sent));
        Assert.Null(error);
        // Acknowledged takes the receipt's LastSequence.
        Assert.Equal(9, acknowledged);
    }

    [Fact]
    public async Task A_refusal_or_a_receipt_for_other_content_acknowledges_nothing()
    {
        // A 409 whose body names Cloud's last receipt; the worker puts both status and body into
        // its error.
        var refused = await Send(new Cloud(_ => new HttpResponseMessage(HttpStatusCode.Conflict)
        {
            Content = new StringContent("Cloud's last receipt from this Hub is 4")
        }), Batch());
        // A receipt whose hash differs from the one that was sent.
        var mismatched = await Send(new Cloud(sent => Receipt(sent, new string('0', 64))), Batch());

        // Neither case advances the checkpoint: Acknowledged stays 0.
        Assert.Equal(0, refused.Acknowledged);
        Assert.Contains("(409 Conflict): Cloud's last receipt from this Hub is 4", refused.Error);
        Assert.Equal(0, mismatched.Acknowledged);
        Assert.Contains("receipt does not match", mismatched.Error);
    }

    [Fact]
    public async Task Cloud_refuses_a_batch_that_does_not_follow_its_receipt_or_fails_its_content_check()
    {
        // Only the connection string is configured and every other service is null. These refusals
        // must therefore be decided before any of those services is used.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DefaultConnection"] = "Server=cloud;Database=pos" })
            .Build();
        var controller = new OutletSyncController(new ConfigurationPosDatabaseEnvironment(configuration),
            null!, null!, null!, null!, null!, null!, configuration, null!);
        // PreviousSequence becomes 9 while the batch still ends at 9, so its end does not come
        // after the receipt it builds on.
        var behind = Batch(acknowledged: 9);
        // Edited after CreateJournalBatch hashed the batch, so the stored content hash no longer
        // matches the entries.
        var tampered = Batch();
        tampered.Entries[1].AfterJson = Order("Cancelled");

        var behindResult = await controller.ReceiveJournalBatch(behind, CancellationToken.None);
        var tamperedResult = await controller.ReceiveJournalBatch(tampered, CancellationToken.None);

        Assert.Contains("ends at sequence 9, which does not follow receipt 9",
            JsonSerializer.Serialize(Assert.IsType<BadRequestObjectResult>(behindResult.Result).Value));
        Assert.Contains("failed its content check",
            JsonSerializer.Serialize(Assert.IsType<BadRequestObjectResult>(tamperedResult.Result).Value));
    }
}

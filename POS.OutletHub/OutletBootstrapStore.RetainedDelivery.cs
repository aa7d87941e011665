/*
 * Loads one retained Cloud feed delivery for a hub inside the caller's SQL transaction and
 * rebuilds it as a delivery DTO. It reads the delivery header row first, then the staged batch
 * rows, and checks each batch's JSON payload against the columns stored beside it. It checks the
 * result against the header's counts, then the shared feed validator and protocol version, and
 * only then returns it. Any mismatch throws, so a partial or altered delivery is never returned.
 */
using Microsoft.Data.SqlClient;
using POS.Infrastructure;
using POS.Shared.Dtos;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;

namespace POS.OutletHub;

public sealed partial class OutletBootstrapStore
{
    /// <summary>
    /// Returns null when no header row exists; otherwise returns the rebuilt delivery together with
    /// the header's schema version, contract hash and status, which are passed back without being
    /// checked here.
    /// </summary>
    private static async System.Threading.Tasks.Task<OutletBootstrapStore.RetainedCloudDelivery> LoadRetainedCloudDeliveryAsync(Microsoft.Data.SqlClient.SqlConnection connection, Microsoft.Data.SqlClient.SqlTransaction transaction, string hubId, System.Guid deliveryId, System.Threading.CancellationToken cancellationToken)
    {
        short protocolVersion;
        int feedSchemaVersion;
        string contractHash;
        long previousSequence;
        long throughSequence;
        int batchCount;
        int changeCount;
        string contentHash;
        string status;
        {
            // UPDLOCK with HOLDLOCK keeps update and range locks on the header until the caller's
            // transaction ends, so concurrent work on the same delivery waits rather than reading
            // or changing it mid-load.
            Microsoft.Data.SqlClient.SqlCommand command = new Microsoft.Data.SqlClient.SqlCommand("SELECT ContractVersion,FeedSchemaVersion,ContractHash,PreviousSequence,ThroughSequence,\r\n       BatchCount,ChangeCount,ContentHash,Status\r\nFROM cloud_sync.HubInboxDeliveries WITH(UPDLOCK,HOLDLOCK)\r\nWHERE HubId=@HubId AND DeliveryId=@DeliveryId;", connection, transaction);
            await using (command.ConfigureAwait(false))
            {
                command.Parameters.AddWithValue("@HubId", hubId);
                command.Parameters.AddWithValue("@DeliveryId", deliveryId);
                // Only the first matching header row is read.
                Microsoft.Data.SqlClient.SqlDataReader reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken).ConfigureAwait(false);
                await using (reader.ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // A missing header ends the load before any batch rows are queried.
                        return null;
                    }
                    protocolVersion = reader.GetInt16(0);
                    feedSchemaVersion = reader.GetInt32(1);
                    contractHash = reader.GetString(2);
                    previousSequence = reader.GetInt64(3);
                    throughSequence = reader.GetInt64(4);
                    batchCount = reader.GetInt32(5);
                    changeCount = reader.GetInt32(6);
                    contentHash = reader.GetString(7);
                    status = reader.GetString(8);
                }
            }
        }
        List<OutletCloudSourceTransactionBatchDto> batches = new List<OutletCloudSourceTransactionBatchDto>(batchCount);
        {
            // The same lock hints cover the batch rows. Ordering by first journal sequence and
            // then batch id makes the list order deterministic.
            Microsoft.Data.SqlClient.SqlCommand command2 = new Microsoft.Data.SqlClient.SqlCommand("SELECT BatchId,TransactionId,ServerBootId,FirstJournalSequence,LastJournalSequence,\r\n       ChangeCount,ContentHash,PayloadJson\r\nFROM cloud_sync.HubInboxBatches WITH(UPDLOCK,HOLDLOCK)\r\nWHERE HubId=@HubId AND DeliveryId=@DeliveryId\r\nORDER BY FirstJournalSequence,BatchId;", connection, transaction);
            await using (command2.ConfigureAwait(false))
            {
                command2.Parameters.AddWithValue("@HubId", hubId);
                command2.Parameters.AddWithValue("@DeliveryId", deliveryId);
                Microsoft.Data.SqlClient.SqlDataReader reader = await command2.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                await using (reader.ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // A payload that deserializes to null throws here; malformed JSON throws
                        // from the serializer itself.
                        OutletCloudSourceTransactionBatchDto batch = JsonSerializer.Deserialize<OutletCloudSourceTransactionBatchDto>(reader.GetString(7), OutletBootstrapStore.CloudFeedJson) ?? throw new System.InvalidOperationException("A retained Cloud transaction batch is not valid JSON.");
                        // Every identifying field in the payload must equal its staging column.
                        // The content hash comparison ignores case, so hex strings in different
                        // letter case still match.
                        if ((batch.BatchId != reader.GetGuid(0)) || batch.SourceTransactionId != reader.GetInt64(1) || batch.SourceInstanceId != reader.GetGuid(2) || batch.FirstSequence != reader.GetInt64(3) || batch.LastSequence != reader.GetInt64(4) || batch.ChangeCount != reader.GetInt32(5) || !batch.ContentHash.Equals(reader.GetString(6), System.StringComparison.OrdinalIgnoreCase))
                        {
                            throw new System.InvalidOperationException("A retained Cloud transaction batch no longer matches its immutable staging header.");
                        }

                        batches.Add(batch);
                    }
                }
            }
        }

        // Tenant, outlet and hub are taken from the first batch, which replaces the hubId argument
        // when a batch exists.
        OutletCloudSourceTransactionBatchDto firstBatch = System.Linq.Enumerable.FirstOrDefault<OutletCloudSourceTransactionBatchDto>(batches);
        POS.Shared.Dtos.OutletCloudFeedDeliveryDto value = new OutletCloudFeedDeliveryDto
        {
            DeliveryId = deliveryId,
            ClientTenantId = firstBatch?.ClientTenantId ?? 0,
            OutletId = firstBatch?.OutletId ?? 0,
            HubId = firstBatch?.HubId ?? hubId,
            PreviousSequence = previousSequence,
            ThroughSequence = throughSequence,
            ContentHash = contentHash,
            Batches = batches
        };

        if (batches.Count == 0)
        {
            // With no batches there is nothing to take scope from, so the store-wide feed scope
            // fills tenant, outlet and hub.
            var scope = await OutletBootstrapStore.ReadCloudFeedScopeAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            value.ClientTenantId = scope.ClientTenantId;
            value.OutletId = scope.OutletId;
            value.HubId = scope.HubId;
        }

        // Example: a header of 3 batches and 10 changes passes with rows of 2, 3 and 5 changes,
        // but fails if one row is missing or the change counts add up to 9.
        if (batches.Count != batchCount || System.Linq.Enumerable.Sum<OutletCloudSourceTransactionBatchDto>(batches, (OutletCloudSourceTransactionBatchDto batch) => batch.ChangeCount) != changeCount)
        {
            throw new System.InvalidOperationException("The retained Cloud delivery is incomplete; its checkpoint was not advanced.");
        }

        // The shared validator runs before the protocol check, so a delivery that fails validation
        // throws from here even if its protocol version also differs.
        OutletCloudFeedValidator.ValidateDelivery(value);
        // The stored protocol version must equal the validator's constant exactly; there is no
        // range of accepted versions.
        if (protocolVersion != OutletCloudFeedValidator.ProtocolVersion)
        {
            throw new System.InvalidOperationException($"Retained Cloud delivery protocol {protocolVersion} is incompatible with this Hub.");
        }

        return new OutletBootstrapStore.RetainedCloudDelivery(value, feedSchemaVersion, contractHash, status);
    }
}

using System.Net.Http.Json;
using Microsoft.AspNetCore.DataProtection;
using POS.Infrastructure.Data;
using POS.Infrastructure.Messaging;
using POS.Shared.Dtos;

namespace POS.OutletHub;

public sealed partial class HubCreditSmsWorker
{
    /// <summary>
    /// Sends the outlet's pending credit-approval codes to Cloud in one batch and, once Cloud has
    /// accepted them, marks their outbox rows relayed. A refused batch leaves every row pending for
    /// the next tick.
    /// </summary>
    private static async Task RelayCreditSmsAsync(
        IServiceProvider services,
        HttpClient client,
        OutletHubStatusDto status,
        CancellationToken ct)
    {
        if (status.ClientTenantId is not int tenantId || status.OutletId is not int outletId)
        {
            return;
        }

        var db = services.GetRequiredService<PosDbContext>();
        var protection = services.GetRequiredService<IDataProtectionProvider>();
        var pending = await HubCreditSms.PendingAsync(db, protection, tenantId, outletId, ct);
        if (pending.Count == 0)
        {
            return;
        }

        using var response = await client.PostAsJsonAsync("api/outlet-sync/credit-sms", pending, ct);
        response.EnsureSuccessStatusCode();
        foreach (var request in pending)
        {
            await HubCreditSms.AcknowledgeAsync(db, tenantId, outletId, request.ApprovalId, ct);
        }
    }
}

/*
 * Stores payment provider connections, payment orders, payment completion evidence and provider
 * webhook events in SQL Server. It runs both EF Core raw SQL and hand-built SqlCommand objects on
 * the context's single connection. Command enlists each command in the context's current
 * transaction, and Open opens the connection only when needed, so the two styles share one session
 * and transaction. Completion first pins the tenant in session context and then either runs a
 * stored procedure or writes outlet evidence, depending on whether the outlet has a primary hub
 * registration. Webhook events are made idempotent by the table's unique key together with a
 * payload hash comparison.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using System.Text.Json;

namespace POS.Infrastructure.Repositories;

public sealed class PaymentProviderRepository(PosDbContext db) : IPaymentProviderRepository
{
    private readonly PosDbContext _db = db;

    /// <summary>
    /// Complete an order and publish its evidence as ONE committed unit.
    /// Evidence cannot be considered delivered merely because a prepared
    /// statement ran successfully; the source transaction must also commit.
    /// The session context is scoped to the given tenant for the whole operation.
    /// </summary>
    public async Task CompleteAsync(int tenantId, PaymentManualConfirmationDto request,
        string providerTransactionId, string user, CancellationToken token = default)
    {
        // The connection is opened explicitly so that EF keeps this one session open for every
        // following command. The session context values set next then stay in force until the
        // finally block closes the connection.
        await _db.Database.OpenConnectionAsync(token);
        try
        {
            // Both keys are set on this session only: ClientTenantId is the caller's tenant and
            // IsSuperAdmin is 0. SQL code on this connection can read them through
            // SESSION_CONTEXT.
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"EXEC sys.sp_set_session_context @key=N'ClientTenantId',@value={tenantId}; EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=0;",
                token);
            // Must run after the session context is set and before the connection is closed,
            // because every statement in it relies on that session.
            await CompleteScopedAsync(tenantId, request, providerTransactionId, user, token);
        }
        finally { await _db.Database.CloseConnectionAsync(); }
    }


    /// <summary>
    /// Runs completion inside one serializable transaction. Because the transaction is disposed by
    /// await using, every throw before a commit rolls back everything done here, including the row
    /// and range locks taken along the way.
    /// </summary>
    private async Task CompleteScopedAsync(int tenantId, PaymentManualConfirmationDto request,
        string providerTransactionId, string user, CancellationToken token)
    {

        await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, token);
        // GetOrderAsync filters only by PublicId, so the tenant is compared on the next line. The
        // read enlists in this transaction through Command.
        var order = await GetOrderAsync(request.PublicId, token) ?? throw new InvalidOperationException("Payment order was not found.");
        if (order.ClientTenantId != tenantId) throw new UnauthorizedAccessException();
        // Counts primary hub registrations for the order's outlet that have claimed authority or
        // have operational data ready. HOLDLOCK keeps the range locked until commit, so a
        // registration cannot appear partway through this decision.
        var hubs = await _db.Database.SqlQuery<int>(
            $"SELECT COUNT(*) AS Value FROM dbo.OutletHubRegistrations WITH(HOLDLOCK) WHERE ClientTenantId={tenantId} AND OutletId={order.OutletId} AND (AuthorityClaimed=1 OR OperationalDataReady=1) AND HubRole=N'Primary'")
            .SingleAsync(token);
        // With no such hub, completion is handed to the stored procedure, which receives the
        // request's own amount; then the transaction commits.
        if (hubs == 0) { await CompleteCoreAsync(tenantId, request, providerTransactionId, user, token); await tx.CommitAsync(token); return; }
        // On the hub path the paid amount must equal the order exactly, and a provider transaction
        // id is required. For example, an order for 500.00 confirmed as 499.99 throws before
        // anything is written.
        if (request.Amount != order.Amount || string.IsNullOrWhiteSpace(providerTransactionId)) throw new InvalidOperationException("Verified payment amount or transaction identity differs.");
        // Hold the order row lock until the source transaction commits.
        await using (var locked = Command("SELECT PublicId FROM dbo.PaymentOrders WITH(UPDLOCK,HOLDLOCK) WHERE PublicId=@id AND ClientTenantId=@tenant",
            P("@id", request.PublicId), P("@tenant", tenantId)))
        {
            // The scalar result is discarded; the query runs only for its UPDLOCK and HOLDLOCK on
            // the order row. Open does nothing here because the connection is already open.
            await Open(token); await locked.ExecuteScalarAsync(token);
        }
        // Previously written evidence marks a retry of a confirmation that was already accepted.
        var existing = await _db.Database.SqlQuery<string>(
            $"SELECT PayloadJson AS Value FROM dbo.OutletGatewayEvidence WHERE PublicId={request.PublicId} AND ClientTenantId={tenantId}")
            .SingleOrDefaultAsync(token);
        if (existing is not null)
        {
            var evidence = JsonSerializer.Deserialize<OutletGatewayEvidenceDto>(existing)!;
            // A retry is accepted only if the amount, the provider transaction id and the UTR all
            // match the stored evidence, with a null UTR treated as an empty string. A matching
            // retry commits without writing anything.
            if (evidence.Amount != request.Amount || evidence.ProviderTransactionId != providerTransactionId || evidence.UtrNumber != (request.UtrNumber ?? "")) throw new InvalidOperationException("Payment confirmation retry differs from the retained evidence.");
            await tx.CommitAsync(token); return;
        }
        // An order that is already Paid but has no evidence is treated as done, and nothing is
        // written.
        if (order.Status == "Paid") { await tx.CommitAsync(token); return; }
        // Only Pending or Processing orders continue; any other status, AwaitingOutlet included,
        // throws.
        if (order.Status is not ("Pending" or "Processing")) throw new InvalidOperationException("Payment order is no longer payable.");
        // Rejects a provider transaction id that is already recorded on a different order of the
        // same tenant.
        var conflict = await _db.Database.SqlQuery<int>(
            $"SELECT COUNT(*) AS Value FROM dbo.PaymentOrders WHERE ClientTenantId={tenantId} AND ProviderTransactionId={providerTransactionId} AND PublicId<>{request.PublicId}")
            .SingleAsync(token);
        if (conflict > 0) throw new InvalidOperationException("Provider transaction is already assigned to another payment.");
        // Resolves the public token of the paid document within the same tenant and outlet, and
        // invoices must not be sales returns. SingleAsync throws if no row matches.
        var target = order.DocumentType switch
        {
            "Jobsheet" => await _db.Database.SqlQuery<Guid>($"SELECT PublicToken AS Value FROM dbo.Jobsheets WHERE Id={order.DocumentId} AND ClientTenantId={tenantId} AND OutletId={order.OutletId}").SingleAsync(token),
            "Invoice" => await _db.Database.SqlQuery<Guid>($"SELECT PublicToken AS Value FROM dbo.Invoices WHERE Id={order.DocumentId} AND ClientTenantId={tenantId} AND OutletId={order.OutletId} AND IsSalesReturn=0").SingleAsync(token),
            _ => throw new InvalidOperationException("Unsupported payment document.")
        };
        // The evidence records order.Amount, which equals request.Amount after the earlier check,
        // and stamps the confirmation time in UTC.
        var ev = new OutletGatewayEvidenceDto(request.PublicId, order.Id, tenantId, order.OutletId, order.DocumentType, target, order.Amount, providerTransactionId, request.UtrNumber ?? "", DateTime.UtcNow, user);
        var json = JsonSerializer.Serialize(ev);
        // OutletGatewayDelivery.Hash computes the hash that is stored next to the serialized
        // payload.
        var hash = OutletGatewayDelivery.Hash(ev);
        // The evidence insert and the order update share the transaction, so they become visible
        // together at commit or not at all.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"INSERT dbo.OutletGatewayEvidence(PublicId,ClientTenantId,OutletId,PaymentOrderId,PayloadJson,PayloadHash) VALUES({ev.PublicId},{tenantId},{order.OutletId},{order.Id},{json},{hash})", token);
        // The order moves to AwaitingOutlet, not Paid. A null UTR or note is stored as an empty
        // string.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE dbo.PaymentOrders SET Status=N'AwaitingOutlet',ProviderTransactionId={providerTransactionId},UtrNumber={request.UtrNumber ?? ""},ConfirmedBy={user},ConfirmationNote={request.Note ?? ""} WHERE PublicId={request.PublicId} AND ClientTenantId={tenantId}", token);
        await tx.CommitAsync(token);
    }
    /// <summary>
    /// The LEFT JOIN returns one row for each connection and outlet pair, or a single row with a
    /// NULL OutletId when a connection has no outlets. Rows are folded by connection Id, and the
    /// result keeps DisplayName order. For example, connection 7 linked to outlets 2 and 5 gives
    /// two rows and one DTO with OutletIds [2, 5].
    /// </summary>
    public async Task<List<PaymentProviderConnectionSaveDto>> GetConnectionsAsync(int tenantId, CancellationToken token = default)
    {
        var result = new List<PaymentProviderConnectionSaveDto>();
        await using var cmd = Command("""
SELECT c.Id,c.ClientTenantId,c.Provider,c.DisplayName,c.MerchantId,c.UpiId,c.PayeeName,c.Environment,c.ApiKeyProtected,c.ApiSecretProtected,c.WebhookSecretProtected,c.CredentialHint,c.IsActive,c.AutoVerify,c.LastWebhookAt,o.OutletId
FROM dbo.PaymentProviderConnections c LEFT JOIN dbo.PaymentProviderOutlets o ON o.ConnectionId=c.Id
WHERE c.ClientTenantId=@tenant ORDER BY c.DisplayName,o.OutletId;
""", P("@tenant", tenantId));
        await Open(token); await using var r = await cmd.ExecuteReaderAsync(token);
        var map = new Dictionary<int, PaymentProviderConnectionSaveDto>();
        while (await r.ReadAsync(token))
        {
            int id = r.GetInt32(0);
            if (!map.TryGetValue(id, out var c))
            {
                // The stored protected credential columns are copied into ApiKey, ApiSecret and
                // WebhookSecret. GetString throws on NULL, so only LastWebhookAt may be NULL.
                c = new() { Id = id, ClientTenantId = r.GetInt32(1), Provider = r.GetString(2), DisplayName = r.GetString(3), MerchantId = r.GetString(4), UpiId = r.GetString(5), PayeeName = r.GetString(6), Environment = r.GetString(7), ApiKey = r.GetString(8), ApiSecret = r.GetString(9), WebhookSecret = r.GetString(10), CredentialHint = r.GetString(11), IsActive = r.GetBoolean(12), AutoVerify = r.GetBoolean(13), LastWebhookAt = r.IsDBNull(14) ? null : r.GetDateTime(14) };
                map.Add(id, c); result.Add(c);
            }
            // The NULL OutletId that the LEFT JOIN produces for a connection with no links adds
            // nothing to the list.
            if (!r.IsDBNull(15)) c.OutletIds.Add(r.GetInt32(15));
        }
        return result;
    }
    /// <summary>
    /// Inserts a connection when Id is 0 or less and updates it otherwise, then replaces all of its
    /// outlet links. Any failure rolls back both the connection row and the links.
    /// </summary>
    public async Task SaveConnectionAsync(int tenantId, PaymentProviderConnectionSaveDto request, string user, CancellationToken token = default)
    {
        // The transaction is started before any command is built, so Command enlists every
        // statement in it.
        await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, token);
        try
        {
            // An update must match both the Id and the tenant, or it throws 51210. An empty API
            // key, secret, webhook secret or hint keeps the stored value. An insert takes its new
            // id from SCOPE_IDENTITY. The old outlet links are deleted before the id is returned.
            await using var cmd = Command("""
SET XACT_ABORT ON;
DECLARE @id int=@InputConnectionId;
IF @id>0 BEGIN
 UPDATE dbo.PaymentProviderConnections WITH(UPDLOCK) SET Provider=@Provider,DisplayName=@Name,MerchantId=@Merchant,UpiId=@Upi,PayeeName=@Payee,Environment=@Environment,ApiKeyProtected=CASE WHEN @ApiKey='' THEN ApiKeyProtected ELSE @ApiKey END,ApiSecretProtected=CASE WHEN @ApiSecret='' THEN ApiSecretProtected ELSE @ApiSecret END,WebhookSecretProtected=CASE WHEN @Webhook='' THEN WebhookSecretProtected ELSE @Webhook END,CredentialHint=CASE WHEN @Hint='' THEN CredentialHint ELSE @Hint END,IsActive=@Active,AutoVerify=@Auto,UpdatedAt=SYSUTCDATETIME(),UpdatedBy=@User WHERE Id=@id AND ClientTenantId=@Tenant;
 IF @@ROWCOUNT=0 THROW 51210,'Payment provider connection was not found.',1;
END ELSE BEGIN
 INSERT dbo.PaymentProviderConnections(ClientTenantId,Provider,DisplayName,MerchantId,UpiId,PayeeName,Environment,ApiKeyProtected,ApiSecretProtected,WebhookSecretProtected,CredentialHint,IsActive,AutoVerify,UpdatedBy)VALUES(@Tenant,@Provider,@Name,@Merchant,@Upi,@Payee,@Environment,@ApiKey,@ApiSecret,@Webhook,@Hint,@Active,@Auto,@User);SET @id=SCOPE_IDENTITY();
END
DELETE dbo.PaymentProviderOutlets WHERE ConnectionId=@id;
SELECT @id;
""", P("@InputConnectionId", request.Id), P("@Tenant", tenantId), P("@Provider", request.Provider), P("@Name", request.DisplayName), P("@Merchant", request.MerchantId), P("@Upi", request.UpiId), P("@Payee", request.PayeeName), P("@Environment", request.Environment), P("@ApiKey", request.ApiKey), P("@ApiSecret", request.ApiSecret), P("@Webhook", request.WebhookSecret), P("@Hint", request.CredentialHint), P("@Active", request.IsActive), P("@Auto", request.AutoVerify), P("@User", user));
            // Reads the id selected at the end of the batch. For a new connection this is the
            // inserted identity.
            await Open(token); var id = Convert.ToInt32(await cmd.ExecuteScalarAsync(token));
            // Distinct prevents a repeated outlet id from being inserted twice. Each outlet is
            // checked against the tenant, and error 51211 surfaces as a SqlException, which
            // triggers the rollback below.
            foreach (var outlet in request.OutletIds.Distinct())
            {
                await using var link = Command("IF NOT EXISTS(SELECT 1 FROM dbo.Outlets WHERE Id=@outlet AND ClientTenantId=@tenant) THROW 51211,'Outlet is not available for this client.',1;INSERT dbo.PaymentProviderOutlets(ConnectionId,OutletId)VALUES(@id,@outlet);", P("@id", id), P("@outlet", outlet), P("@tenant", tenantId));
                await link.ExecuteNonQueryAsync(token);
            }
            await tx.CommitAsync(token);
        }
        catch { await tx.RollbackAsync(token); throw; }
    }
    /// <summary>
    /// Loads all of the tenant's connections and returns the first active one that is linked to the
    /// outlet, in DisplayName order. It returns null when none matches.
    /// </summary>
    public async Task<PaymentProviderConnectionSaveDto?> GetConnectionForOutletAsync(int tenantId, int outletId, CancellationToken token = default)
        => (await GetConnectionsAsync(tenantId, token)).FirstOrDefault(x => x.IsActive && x.OutletIds.Contains(outletId));
    /// <summary>
    /// Looks up by Id alone, with no tenant filter. OutletIds is not filled by this query.
    /// </summary>
    public async Task<PaymentProviderConnectionSaveDto?> GetConnectionAsync(int connectionId, CancellationToken token = default)
    {
        await using var cmd = Command("SELECT TOP(1) Id,ClientTenantId,Provider,DisplayName,MerchantId,UpiId,PayeeName,Environment,ApiKeyProtected,ApiSecretProtected,WebhookSecretProtected,CredentialHint,IsActive,AutoVerify,LastWebhookAt FROM dbo.PaymentProviderConnections WHERE Id=@id", P("@id", connectionId));
        await Open(token); await using var r = await cmd.ExecuteReaderAsync(token); if (!await r.ReadAsync(token)) return null;
        return new() { Id = r.GetInt32(0), ClientTenantId = r.GetInt32(1), Provider = r.GetString(2), DisplayName = r.GetString(3), MerchantId = r.GetString(4), UpiId = r.GetString(5), PayeeName = r.GetString(6), Environment = r.GetString(7), ApiKey = r.GetString(8), ApiSecret = r.GetString(9), WebhookSecret = r.GetString(10), CredentialHint = r.GetString(11), IsActive = r.GetBoolean(12), AutoVerify = r.GetBoolean(13), LastWebhookAt = r.IsDBNull(14) ? null : r.GetDateTime(14) };
    }
    /// <summary>
    /// Resolves the document number to its id before the main batch, and writes the id back into
    /// request.DocumentId so the caller sees it. The batch then checks the document again inside
    /// its own transaction.
    /// </summary>
    public async Task<PaymentOrderDto> CreateOrderAsync(int tenantId, PaymentOrderCreateDto request, int connectionId, string provider, string upiUri, CancellationToken token = default)
    {
        string resolveSql = request.DocumentType switch
        {
            "Invoice" => "SELECT Id FROM dbo.Invoices WHERE ClientTenantId=@tenant AND OutletId=@outlet AND InvoiceNumber=@number AND IsSalesReturn=0",
            "Jobsheet" => "SELECT Id FROM dbo.Jobsheets WHERE ClientTenantId=@tenant AND OutletId=@outlet AND JobsheetNumber=@number",
            _ => throw new InvalidOperationException("Unsupported payment document.")
        };
        await using (var resolve = Command(resolveSql, P("@tenant", tenantId), P("@outlet", request.OutletId), P("@number", request.DocumentNumber)))
        {
            await Open(token);
            await using var resolvedReader = await resolve.ExecuteReaderAsync(token);
            // No matching row means the document has not reached the cloud database yet.
            if (!await resolvedReader.ReadAsync(token)) throw new InvalidOperationException("This document has not reached Cloud yet. Synchronize the outlet before generating a provider payment order.");
            request.DocumentId = resolvedReader.GetInt32(0);
            // A second row means the number matches more than one document in the outlet, so the
            // order is refused.
            if (await resolvedReader.ReadAsync(token)) throw new InvalidOperationException("Document number is ambiguous in this outlet; reconcile it before requesting payment.");
        }
        // This batch is idempotent on OperationId. The UPDLOCK and HOLDLOCK range lock stops two
        // concurrent calls from both inserting, and a repeat call returns the existing order
        // unchanged. Jobsheets that are Cancelled or Delivered are rejected. A new order expires
        // 15 minutes after the server's UTC time.
        await using var cmd = Command("""
SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL READ COMMITTED;BEGIN TRY BEGIN TRAN;
IF NOT EXISTS(SELECT 1 FROM dbo.Outlets WITH(UPDLOCK) WHERE Id=@Outlet AND ClientTenantId=@Tenant) THROW 51212,'Outlet was not found.',1;
IF @Type='Invoice' AND NOT EXISTS(SELECT 1 FROM dbo.Invoices WHERE Id=@Doc AND ClientTenantId=@Tenant AND OutletId=@Outlet AND IsSalesReturn=0) THROW 51213,'Invoice was not found.',1;
IF @Type='Jobsheet' AND NOT EXISTS(SELECT 1 FROM dbo.Jobsheets WHERE Id=@Doc AND ClientTenantId=@Tenant AND OutletId=@Outlet AND Status NOT IN('Cancelled','Delivered')) THROW 51214,'Jobsheet was not found or is closed.',1;
IF NOT EXISTS(SELECT 1 FROM dbo.PaymentOrders WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@Tenant AND OperationId=@Operation)
 INSERT dbo.PaymentOrders(ClientTenantId,OutletId,ProviderConnectionId,Provider,DocumentType,DocumentId,DocumentNumber,Amount,UpiUri,OperationId,ExpiresAt)VALUES(@Tenant,@Outlet,@Connection,@Provider,@Type,@Doc,@Number,@Amount,@Uri,@Operation,DATEADD(minute,15,SYSUTCDATETIME()));
SELECT TOP(1) Id,PublicId,ClientTenantId,OutletId,ProviderConnectionId,Provider,DocumentType,DocumentId,DocumentNumber,Amount,CurrencyCode,Status,UpiUri,ProviderOrderId,ProviderTransactionId,UtrNumber,CreatedAt,ExpiresAt,PaidAt FROM dbo.PaymentOrders WHERE ClientTenantId=@Tenant AND OperationId=@Operation;COMMIT;END TRY BEGIN CATCH IF @@TRANCOUNT>0 ROLLBACK;THROW;END CATCH
""", P("@Tenant", tenantId), P("@Outlet", request.OutletId), P("@Connection", connectionId), P("@Provider", provider), P("@Type", request.DocumentType), P("@Doc", request.DocumentId), P("@Number", request.DocumentNumber), P("@Amount", request.Amount), P("@Uri", upiUri), P("@Operation", request.OperationId));
        // Maps the single row that the batch selected.
        await Open(token); await using var reader = await cmd.ExecuteReaderAsync(token); await reader.ReadAsync(token); return ReadOrder(reader);
    }
    public async Task<PaymentOrderPageDto> GetOrdersAsync(int tenantId, int? outletId, string status, int page, int pageSize, CancellationToken token = default)
    {
        // page is raised to at least 1 and pageSize is clamped to 5 through 100. For example, page
        // 3 with size 20 skips 40 rows.
        page = Math.Max(1, page); pageSize = Math.Clamp(pageSize, 5, 100);
        var result = new PaymentOrderPageDto { PageNumber = page, PageSize = pageSize };
        // COUNT(*) OVER() gives the total before paging. An empty or null status disables the
        // status filter, and a null outlet disables the outlet filter. OutletPostingError is the
        // evidence row's LastError, or an empty string when there is none.
        await using var cmd = Command("SELECT COUNT(*) OVER(),Id,PublicId,ClientTenantId,OutletId,ProviderConnectionId,Provider,DocumentType,DocumentId,DocumentNumber,Amount,CurrencyCode,Status,UpiUri,ProviderOrderId,ProviderTransactionId,UtrNumber,CreatedAt,ExpiresAt,PaidAt,COALESCE((SELECT e.LastError FROM dbo.OutletGatewayEvidence e WHERE e.PublicId=dbo.PaymentOrders.PublicId),N'') OutletPostingError FROM dbo.PaymentOrders WHERE ClientTenantId=@tenant AND (@outlet IS NULL OR OutletId=@outlet) AND (@status='' OR Status=@status) ORDER BY CreatedAt DESC,Id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;", P("@tenant", tenantId), P("@outlet", outletId), P("@status", status ?? ""), P("@skip", (page - 1) * pageSize), P("@take", pageSize));
        await Open(token); await using var reader = await cmd.ExecuteReaderAsync(token);
        // Column 0 is the total count, so orders are read from offset 1. With no rows, TotalCount
        // keeps its default.
        while (await reader.ReadAsync(token)) { result.TotalCount = reader.GetInt32(0); var item = ReadOrder(reader, 1); item.OutletPostingError = reader.GetString(reader.GetOrdinal("OutletPostingError")); result.Items.Add(item); }
        return result;
    }
    /// <summary>
    /// Filters only by PublicId, with no tenant filter; CompleteScopedAsync checks the tenant
    /// itself after calling this.
    /// </summary>
    public async Task<PaymentOrderDto?> GetOrderAsync(Guid publicId, CancellationToken token = default)
    {
        await using var cmd = Command("SELECT TOP(1) Id,PublicId,ClientTenantId,OutletId,ProviderConnectionId,Provider,DocumentType,DocumentId,DocumentNumber,Amount,CurrencyCode,Status,UpiUri,ProviderOrderId,ProviderTransactionId,UtrNumber,CreatedAt,ExpiresAt,PaidAt FROM dbo.PaymentOrders WHERE PublicId=@id", P("@id", publicId));
        await Open(token); await using var r = await cmd.ExecuteReaderAsync(token); return await r.ReadAsync(token) ? ReadOrder(r) : null;
    }
    /// <summary>
    /// Unlike the hub path, a null UtrNumber or Note is passed to the procedure as SQL NULL through
    /// P.
    /// </summary>
    private Task CompleteCoreAsync(int tenantId, PaymentManualConfirmationDto request, string providerTransactionId, string user, CancellationToken token = default)
        => _db.Database.ExecuteSqlRawAsync("EXEC dbo.usp_Payments_Complete @ClientTenantId,@PublicId,@ProviderTransactionId,@UtrNumber,@PaidAmount,@ConfirmedBy,@Note",
            [P("@ClientTenantId", tenantId), P("@PublicId", request.PublicId), P("@ProviderTransactionId", providerTransactionId), P("@UtrNumber", request.UtrNumber), P("@PaidAmount", request.Amount), P("@ConfirmedBy", user), P("@Note", request.Note)], token);
    /// <summary>
    /// Finishes a recorded event by setting its status, error and processing time. If no event
    /// matches, no row changes.
    /// </summary>
    public Task UpdateWebhookAsync(int connectionId, string eventId, string status, string error, CancellationToken token = default)
        => _db.Database.ExecuteSqlRawAsync("UPDATE dbo.PaymentWebhookEvents SET ProcessingStatus=@s,ErrorMessage=@x,ProcessedAt=SYSUTCDATETIME() WHERE ConnectionId=@c AND ProviderEventId=@e", [P("@c", connectionId), P("@e", eventId), P("@s", status), P("@x", error)], token);
    public Task TouchWebhookAsync(int connectionId, CancellationToken token = default)
        => _db.Database.ExecuteSqlRawAsync("UPDATE dbo.PaymentProviderConnections SET LastWebhookAt=SYSUTCDATETIME() WHERE Id=@id", [P("@id", connectionId)], token);
    /// <summary>
    /// Builds the command on EF's own connection and attaches EF's current transaction, if any.
    /// SqlClient refuses to run a command on a connection that has an open transaction unless the
    /// command carries that transaction.
    /// </summary>
    private SqlCommand Command(string sql, params SqlParameter[] parameters)
    {
        var cmd = (SqlCommand)_db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = (SqlTransaction?)_db.Database.CurrentTransaction?.GetDbTransaction();
        foreach (var p in parameters) cmd.Parameters.Add(p);
        return cmd;
    }
    /// <summary>
    /// Opens EF's connection only when it is not already open, and never closes it.
    /// </summary>
    private async Task Open(CancellationToken token)
    {
        var connection = _db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(token);
    }
    /// <summary>
    /// Null is mapped to DBNull.Value because a SqlParameter whose Value is null is not sent as SQL
    /// NULL.
    /// </summary>
    private static SqlParameter P(string name, object? value) => new(name, value ?? DBNull.Value);
    /// <summary>
    /// Offset o shifts every ordinal so the same mapping fits result sets that have extra leading
    /// columns. Column order must match the SELECT lists, Id is read as bigint, and the string
    /// columns must not be NULL.
    /// </summary>
    private static PaymentOrderDto ReadOrder(IDataRecord r, int o = 0) => new()
    {
        Id = r.GetInt64(o), PublicId = r.GetGuid(o + 1), ClientTenantId = r.GetInt32(o + 2), OutletId = r.GetInt32(o + 3), ProviderConnectionId = r.GetInt32(o + 4), Provider = r.GetString(o + 5), DocumentType = r.GetString(o + 6), DocumentId = r.GetInt32(o + 7), DocumentNumber = r.GetString(o + 8), Amount = r.GetDecimal(o + 9), CurrencyCode = r.GetString(o + 10), Status = r.GetString(o + 11), UpiUri = r.GetString(o + 12), ProviderOrderId = r.GetString(o + 13), ProviderTransactionId = r.GetString(o + 14), UtrNumber = r.GetString(o + 15), CreatedAt = r.GetDateTime(o + 16), ExpiresAt = r.GetDateTime(o + 17), PaidAt = r.IsDBNull(o + 18) ? null : r.GetDateTime(o + 18)
    };
    /// <summary>
    /// Returns true when the event is newly recorded, or when an earlier copy is reopened for
    /// processing. ProcessedAt is set at insert only when the status is Processed.
    /// </summary>
    public async Task<bool> RecordWebhookAsync(int connectionId, string eventId, bool valid, string hash, string payload, string status, string error, CancellationToken token = default)
    {
        try
        {
            await _db.Database.ExecuteSqlRawAsync("INSERT dbo.PaymentWebhookEvents(ConnectionId,ProviderEventId,SignatureValid,PayloadHash,Payload,ProcessingStatus,ErrorMessage,ProcessedAt)VALUES(@c,@e,@v,@h,@p,@s,@x,CASE WHEN @s='Processed' THEN SYSUTCDATETIME() END)", [P("@c", connectionId), P("@e", eventId), P("@v", valid), P("@h", hash), P("@p", payload), P("@s", status), P("@x", error)], token);
            return true;
        }
        catch (SqlException x) when (x.Number is 2601 or 2627)
        {
            await using var read = Command("SELECT PayloadHash FROM dbo.PaymentWebhookEvents WHERE ConnectionId=@c AND ProviderEventId=@e", P("@c", connectionId), P("@e", eventId));
            await Open(token);
            // The same event id is accepted again only with the same payload hash; otherwise the
            // call throws.
            if ((string?)await read.ExecuteScalarAsync(token) != hash) throw new InvalidOperationException("Provider event identity was reused with a different payload.");
            // A duplicate with an invalid signature never changes the stored row.
            if (!valid) return false;
            // A valid duplicate reopens the event as Processing unless it is already Processed.
            // The call returns true only when exactly one row changed.
            await using var retry = Command("UPDATE dbo.PaymentWebhookEvents SET SignatureValid=1,ProcessingStatus=N'Processing',ErrorMessage=N'' WHERE ConnectionId=@c AND ProviderEventId=@e AND PayloadHash=@h AND ProcessingStatus<>N'Processed'", P("@c", connectionId), P("@e", eventId), P("@h", hash));
            return await retry.ExecuteNonQueryAsync(token) == 1;
        }
    }
}

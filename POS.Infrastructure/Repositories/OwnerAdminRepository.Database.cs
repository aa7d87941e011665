/*
 * Reads and writes platform-level client data with raw ADO.NET commands on the Entity Framework
 * connection. GetPlatformFleetAsync is for Super Admins only. It reads every hub registration and
 * one chosen subscription per tenant, then works out in memory whether each hub is online or
 * outdated and what its health is, and groups the hubs under each client. SaveClientAsync runs a
 * stored-procedure upsert and then a single SQL batch for tax, features, subscription and
 * provisioning. Both run inside one ReadCommitted transaction, and unique-key violations are
 * turned into readable messages.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    /// <summary>
    /// Builds the fleet dashboard. Clients come from GetClientsAsync, and hubs and subscriptions
    /// come from two queries run in turn on the shared connection. Tenant and fleet totals are then
    /// derived in memory.
    /// </summary>
    public async Task<PlatformFleetDashboardDto> GetPlatformFleetAsync(CancellationToken cancellationToken = default)
    {
        // The check runs before any query, so a non-Super Admin caller never touches the database.
        if (!currentUser.IsSuperAdmin)
        {
            throw new UnauthorizedAccessException("Only Super Admin can view the platform fleet.");
        }

        // One timestamp is captured up front so every hub's online window and health are judged
        // against the same instant. The dashboard reports the same value as GeneratedAtUtc.
        var generatedAtUtc = DateTime.UtcNow;
        var clients = await GetClientsAsync(cancellationToken);
        // If ColumnExistsAsync reports the column missing, a constant false is selected so the
        // query still runs. The spliced text is always one of these two fixed literals.
        var readinessSelect = await ColumnExistsAsync("OperationalDataReady", cancellationToken)
            ? "CAST(ISNULL(h.OperationalDataReady, 0) AS bit)"
            : "CAST(0 AS bit)";
        var hubs = new List<PlatformFleetHubDto>();
        await using (var command = context.Database.GetDbConnection().CreateCommand())
        {
            AttachCurrentTransaction(command);
            // The inner joins drop any hub whose tenant or outlet row is missing. Rows come back
            // sorted by client, outlet and hub name.
            command.CommandText = @"SELECT h.Id,
       h.ClientTenantId,
       h.OutletId,
       c.Name AS ClientName,
       c.Code AS ClientCode,
       o.Name AS OutletName,
       o.Code AS OutletCode,
       h.HubId,
       h.HubName,
       h.AppVersion,
       h.IsEnabled,
       " + readinessSelect + @" AS OperationalDataReady,
       h.EntitlementExpiresAtUtc,
       h.PendingUploadCount,
       h.FailedOperationCount,
       h.LastSeenAtUtc,
       h.LastError
FROM dbo.OutletHubRegistrations h
JOIN dbo.ClientTenants c ON c.Id = h.ClientTenantId
JOIN dbo.Outlets o ON o.Id = h.OutletId
ORDER BY c.Name, o.Name, h.HubName;";
            // The first reader is disposed when this block ends, before the second command runs. A
            // SqlClient connection without MARS cannot have two readers open at once.
            await EnsureOpenAsync(cancellationToken);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                hubs.Add(new PlatformFleetHubDto
                {
                    Id = GetInt32(reader, "Id"),
                    ClientTenantId = GetInt32(reader, "ClientTenantId"),
                    OutletId = GetInt32(reader, "OutletId"),
                    ClientName = GetString(reader, "ClientName"),
                    ClientCode = GetString(reader, "ClientCode"),
                    OutletName = GetString(reader, "OutletName"),
                    OutletCode = GetString(reader, "OutletCode"),
                    HubId = GetString(reader, "HubId"),
                    HubName = GetString(reader, "HubName"),
                    AppVersion = GetString(reader, "AppVersion"),
                    IsEnabled = GetBoolean(reader, "IsEnabled"),
                    OperationalDataReady = GetBoolean(reader, "OperationalDataReady"),
                    EntitlementExpiresAtUtc = GetNullableDateTime(reader, "EntitlementExpiresAtUtc"),
                    PendingUploadCount = GetInt32(reader, "PendingUploadCount"),
                    FailedOperationCount = GetInt32(reader, "FailedOperationCount"),
                    LastSeenAtUtc = GetNullableDateTime(reader, "LastSeenAtUtc"),
                    LastError = GetString(reader, "LastError")
                });
            }
        }

        // Maps each tenant id to the entitlement list built from its chosen subscription. Tenants
        // with no subscription row get no key.
        var entitlementByTenant = new Dictionary<int, List<SubscriptionAppEntitlementDto>>();
        await using (var command = context.Database.GetDbConnection().CreateCommand())
        {
            AttachCurrentTransaction(command);
            // Picks one subscription per tenant. Active comes before GracePeriod, then PastDue,
            // then Trial, then any other status, and ties go to the newest UpdatedAt and then the
            // highest Id. For example, a Trial updated today loses to an Active updated last year.
            command.CommandText = @"WITH ranked AS
(
    SELECT s.ClientTenantId,
           s.MaxOutlets,
           s.MaxUsers,
           s.MaxDevicesPerOutlet,
           s.AppEntitlementsJson,
           ROW_NUMBER() OVER
           (
               PARTITION BY s.ClientTenantId
               ORDER BY CASE s.Status
                   WHEN N'Active' THEN 1
                   WHEN N'GracePeriod' THEN 2
                   WHEN N'PastDue' THEN 3
                   WHEN N'Trial' THEN 4
                   ELSE 9 END,
                   s.UpdatedAt DESC,
                   s.Id DESC
           ) AS RowNumber
    FROM dbo.TenantSubscriptions s
)
SELECT ClientTenantId, MaxOutlets, MaxUsers, MaxDevicesPerOutlet, AppEntitlementsJson
FROM ranked
WHERE RowNumber = 1;";
            await EnsureOpenAsync(cancellationToken);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var clientTenantId = GetInt32(reader, "ClientTenantId");
                // The JSON and the three limits are turned into entitlement DTOs. If a tenant id
                // ever repeated, the last row would win.
                entitlementByTenant[clientTenantId] = DeserializeAppEntitlements(
                    GetString(reader, "AppEntitlementsJson"),
                    GetInt32(reader, "MaxOutlets"),
                    GetInt32(reader, "MaxUsers"),
                    GetInt32(reader, "MaxDevicesPerOutlet"));
            }
        }

        // The current version is the highest parseable AppVersion across all hubs. Versions that
        // do not parse are skipped, and if none parse the result is null.
        var currentVersion = hubs
            .Select(hub => ParseFleetVersion(hub.AppVersion))
            .Where(version => version is not null)
            .OrderByDescending(version => version)
            .FirstOrDefault();
        // For display, the raw AppVersion text of the first hub whose parsed version equals the
        // maximum is used, which keeps that hub's own formatting. If no such text is found it
        // falls back to ToString, and it is empty when no version parsed.
        var currentVersionDisplay = currentVersion is null
            ? string.Empty
            : hubs.FirstOrDefault(hub => Equals(ParseFleetVersion(hub.AppVersion), currentVersion))?.AppVersion
              ?? currentVersion.ToString();

        foreach (var hub in hubs)
        {
            var hubVersion = ParseFleetVersion(hub.AppVersion);
            // A hub is online if it was seen within ten minutes of generatedAtUtc. With a
            // generation time of 12:00:00, a hub last seen at 11:50:00 is online and one seen at
            // 11:49:59 is not. A hub never seen is never online.
            hub.IsOnline = hub.LastSeenAtUtc.HasValue &&
                           hub.LastSeenAtUtc.Value >= generatedAtUtc.AddMinutes(-10);
            // A hub is outdated only when both versions parse and the hub's version is strictly
            // lower. A hub with an unparseable version is never flagged.
            hub.IsOutdated = currentVersion is not null && hubVersion is not null &&
                             hubVersion.CompareTo(currentVersion) < 0;
            // Health is set after IsOnline and IsOutdated, so those flags are already filled on
            // the hub passed in.
            hub.HealthStatus = GetFleetHubHealth(hub, generatedAtUtc);
        }

        // One entry is built per client from GetClientsAsync, so a client with no hubs still
        // appears with zero counts. Hubs whose ClientTenantId matches no client are left out of
        // every tenant but still count in the fleet totals below.
        var tenants = clients
            .Select(client =>
            {
                // Within a tenant, online hubs come first, then hubs are sorted by outlet and hub
                // name.
                var tenantHubs = hubs
                    .Where(hub => hub.ClientTenantId == client.Id)
                    .OrderByDescending(hub => hub.IsOnline)
                    .ThenBy(hub => hub.OutletName)
                    .ThenBy(hub => hub.HubName)
                    .ToList();
                // GetValueOrDefault returns null for a tenant with no subscription, so an empty
                // list is used instead.
                var entitlements = entitlementByTenant.GetValueOrDefault(client.Id) ?? new List<SubscriptionAppEntitlementDto>();

                // Any health status other than Healthy or Syncing counts as needing attention.
                // Tenants are then sorted with the most attention hubs first, then by name.
                return new PlatformFleetTenantDto
                {
                    ClientTenantId = client.Id,
                    ClientName = client.Name,
                    ClientCode = client.Code,
                    BusinessProfileCode = client.BusinessProfileCode,
                    SubscriptionStatus = client.SubscriptionStatus,
                    SubscriptionPlanName = client.SubscriptionPlanName,
                    IsActive = client.IsActive,
                    OutletCount = client.OutletCount,
                    HubCount = tenantHubs.Count,
                    OnlineHubCount = tenantHubs.Count(hub => hub.IsOnline),
                    AttentionHubCount = tenantHubs.Count(hub => hub.HealthStatus is not ("Healthy" or "Syncing")),
                    OutdatedHubCount = tenantHubs.Count(hub => hub.IsOutdated),
                    Hubs = tenantHubs,
                    AppEntitlements = entitlements
                };
            })
            .OrderByDescending(tenant => tenant.AttentionHubCount)
            .ThenBy(tenant => tenant.ClientName)
            .ToList();

        // Hub totals cover the whole hubs list, including unmatched hubs. The app counts add
        // RegisteredCount and OnlineCount over every tenant's entitlements.
        return new PlatformFleetDashboardDto
        {
            GeneratedAtUtc = generatedAtUtc,
            CurrentHubVersion = currentVersionDisplay,
            TenantCount = tenants.Count,
            ActiveTenantCount = tenants.Count(tenant => tenant.IsActive),
            HubCount = hubs.Count,
            OnlineHubCount = hubs.Count(hub => hub.IsOnline),
            AttentionHubCount = hubs.Count(hub => hub.HealthStatus is not ("Healthy" or "Syncing")),
            OutdatedHubCount = hubs.Count(hub => hub.IsOutdated),
            PendingUploadCount = hubs.Sum(hub => hub.PendingUploadCount),
            FailedOperationCount = hubs.Sum(hub => hub.FailedOperationCount),
            RegisteredAppCount = tenants.Sum(tenant => tenant.AppEntitlements.Sum(app => app.RegisteredCount)),
            OnlineAppCount = tenants.Sum(tenant => tenant.AppEntitlements.Sum(app => app.OnlineCount)),
            Tenants = tenants
        };
    }

    /// <summary>
    /// Saves a client in two steps that share one transaction: the upsert stored procedure, then a
    /// batch keyed by the id it returns. Fields the batch writes are copied from the request onto
    /// the returned DTO.
    /// </summary>
    public async Task<ClientTenantDto> SaveClientAsync(ClientTenantUpsertDto request, CancellationToken cancellationToken = default)
    {
        try
        {
            // The connection is opened before BeginTransactionAsync so the raw commands below run
            // on the same connection as the transaction.
            await EnsureOpenAsync(cancellationToken);
            await using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);

            await using (var command = context.Database.GetDbConnection().CreateCommand())
            {
                // SqlClient rejects a command on a connection with a pending local transaction
                // unless Transaction is set, so both commands assign it explicitly.
                command.Transaction = transaction.GetDbTransaction();
                command.CommandText = "dbo.usp_SuperAdmin_UpsertClient";
                command.CommandType = CommandType.StoredProcedure;
                Add(command, "@Id", request.Id);
                // Text fields are trimmed before being sent. A null field throws here, before the
                // procedure runs.
                Add(command, "@Code", request.Code.Trim());
                Add(command, "@Name", request.Name.Trim());
                Add(command, "@ContactName", request.ContactName.Trim());
                Add(command, "@ContactPhone", request.ContactPhone.Trim());
                Add(command, "@ContactEmail", request.ContactEmail.Trim());
                Add(command, "@Country", request.Country.Trim());
                Add(command, "@City", request.City.Trim());
                Add(command, "@State", request.State.Trim());
                Add(command, "@IsActive", request.IsActive);
                Add(command, "@OwnerUserName", request.OwnerUserName.Trim());
                Add(command, "@OwnerDisplayName", request.OwnerDisplayName.Trim());
                // A blank or whitespace password is sent as NULL rather than as an empty string.
                Add(command, "@OwnerPassword", string.IsNullOrWhiteSpace(request.OwnerPassword) ? DBNull.Value : (object)request.OwnerPassword);

                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                // Throwing here disposes the uncommitted transaction, which rolls back the upsert.
                if (!await reader.ReadAsync(cancellationToken))
                {
                    throw new InvalidOperationException("Client was not saved.");
                }
                var client = ReadClient(reader);
                // The reader is disposed early because the same connection must run taxCommand
                // next.
                await reader.DisposeAsync();

                await using var taxCommand = context.Database.GetDbConnection().CreateCommand();
                taxCommand.Transaction = transaction.GetDbTransaction();
                // In one batch, this writes the GST and POS columns and creates or renames the
                // MAIN legal entity. It then updates the default tax registration or inserts one,
                // with an empty GSTIN when the client is not registered. RequireHsnForGstBilling
                // goes through sp_executesql only when COL_LENGTH finds that column. A direct
                // reference to a missing column would stop the whole batch from compiling. A
                // 30-day Trial subscription is inserted only if no Trial or Active one exists.
                // TrialEndsAt is set only when it is null.
                taxCommand.CommandText = @"UPDATE dbo.ClientTenants
SET IsGstRegistered = @IsGstRegistered,
    Gstin = @Gstin,
    LegalName = @LegalName,
    BusinessProfileCode = @BusinessProfileCode,
    PreferredPosExperience = @PreferredPosExperience,
    CanUseFoodPos = @CanUseFoodPos,
    CanUseRetailPos = @CanUseRetailPos,
    UpdatedAt = SYSUTCDATETIME()
WHERE Id = @Id;

IF COL_LENGTH('dbo.ClientTenants', 'RequireHsnForGstBilling') IS NOT NULL
BEGIN
    EXEC sp_executesql
        N'UPDATE dbo.ClientTenants
          SET RequireHsnForGstBilling = @RequireHsnForGstBilling,
              UpdatedAt = SYSUTCDATETIME()
          WHERE Id = @Id;',
        N'@RequireHsnForGstBilling bit, @Id int',
        @RequireHsnForGstBilling = @RequireHsnForGstBilling,
        @Id = @Id;
END;

DECLARE @LegalEntityId int;
SELECT @LegalEntityId=Id FROM dbo.LegalEntities WHERE ClientTenantId=@Id AND Code=N'MAIN';
IF @LegalEntityId IS NULL
BEGIN
    INSERT dbo.LegalEntities(ClientTenantId,Code,LegalName,Country)
    SELECT Id,N'MAIN',@LegalName,COALESCE(NULLIF(Country,N''),N'India') FROM dbo.ClientTenants WHERE Id=@Id;
    SET @LegalEntityId=SCOPE_IDENTITY();
END
ELSE
    UPDATE dbo.LegalEntities SET LegalName=@LegalName, UpdatedAt=SYSUTCDATETIME() WHERE Id=@LegalEntityId;

IF EXISTS(SELECT 1 FROM dbo.TaxRegistrations WHERE ClientTenantId=@Id AND IsDefault=1)
    UPDATE dbo.TaxRegistrations
    SET Gstin=CASE WHEN @IsGstRegistered=1 THEN @Gstin ELSE N'' END,
        RegistrationName=@LegalName, IsGstRegistered=@IsGstRegistered, UpdatedAt=SYSUTCDATETIME()
    WHERE ClientTenantId=@Id AND IsDefault=1;
ELSE
    INSERT dbo.TaxRegistrations(ClientTenantId,LegalEntityId,Gstin,RegistrationName,State,IsGstRegistered,IsDefault)
    SELECT @Id,@LegalEntityId,CASE WHEN @IsGstRegistered=1 THEN @Gstin ELSE N'' END,@LegalName,State,@IsGstRegistered,1
    FROM dbo.ClientTenants WHERE Id=@Id;

IF @SeedDefaultTaxRules=1 AND NOT EXISTS(SELECT 1 FROM dbo.TaxRules WHERE ClientTenantId=@Id)
BEGIN
    INSERT dbo.TaxRules
        (ClientTenantId,Name,GstType,GstPercent,CessPercent,IsDefault,IsActive,Version,EffectiveFrom,ChangeReason)
    VALUES
        (@Id,N'GST 5% Food',N'CGST + SGST',5,0,1,1,1,'20170701',N'System default'),
        (@Id,N'GST 0% Exempt',N'Exempt',0,0,0,1,1,'20170701',N'System default');
END;

UPDATE tf SET IsEnabled=0,UpdatedAt=SYSUTCDATETIME()
FROM dbo.TenantFeatures tf
JOIN dbo.FeatureDefinitions fd ON fd.Code=tf.FeatureCode
WHERE tf.ClientTenantId=@Id AND fd.IsCore=0
  AND tf.FeatureCode NOT IN (SELECT LTRIM(RTRIM(value)) FROM STRING_SPLIT(@EnabledFeatureCodes,','));

MERGE dbo.TenantFeatures AS target
USING
(
    SELECT @Id ClientTenantId, fd.Code FeatureCode
    FROM dbo.FeatureDefinitions fd
    WHERE fd.IsCore=1
       OR fd.Code IN (SELECT LTRIM(RTRIM(value)) FROM STRING_SPLIT(@EnabledFeatureCodes,','))
) source
ON target.ClientTenantId=source.ClientTenantId AND target.FeatureCode=source.FeatureCode
WHEN MATCHED THEN UPDATE SET IsEnabled=1,UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(ClientTenantId,FeatureCode,IsEnabled) VALUES(source.ClientTenantId,source.FeatureCode,1);

IF NOT EXISTS(SELECT 1 FROM dbo.TenantSubscriptions WHERE ClientTenantId=@Id AND Status IN(N'Trial',N'Active'))
    INSERT dbo.TenantSubscriptions(ClientTenantId,PlanCode,Status,StartsAt,EndsAt)
    VALUES(@Id,N'TRIAL',N'Trial',SYSUTCDATETIME(),DATEADD(day,30,SYSUTCDATETIME()));

MERGE dbo.TenantProvisioningSteps AS target
USING (VALUES
    (@Id,N'IDENTITY',N'Completed'),(@Id,N'GST',N'Completed'),(@Id,N'OWNER',N'Completed'),
    (@Id,N'OUTLET',N'Pending'),(@Id,N'SERIES',N'Pending'),(@Id,N'CATALOG',N'Pending'),(@Id,N'READY',N'Pending')
) source(ClientTenantId,StepCode,Status)
ON target.ClientTenantId=source.ClientTenantId AND target.StepCode=source.StepCode
WHEN MATCHED AND target.Status<>N'Completed' AND source.Status=N'Completed'
    THEN UPDATE SET Status=N'Completed',CompletedAt=SYSUTCDATETIME(),UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt)
    VALUES(source.ClientTenantId,source.StepCode,source.Status,CASE WHEN source.Status=N'Completed' THEN SYSUTCDATETIME() ELSE NULL END);

UPDATE dbo.ClientTenants
SET TrialEndsAt=COALESCE(TrialEndsAt,DATEADD(day,30,SYSUTCDATETIME()))
WHERE Id=@Id;

EXEC dbo.usp_TenantProvisioning_Refresh @Id;";
                // The id comes from the procedure's result row, so a new client's generated id is
                // used rather than request.Id.
                Add(taxCommand, "@Id", client.Id);
                Add(taxCommand, "@IsGstRegistered", request.IsGstRegistered);
                // When the client is GST registered, the GSTIN is stored trimmed and upper-cased;
                // otherwise an empty string is sent. The DTO below gets the same value.
                Add(taxCommand, "@Gstin", request.IsGstRegistered ? request.Gstin.Trim().ToUpperInvariant() : string.Empty);
                // An empty LegalName falls back to the trimmed client name.
                Add(taxCommand, "@LegalName", string.IsNullOrWhiteSpace(request.LegalName) ? request.Name.Trim() : request.LegalName.Trim());
                // HSN enforcement is forced off whenever the client is not GST registered.
                Add(taxCommand, "@RequireHsnForGstBilling", request.IsGstRegistered && request.RequireHsnForGstBilling);
                Add(taxCommand, "@BusinessProfileCode", request.BusinessProfileCode);
                Add(taxCommand, "@PreferredPosExperience", request.PreferredPosExperience);
                Add(taxCommand, "@CanUseFoodPos", request.CanUseFoodPos);
                Add(taxCommand, "@CanUseRetailPos", request.CanUseRetailPos);
                // Codes are joined with commas, then split and trimmed by STRING_SPLIT in SQL.
                // Non-core features missing from the list are disabled, while core features and
                // listed codes are enabled or inserted. With an empty list, only core features
                // stay enabled.
                Add(taxCommand, "@EnabledFeatureCodes", string.Join(',', request.EnabledFeatureCodes));
                // Default tax rules are seeded only for a new client (request Id of 0), and only
                // if the tenant has no TaxRules rows yet.
                Add(taxCommand, "@SeedDefaultTaxRules", request.Id == 0);
                await taxCommand.ExecuteNonQueryAsync(cancellationToken);
                // The commit happens only after both commands succeed. The provisioning MERGE in
                // the batch only ever moves steps to Completed and never back to Pending.
                await transaction.CommitAsync(cancellationToken);
                // The DTO was read before the batch ran, so these fields are overwritten from the
                // request to match what the batch wrote.
                client.IsGstRegistered = request.IsGstRegistered;
                client.Gstin = request.IsGstRegistered ? request.Gstin.Trim().ToUpperInvariant() : string.Empty;
                // The fallback uses the name returned by the procedure, whereas the batch used the
                // trimmed request name.
                client.LegalName = string.IsNullOrWhiteSpace(request.LegalName)
                    ? client.Name
                    : request.LegalName.Trim();
                client.RequireHsnForGstBilling = request.IsGstRegistered && request.RequireHsnForGstBilling;
                client.BusinessProfileCode = request.BusinessProfileCode;
                client.PreferredPosExperience = request.PreferredPosExperience;
                client.CanUseFoodPos = request.CanUseFoodPos;
                client.CanUseRetailPos = request.CanUseRetailPos;
                client.EnabledFeatureCodes = request.EnabledFeatureCodes;
                return client;
            }
        }
        catch (SqlException ex) when (ex.Number is 2601 or 2627)
        {
            // SQL Server numbers 2601 and 2627 are duplicate-key errors on a unique index or
            // constraint. The exception leaves the using block, so the uncommitted transaction is
            // rolled back. The message text is then matched, first for the client-code index and
            // then for any username key; anything else gets the generic message.
            if (ex.Message.Contains("UX_ClientTenants_Code", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("This client code already exists. Open the existing client from the list to edit it, or choose a new code.");
            }

            if (ex.Message.Contains("UserName", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("This Owner Admin username is already linked to another client. Use a different username or edit that client instead.");
            }

            throw new InvalidOperationException("This client could not be saved because one of the login or code values already exists.");
        }
    }
}

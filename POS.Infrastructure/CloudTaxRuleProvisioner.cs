/*
 * Adds two default tax rules to each tenant that has none, all in one serializable transaction. A
 * single SQL batch checks that operation capture is active, takes an exclusive application lock
 * and raises the session to super-admin. It then inserts and verifies the defaults, restores the
 * session context and returns three counts. The C# side commits only when that row shows no tenant
 * left without rules; any exception rolls the transaction back.
 */
using Microsoft.Data.SqlClient;

namespace POS.Infrastructure;

/// <summary>Durably seeds default Cloud tax-rule rows for tenants that have none, while the operation feed is capturing.</summary>
public static class CloudTaxRuleProvisioner
{
    /// <summary>
    /// The sp_getapplock resource name. Every concurrent run must use the same string, or two runs
    /// would not block each other.
    /// </summary>
    private const string ProvisioningLock = "GaldaNo.CloudTaxRuleProvisioning.v1";

    public static async Task<CloudTaxRuleProvisioningResult> ProvisionMissingDefaultsAsync(
        string connectionString, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("A Cloud SQL Server connection string is required.", nameof(connectionString));

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        // Serializable isolation together with the HOLDLOCK hints stops new tenants or rules from
        // appearing between selection and verification.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            // The 120-second timeout covers the 30-second app-lock wait plus the inserts.
            await using var command = new SqlCommand(Sql, connection, transaction) { CommandTimeout = 120 };
            command.Parameters.AddWithValue("@lockResource", ProvisioningLock);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // With SET NOCOUNT ON, the counts SELECT is the batch's only result set. An empty
            // result means verification never reached it.
            if (!await reader.ReadAsync(cancellationToken))
                throw new InvalidOperationException("Cloud tax-rule provisioning returned no verification result.");
            var result = new CloudTaxRuleProvisioningResult(
                reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2));
            // The reader must be closed before commit, because SqlClient refuses to commit while a
            // data reader is open on the connection.
            await reader.DisposeAsync();
            // This repeats the batch's own remaining-tenant check before the commit is made.
            if (result.RemainingTenantCount != 0)
                throw new InvalidOperationException(
                    $"Cloud tax-rule provisioning left {result.RemainingTenantCount} tenant(s) without a tax rule.");
            await transaction.CommitAsync(cancellationToken);
            return result;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when cancellation caused the
            // failure.
            try { await transaction.RollbackAsync(CancellationToken.None); }
            catch { /* Preserve the original provisioning or verification failure. */ }
            throw;
        }
    }

    private const string Sql = """
SET NOCOUNT ON;
SET XACT_ABORT ON;

IF OBJECT_ID(N'cloud_sync.State', N'U') IS NULL
    THROW 51240, 'Cloud tax-rule provisioning requires the Cloud operation-feed schema.', 1;

IF NOT EXISTS
(
    SELECT 1
    FROM cloud_sync.State WITH (UPDLOCK, HOLDLOCK)
    WHERE Id=1 AND CaptureEnabled=1 AND MaintenanceMode=0
)
    THROW 51241, 'Cloud tax-rule provisioning requires active operation capture. Run the privileged Cloud feed activation first.', 1;

DECLARE @lockResult int;
EXEC @lockResult=sys.sp_getapplock
    @Resource=@lockResource,
    @LockMode=N'Exclusive',
    @LockOwner=N'Transaction',
    @LockTimeout=30000;
IF @lockResult < 0
    THROW 51242, 'Cloud tax-rule provisioning could not acquire its deployment lock.', 1;

DECLARE @previousAdmin sql_variant=SESSION_CONTEXT(N'IsSuperAdmin');
DECLARE @previousTenant sql_variant=SESSION_CONTEXT(N'ClientTenantId');

BEGIN TRY
    EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;
    EXEC sys.sp_set_session_context @key=N'ClientTenantId', @value=NULL;

    DECLARE @targets TABLE
    (
        ClientTenantId int NOT NULL PRIMARY KEY
    );

    INSERT @targets(ClientTenantId)
    SELECT tenant.Id
    FROM dbo.ClientTenants tenant WITH (UPDLOCK, HOLDLOCK)
    WHERE NOT EXISTS
    (
        SELECT 1
        FROM dbo.TaxRules taxRule WITH (UPDLOCK, HOLDLOCK, INDEX(IX_TaxRules_ClientTenantId_IsActive))
        WHERE taxRule.ClientTenantId=tenant.Id
    );

    DECLARE @targetTenantCount int=@@ROWCOUNT;

    INSERT dbo.TaxRules
        (ClientTenantId,Name,GstType,GstPercent,CessPercent,IsDefault,IsActive,Version,EffectiveFrom,ChangeReason)
    SELECT target.ClientTenantId, defaults.Name, defaults.GstType, defaults.GstPercent,
           defaults.CessPercent, defaults.IsDefault, CONVERT(bit,1), 1, CONVERT(date,'20170701'),
           N'System default'
    FROM @targets target
    CROSS APPLY
    (
        VALUES
            (N'GST 5% Food', N'CGST + SGST', CONVERT(decimal(9,2),5), CONVERT(decimal(9,2),0), CONVERT(bit,1)),
            (N'GST 0% Exempt', N'Exempt', CONVERT(decimal(9,2),0), CONVERT(decimal(9,2),0), CONVERT(bit,0))
    ) defaults(Name,GstType,GstPercent,CessPercent,IsDefault);

    DECLARE @insertedRuleCount int=@@ROWCOUNT;

    IF @insertedRuleCount <> @targetTenantCount * 2
        THROW 51243, 'Cloud tax-rule provisioning did not insert exactly two defaults for every empty tenant.', 1;

    IF EXISTS
    (
        SELECT target.ClientTenantId
        FROM @targets target
        LEFT JOIN dbo.TaxRules taxRule ON taxRule.ClientTenantId=target.ClientTenantId
        GROUP BY target.ClientTenantId
        HAVING COUNT_BIG(taxRule.Id) <> 2
            OR SUM(CASE WHEN taxRule.Name=N'GST 5% Food' AND taxRule.GstType=N'CGST + SGST'
                              AND taxRule.GstPercent=5 AND taxRule.CessPercent=0 AND taxRule.IsDefault=1
                              AND taxRule.IsActive=1 AND taxRule.Version=1 AND taxRule.EffectiveFrom='20170701'
                              AND taxRule.ChangeReason=N'System default' THEN 1 ELSE 0 END) <> 1
            OR SUM(CASE WHEN taxRule.Name=N'GST 0% Exempt' AND taxRule.GstType=N'Exempt'
                              AND taxRule.GstPercent=0 AND taxRule.CessPercent=0 AND taxRule.IsDefault=0
                              AND taxRule.IsActive=1 AND taxRule.Version=1 AND taxRule.EffectiveFrom='20170701'
                              AND taxRule.ChangeReason=N'System default' THEN 1 ELSE 0 END) <> 1
    )
        THROW 51244, 'Cloud tax-rule provisioning verification failed; no partial result was committed.', 1;

    DECLARE @remainingTenantCount int=
    (
        SELECT COUNT(*)
        FROM dbo.ClientTenants tenant WITH (HOLDLOCK)
        WHERE NOT EXISTS
        (
            SELECT 1
            FROM dbo.TaxRules taxRule WITH (HOLDLOCK, INDEX(IX_TaxRules_ClientTenantId_IsActive))
            WHERE taxRule.ClientTenantId=tenant.Id
        )
    );

    IF @remainingTenantCount <> 0
        THROW 51245, 'Cloud tax-rule provisioning verification found a tenant with no tax rules.', 1;

    EXEC sys.sp_set_session_context @key=N'ClientTenantId', @value=@previousTenant;
    EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=@previousAdmin;

    SELECT @targetTenantCount TargetTenantCount,
           @insertedRuleCount InsertedRuleCount,
           @remainingTenantCount RemainingTenantCount;
END TRY
BEGIN CATCH
    EXEC sys.sp_set_session_context @key=N'ClientTenantId', @value=@previousTenant;
    EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=@previousAdmin;
    THROW;
END CATCH;
""";
}

/// <summary>
/// The field order follows the SELECT column order, which the reader reads by ordinals 0, 1 and 2.
/// </summary>
public sealed record CloudTaxRuleProvisioningResult(
    int TargetTenantCount, int InsertedRuleCount, int RemainingTenantCount);

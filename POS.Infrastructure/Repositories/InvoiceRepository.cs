/*
 * Provides SQL Server data access for invoices through one EF Core context. Invoice reads go
 * through a tenant filter and load the outlet, customer, items with product, category and variant,
 * payments and receivable allocations. Invoice numbers come from a stored procedure, and offline
 * numbers move the outlet's series counter past them. Application locks are owned by the current
 * transaction, so callers begin a transaction on this context before locking. The number methods
 * reuse the context's connection and join its active transaction if there is one.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using System.Data.Common;
using System.Linq;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Repositories;

public class InvoiceRepository : IInvoiceRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public InvoiceRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Non-super-admin users with a tenant id see only their tenant's invoices. Super admins, and
    /// users whose tenant id is null, see all of them. For example, a regular user of tenant 7 sees
    /// only rows with ClientTenantId 7.
    /// </summary>
    private IQueryable<Invoice> ScopedInvoices()
        => !_currentUser.IsSuperAdmin && _currentUser.ClientTenantId is { } tenant
            ? _dbContext.Invoices.Where(x => x.ClientTenantId == tenant)
            : _dbContext.Invoices;

    /// <summary>
    /// Items is included twice so that both branches load: Product then Category, and
    /// ProductVariant. Results are ordered newest first by InvoiceDate.
    /// </summary>
    public Task<List<Invoice>> GetAllAsync(CancellationToken cancellationToken = default)
        => ScopedInvoices().Include(x => x.Outlet).Include(x => x.Customer).Include(x => x.OriginalInvoice).Include(x => x.Items).ThenInclude(x => x.Product).ThenInclude(x => x!.Category)
            .Include(x => x.Items).ThenInclude(x => x.ProductVariant).Include(x => x.Payments).Include(x => x.ReceivableAllocations).OrderByDescending(x => x.InvoiceDate).ToListAsync(cancellationToken);

    /// <summary>
    /// Loads only items, payments and allocations, with no product data and no ordering. The result
    /// is empty when the original has no returns.
    /// </summary>
    public Task<List<Invoice>> GetReturnsForOriginalInvoiceAsync(int originalInvoiceId, CancellationToken cancellationToken = default)
        => ScopedInvoices().Include(x => x.Items).Include(x => x.Payments).Include(x => x.ReceivableAllocations)
            .Where(x => x.IsSalesReturn && x.OriginalInvoiceId == originalInvoiceId).ToListAsync(cancellationToken);

    /// <summary>
    /// Both bounds are inclusive and are compared directly with InvoiceDate. A range from 00:00 to
    /// 23:59:59 therefore includes invoices stamped exactly at either end.
    /// </summary>
    public Task<List<Invoice>> GetByOutletPeriodAsync(int outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
        => ScopedInvoices()
            .Include(x => x.Outlet).Include(x => x.Customer)
            .Include(x => x.Items).ThenInclude(x => x.Product).ThenInclude(x => x!.Category)
            .Include(x => x.Items).ThenInclude(x => x.ProductVariant)
            .Include(x => x.Payments).Include(x => x.ReceivableAllocations)
            .Where(x => x.OutletId == outletId && x.InvoiceDate >= fromUtc && x.InvoiceDate <= toUtc)
            .OrderByDescending(x => x.InvoiceDate)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Returns null both when the id does not exist and when the invoice belongs to another tenant.
    /// </summary>
    public Task<Invoice?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        => ScopedInvoices().Include(x => x.Outlet).Include(x => x.Customer).Include(x => x.OriginalInvoice).Include(x => x.Items).ThenInclude(x => x.Product).ThenInclude(x => x!.Category)
            .Include(x => x.Items).ThenInclude(x => x.ProductVariant).Include(x => x.Payments).Include(x => x.ReceivableAllocations).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task<Invoice?> GetBySourceOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default)
        => ScopedInvoices().Include(x => x.Outlet).Include(x => x.Customer).Include(x => x.OriginalInvoice).Include(x => x.Items).ThenInclude(x => x.Product).ThenInclude(x => x!.Category)
            .Include(x => x.Items).ThenInclude(x => x.ProductVariant).Include(x => x.Payments).Include(x => x.ReceivableAllocations)
            .FirstOrDefaultAsync(x => x.SourceOperationId == operationId, cancellationToken);

    public async Task<Invoice?> GetByClientCommandIdAsync(Guid commandId, CancellationToken cancellationToken = default)
    {
        // The raw SQL carries a READCOMMITTED table hint, and EF composes the tenant condition on
        // top of it. Only the id is projected, and SingleOrDefault throws if two rows share the
        // command id.
        var id = await _dbContext.Invoices
            .FromSqlInterpolated($"SELECT * FROM dbo.Invoices WITH (READCOMMITTED) WHERE ClientCommandId={commandId}")
            .Where(x => !_currentUser.IsSuperAdmin && _currentUser.ClientTenantId != null ? x.ClientTenantId == _currentUser.ClientTenantId : true)
            .Select(x => (int?)x.Id).SingleOrDefaultAsync(cancellationToken);
        // The full graph is reloaded through GetByIdAsync, which applies the tenant filter again.
        return id is null ? null : await GetByIdAsync(id.Value, cancellationToken);
    }

    public Task LockClientCommandAsync(Guid commandId, CancellationToken cancellationToken = default)
    {
        // Because the lock owner is the transaction, the lock is released at commit or rollback,
        // so a transaction must already be open.
        if (_dbContext.Database.CurrentTransaction is null) throw new InvalidOperationException("A command lock requires a transaction.");
        // Formatting with N gives 32 hex digits without hyphens, so a given command id always maps
        // to the same lock name.
        var resource = $"GaldaNo.ClientCommand:{commandId:N}";
        // Waits up to 15 seconds. A negative result, such as a timeout, raises error 51000, so a
        // concurrent attempt with the same command id fails and the caller is asked to retry.
        return _dbContext.Database.ExecuteSqlInterpolatedAsync($"""
DECLARE @Result int;
EXEC @Result=sys.sp_getapplock @Resource={resource},@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000;
IF @Result<0 THROW 51000,'The previous attempt is still processing. Retry the same request.',1;
""", cancellationToken);
    }

    /// <summary>
    /// Looks up the outlet by id only, without the tenant filter or any includes.
    /// </summary>
    public Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default) => _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == outletId, cancellationToken);
    /// <summary>
    /// The lock name combines the invoice's tenant and id; tenant 3 with invoice 42 gives
    /// FIN-AR-3-42. A missing invoice or a null tenant throws 51000 before any lock is taken. The
    /// lock waits up to 10 seconds and, being transaction-owned, needs an active transaction.
    /// </summary>
    public Task LockCollectionAsync(int invoiceId, CancellationToken cancellationToken = default) => _dbContext.Database.ExecuteSqlInterpolatedAsync($"""
DECLARE @tenant int=(SELECT ClientTenantId FROM dbo.Invoices WITH(READCOMMITTED) WHERE Id={invoiceId}),@result int,@resource nvarchar(255);
IF @tenant IS NULL THROW 51000,'Invoice scope was not found.',1;
SET @resource=CONCAT(N'FIN-AR-',@tenant,N'-',{invoiceId});
EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
IF @result<0 THROW 51000,'The invoice is busy. Retry the collection.',1;
""", cancellationToken);
    /// <summary>
    /// The column is aliased Value because SqlQuery over a scalar type maps that column name. An
    /// invoice with no allocations yields 0.00.
    /// </summary>
    public Task<decimal> GetAllocatedReceivableAsync(int invoiceId, CancellationToken cancellationToken = default) => _dbContext.Database.SqlQuery<decimal>($"SELECT CONVERT(decimal(18,2),COALESCE(SUM(Amount),0)) AS Value FROM dbo.ReceivableAllocations WHERE InvoiceId={invoiceId}").SingleAsync(cancellationToken);

    /// <summary>
    /// The next value is the highest Id plus one, and nothing is reserved. A highest Id of 120
    /// gives 121, and an empty table gives 1.
    /// </summary>
    public async Task<int> GetNextSequenceAsync(CancellationToken cancellationToken = default)
    {
        var max = await _dbContext.Invoices.MaxAsync(x => (int?)x.Id, cancellationToken) ?? 0;
        return max + 1;
    }

    /// <summary>
    /// Returns the next invoice number for the specified outlet from the
    /// dbo.usp_OwnerAdmin_GetNextSeriesNumber stored procedure, within the current transaction when one is active.
    /// </summary>
    public async Task<string> GetNextInvoiceNumberAsync(int outletId, int? clientTenantId, CancellationToken cancellationToken = default)
    {
        // Using the context's own connection keeps the procedure in the same session as EF's
        // pending transaction.
        var connection = _dbContext.Database.GetDbConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        // SqlClient requires the pending local transaction to be set on the command. When none is
        // active this stays null and the call runs in autocommit.
        command.Transaction = _dbContext.Database.CurrentTransaction?.GetDbTransaction();
        command.CommandText = "dbo.usp_OwnerAdmin_GetNextSeriesNumber";
        command.CommandType = System.Data.CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@OutletId", outletId));
        command.Parameters.Add(new SqlParameter("@SeriesType", "Invoice"));
        // A null tenant is passed as DBNull.
        command.Parameters.Add(new SqlParameter("@ClientTenantId", (object?)clientTenantId ?? DBNull.Value));

        object? result;
        try
        {
            // Returns the first column of the first row that the procedure produces.
            result = await command.ExecuteScalarAsync(cancellationToken);
        }
        catch (SqlException ex) when (ex.Number == 51002)
        {
            // Outlet was not found or not accessible for the current tenant scope.
            throw new BusinessRuleException(
                "Selected outlet was not found or is not available for your account.",
                "Invoice number unavailable");
        }
        catch (SqlException ex) when (ex.Number is 51003 or 51004 or 51005)
        {
            // Errors 51003 to 51005 all mean the series is missing or unusable for this outlet, so
            // they share one message. Any other SqlException propagates unchanged.
            throw new BusinessRuleException(
                "Invoice series is not configured for this outlet. Configure it in Finance > Invoice Series before billing.",
                "Invoice series required");
        }
        catch (SqlException ex) when (ex.Number == 51007)
        {
            throw new BusinessRuleException(
                "Invoice number has exceeded the configured padding for this outlet. Increase invoice padding or reset the next invoice number in Finance > Invoice Series.",
                "Invoice padding exceeded");
        }
        catch (SqlException ex) when (ex.Number == 51008)
        {
            throw new BusinessRuleException(
                "Generated invoice number is too long. Shorten the prefix or reduce padding in Finance > Invoice Series.",
                "Invoice series too long");
        }

        // A null result throws. A DBNull result would instead become an empty string, because
        // DBNull.ToString returns one.
        return result?.ToString() ?? throw new InvalidOperationException("Invoice number could not be generated.");
    }

    public async Task RegisterReplayedInvoiceNumberAsync(int outletId, int? clientTenantId, string invoiceNumber, CancellationToken cancellationToken = default)
    {
        // A null number becomes empty, which then fails the suffix match and throws below.
        var normalizedInvoiceNumber = invoiceNumber?.Trim() ?? string.Empty;
        // Takes the trailing run of digits, so "X-00042" gives 42. A suffix of 0, or one too large
        // for long, is rejected.
        var suffixMatch = System.Text.RegularExpressions.Regex.Match(normalizedInvoiceNumber, @"(?<number>\d+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!suffixMatch.Success || !long.TryParse(suffixMatch.Groups["number"].Value, out var usedNumber) || usedNumber < 1)
        {
            throw new BusinessRuleException("The offline invoice number is not compatible with this outlet's configured series.", "Offline invoice number invalid");
        }

        var connection = _dbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The batch begins its own transaction, which nests inside the outer one when that exists.
        // A ROLLBACK in the batch then undoes the whole outer transaction.
        command.Transaction = _dbContext.Database.CurrentTransaction?.GetDbTransaction();
        // Keep the generated number inside the configured series prefix and move the counter past it.
        command.CommandText = """
SET XACT_ABORT ON;
SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
BEGIN TRANSACTION;
DECLARE @Prefix nvarchar(24), @ConfiguredTenantId int;
SELECT @Prefix=InvoicePrefix, @ConfiguredTenantId=ClientTenantId
FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK)
WHERE OutletId=@OutletId AND IsActive=1;
IF @Prefix IS NULL BEGIN ROLLBACK; THROW 51003, 'Invoice series is not configured.', 1; END;
IF @ClientTenantId IS NOT NULL AND @ConfiguredTenantId<>@ClientTenantId BEGIN ROLLBACK; THROW 51004, 'Invoice series tenant mismatch.', 1; END;
IF LEFT(@InvoiceNumber,LEN(@Prefix))<>@Prefix BEGIN ROLLBACK; THROW 51009, 'Offline invoice prefix does not match.', 1; END;
UPDATE dbo.InvoiceSeriesSettings
SET NextInvoiceNumber=CASE WHEN NextInvoiceNumber<=@UsedNumber THEN @UsedNumber+1 ELSE NextInvoiceNumber END,
    UpdatedAt=SYSUTCDATETIME()
WHERE OutletId=@OutletId AND IsActive=1;
COMMIT;
""";
        // UPDLOCK and HOLDLOCK keep the series row locked until commit, so concurrent replays run
        // one after another. The counter only moves forward: next 40 with used 42 becomes 43,
        // while next 50 with used 42 stays 50. The tenant check is skipped when @ClientTenantId is
        // null.
        command.Parameters.Add(new SqlParameter("@OutletId", outletId));
        command.Parameters.Add(new SqlParameter("@ClientTenantId", (object?)clientTenantId ?? DBNull.Value));
        command.Parameters.Add(new SqlParameter("@InvoiceNumber", normalizedInvoiceNumber));
        command.Parameters.Add(new SqlParameter("@UsedNumber", usedNumber));
        // Series, tenant and prefix errors keep the SQL message as a business error, and other
        // SqlExceptions propagate.
        try { await command.ExecuteNonQueryAsync(cancellationToken); }
        catch (SqlException ex) when (ex.Number is 51003 or 51004 or 51009)
        { throw new BusinessRuleException(ex.Message, "Offline invoice series mismatch"); }
    }

    /// <summary>
    /// Only starts tracking the invoice; nothing is written until SaveChanges is called on the
    /// shared context.
    /// </summary>
    public Task AddAsync(Invoice invoice, CancellationToken cancellationToken = default)
        => _dbContext.Invoices.AddAsync(invoice, cancellationToken).AsTask();

    /// <summary>
    /// Marks the invoice and the entities reachable from it for update, or for insert when their
    /// keys are unset.
    /// </summary>
    public void Update(Invoice invoice) => _dbContext.Invoices.Update(invoice);
}

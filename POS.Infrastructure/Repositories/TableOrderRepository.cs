/*
 * Reads and changes dining tables and table orders through EF Core. Reads and QR status updates
 * start from ScopedTables or ScopedOrders, which limit a non-super-admin with a tenant to that
 * tenant's outlets. Order lookups build on Detailed, which loads each order's table and its items
 * with product and variant. OpenBillable then picks the order a table is billed on. QR transitions
 * run as single conditional UPDATEs and report whether exactly one row changed. The two KOT
 * methods skip the scoping and pass the tenant id to SQL themselves; both run in EF's current
 * transaction when there is one.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Infrastructure.Repositories;

public class TableOrderRepository : ITableOrderRepository
{
    /// <summary>
    /// These strings are compared with the stored OrderSource and ExternalOrderStatus values, so
    /// they must match the database text exactly, including the space in "Food Ready".
    /// </summary>
    private const string QrOrderSource = "QR";
    private const string QrStatusNew = "New";
    private const string QrStatusAccepted = "Accepted";
    private const string QrStatusRejected = "Rejected";
    private const string QrStatusFoodReady = "Food Ready";

    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public TableOrderRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Tables belong to outlets, so a non-super-admin with a tenant sees the tables of that
    /// tenant's outlets only.
    /// </summary>
    private IQueryable<DiningTable> ScopedTables() => _currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.DiningTables.Where(x => x.Outlet!.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.DiningTables;

    /// <summary>
    /// Orders have no tenant filter of their own here; the tenant is reached through the order's
    /// table and that table's outlet.
    /// </summary>
    private IQueryable<TableOrder> ScopedOrders() => _currentUser is { IsSuperAdmin: false, ClientTenantId: not null } ? _dbContext.TableOrders.Where(x => x.DiningTable!.Outlet!.ClientTenantId == _currentUser.ClientTenantId) : _dbContext.TableOrders;

    /// <summary>
    /// Items is included twice so that both Product and ProductVariant load on the same Items
    /// collection. Callers add AsSplitQuery so each collection loads in its own SQL statement.
    /// </summary>
    private IQueryable<TableOrder> Detailed() => ScopedOrders()
        .Include(x => x.DiningTable)
        .Include(x => x.Items).ThenInclude(x => x.Product)
        .Include(x => x.Items).ThenInclude(x => x.ProductVariant);

    /// <summary>
    /// An open order that is not a QR order still waiting for the counter; POS orders come first,
    /// then the oldest.
    /// </summary>
    private static IQueryable<TableOrder> OpenBillable(IQueryable<TableOrder> orders) => orders
        .Where(x => x.ClosedAt == null && !(x.OrderSource == QrOrderSource && x.ExternalOrderStatus == QrStatusNew))
        .OrderBy(x => x.OrderSource == "POS" ? 0 : 1)
        .ThenBy(x => x.StartedAt);

    /// <summary>
    /// Only open orders are loaded for each table. Both include chains repeat the same ClosedAt
    /// filter because EF Core requires every filtered include of one navigation to use an identical
    /// filter. Inactive tables are left out.
    /// </summary>
    public Task<List<DiningTable>> GetTablesAsync(CancellationToken cancellationToken = default)
        => ScopedTables()
            .Include(x => x.Orders.Where(o => o.ClosedAt == null)).ThenInclude(o => o.Items).ThenInclude(i => i.Product)
            .Include(x => x.Orders.Where(o => o.ClosedAt == null)).ThenInclude(o => o.Items).ThenInclude(i => i.ProductVariant)
            .Where(x => x.IsActive)
            .OrderBy(x => x.OutletId).ThenBy(x => x.Section).ThenBy(x => x.Code)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

    /// <summary>
    /// QR orders, newest first, optionally only those in one external status.
    /// </summary>
    public Task<List<TableOrder>> GetExternalOrdersAsync(string status, int take, CancellationToken cancellationToken = default)
        => Detailed().AsNoTracking().AsSplitQuery()
            .Where(x => x.OrderSource == QrOrderSource && (status == "" || x.ExternalOrderStatus == status))
            .OrderByDescending(x => x.StartedAt)
            .Take(take)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Table codes can repeat across outlets. With no outletId, the active table with the lowest Id
    /// among those in scope wins.
    /// </summary>
    public Task<DiningTable?> GetTableByCodeAsync(string code, int? outletId = null, CancellationToken cancellationToken = default)
        => ScopedTables()
            .Where(x => x.Code == code && x.IsActive && (outletId == null || x.OutletId == outletId))
            .OrderBy(x => x.Id)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// With no outletId the code is matched across every outlet in scope. The ranking comes from
    /// OpenBillable: an open QR order already Accepted at 10:00 loses to a POS order started at
    /// 10:05, because POS orders rank first.
    /// </summary>
    public Task<TableOrder?> GetActiveOrderAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default)
        => OpenBillable(Detailed().Where(x => x.DiningTable!.Code == tableCode && (outletId == null || x.DiningTable.OutletId == outletId)))
            .AsSplitQuery()
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// This applies no status filter, so closed and rejected orders are returned as well.
    /// </summary>
    public Task<TableOrder?> GetOrderByIdAsync(int orderId, CancellationToken cancellationToken = default)
        => Detailed().AsSplitQuery().FirstOrDefaultAsync(x => x.Id == orderId, cancellationToken);

    /// <summary>
    /// Returns the oldest QR order on the table that is still New and open. There is no outlet
    /// filter, so the table code alone decides the match.
    /// </summary>
    public Task<TableOrder?> GetPendingExternalOrderByTableCodeAsync(string tableCode, CancellationToken cancellationToken = default)
        => Detailed().AsSplitQuery()
            .Where(x => x.DiningTable!.Code == tableCode && x.ClosedAt == null && x.OrderSource == QrOrderSource && x.ExternalOrderStatus == QrStatusNew)
            .OrderBy(x => x.StartedAt)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// The source order is excluded so it is never merged into itself. The target is chosen by the
    /// same POS-first, oldest-first ranking as the active order.
    /// </summary>
    public Task<TableOrder?> GetMergeTargetOrderAsync(int diningTableId, int sourceOrderId, CancellationToken cancellationToken = default)
        => OpenBillable(Detailed().Where(x => x.DiningTableId == diningTableId && x.Id != sourceOrderId))
            .AsSplitQuery()
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Counts any open order, including QR orders still New, which OpenBillable leaves out.
    /// </summary>
    public Task<bool> HasActiveOrderForTableAsync(int diningTableId, CancellationToken cancellationToken = default)
        => ScopedOrders().AnyAsync(x => x.DiningTableId == diningTableId && x.ClosedAt == null, cancellationToken);

    /// <summary>
    /// Each transition is one conditional UPDATE, so of two counters acting on the same order only
    /// the first one changes a row.
    /// </summary>
    public async Task<bool> TryAcceptExternalOrderAsync(int orderId, DateTime acceptedAt, CancellationToken cancellationToken = default)
        => await ScopedOrders()
            .Where(x => x.Id == orderId && x.ClosedAt == null && x.OrderSource == QrOrderSource && x.ExternalOrderStatus == QrStatusNew)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.ExternalOrderStatus, QrStatusAccepted)
                .SetProperty(x => x.AcceptedAt, acceptedAt)
                .SetProperty(x => x.UpdatedAt, acceptedAt), cancellationToken) == 1;

    /// <summary>
    /// A rejected order is closed in the same statement, so the table's remaining open orders can
    /// be counted straight after.
    /// </summary>
    public async Task<bool> TryRejectExternalOrderAsync(int orderId, DateTime rejectedAt, CancellationToken cancellationToken = default)
        => await ScopedOrders()
            .Where(x => x.Id == orderId && x.ClosedAt == null && x.OrderSource == QrOrderSource && x.ExternalOrderStatus == QrStatusNew)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.ExternalOrderStatus, QrStatusRejected)
                .SetProperty(x => x.RejectedAt, rejectedAt)
                .SetProperty(x => x.ClosedAt, rejectedAt)
                .SetProperty(x => x.UpdatedAt, rejectedAt), cancellationToken) == 1;

    /// <summary>
    /// Only an Accepted order that has no RejectedAt moves to Food Ready. A second call finds the
    /// status already changed, updates nothing and returns false.
    /// </summary>
    public async Task<bool> TryMarkExternalOrderFoodReadyAsync(int orderId, DateTime readyAt, CancellationToken cancellationToken = default)
        => await ScopedOrders()
            .Where(x => x.Id == orderId && x.OrderSource == QrOrderSource && x.ExternalOrderStatus == QrStatusAccepted && x.RejectedAt == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.ExternalOrderStatus, QrStatusFoodReady)
                .SetProperty(x => x.UpdatedAt, readyAt), cancellationToken) == 1;

    /// <summary>
    /// Issued by dbo.usp_OwnerAdmin_GetNextSeriesNumber from the outlet's KOT series, inside the
    /// current transaction when one is active.
    /// </summary>
    public async Task<string> GetNextKotNumberAsync(int outletId, int? clientTenantId, CancellationToken cancellationToken = default)
    {
        // The connection belongs to the DbContext. It is opened here only when EF has not already
        // opened it.
        var connection = _dbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Without this, SqlClient refuses to run a command on a connection that holds a pending
        // local transaction. With it, the series increment commits or rolls back together with the
        // surrounding EF work.
        command.Transaction = _dbContext.Database.CurrentTransaction?.GetDbTransaction();
        command.CommandText = "dbo.usp_OwnerAdmin_GetNextSeriesNumber";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@OutletId", outletId));
        command.Parameters.Add(new SqlParameter("@SeriesType", "KOT"));
        // A null tenant id is passed as DBNull so that the parameter reaches the procedure as SQL
        // NULL.
        command.Parameters.Add(new SqlParameter("@ClientTenantId", (object?)clientTenantId ?? DBNull.Value));
        object? result;
        try
        {
            // Known procedure error numbers become a BusinessRuleException with a message and a
            // title for the user. Any other SqlException propagates unchanged.
            result = await command.ExecuteScalarAsync(cancellationToken);
        }
        catch (SqlException ex) when (ex.Number == 51002)
        {
            throw new BusinessRuleException("Selected outlet was not found or is not available for your account.", "KOT number unavailable");
        }
        catch (SqlException ex) when (ex.Number is 51003 or 51004 or 51005)
        {
            throw new BusinessRuleException("KOT series is not configured for this outlet. Configure it in Finance > Invoice Series before taking orders.", "KOT series required");
        }
        catch (SqlException ex) when (ex.Number is 51007 or 51008)
        {
            throw new BusinessRuleException("KOT number no longer fits the configured series. Increase KOT padding or shorten the prefix in Finance > Invoice Series.", "KOT series exhausted");
        }
        // If the procedure returns no value, InvalidOperationException is thrown instead of an
        // empty KOT number.
        return result?.ToString() ?? throw new InvalidOperationException("KOT number could not be generated.");
    }

    /// <summary>
    /// Moves the outlet's KOT counter past the trailing number of a KOT issued offline; the counter
    /// never moves back.
    /// </summary>
    public async Task RegisterReplayedKotNumberAsync(int outletId, int? clientTenantId, string kotNumber, CancellationToken cancellationToken = default)
    {
        // A null number becomes empty. The pattern then fails and the invalid-number
        // BusinessRuleException is raised.
        var normalizedKotNumber = kotNumber?.Trim() ?? string.Empty;
        // Takes the trailing run of digits, for example "KOT-00125" gives 125. Digit runs too long
        // for long, and zero, are rejected the same way as a number with no digits.
        var suffixMatch = System.Text.RegularExpressions.Regex.Match(normalizedKotNumber, @"(?<number>\d+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!suffixMatch.Success || !long.TryParse(suffixMatch.Groups["number"].Value, out var usedNumber) || usedNumber < 1)
            throw new BusinessRuleException("The offline KOT number is not compatible with this outlet's configured series.", "Offline KOT number invalid");

        var connection = _dbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.Transaction = _dbContext.Database.CurrentTransaction?.GetDbTransaction();
        // SERIALIZABLE together with UPDLOCK,HOLDLOCK holds the outlet's active series row until
        // COMMIT, so concurrent registrations wait instead of both reading the same counter. With
        // NextKotNumber at 120 and a used number of 125 the counter becomes 126; with 130 it stays
        // 130. When an EF transaction is active, this BEGIN nests inside it, and a ROLLBACK on a
        // mismatch undoes the outer transaction too.
        command.CommandText = """
SET XACT_ABORT ON;
SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
BEGIN TRANSACTION;
DECLARE @Prefix nvarchar(24), @ConfiguredTenantId int;
SELECT @Prefix=KotPrefix, @ConfiguredTenantId=ClientTenantId
FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK)
WHERE OutletId=@OutletId AND IsActive=1;
IF @Prefix IS NULL BEGIN ROLLBACK; THROW 51003, 'KOT series is not configured.', 1; END;
IF @ClientTenantId IS NOT NULL AND @ConfiguredTenantId<>@ClientTenantId BEGIN ROLLBACK; THROW 51004, 'KOT series tenant mismatch.', 1; END;
IF LEFT(@KotNumber,LEN(@Prefix))<>@Prefix BEGIN ROLLBACK; THROW 51009, 'Offline KOT prefix does not match.', 1; END;
UPDATE dbo.InvoiceSeriesSettings
SET NextKotNumber=CASE WHEN NextKotNumber<=@UsedNumber THEN @UsedNumber+1 ELSE NextKotNumber END,
    UpdatedAt=SYSUTCDATETIME()
WHERE OutletId=@OutletId AND IsActive=1;
COMMIT;
""";
        command.Parameters.Add(new SqlParameter("@OutletId", outletId));
        command.Parameters.Add(new SqlParameter("@ClientTenantId", (object?)clientTenantId ?? DBNull.Value));
        command.Parameters.Add(new SqlParameter("@KotNumber", normalizedKotNumber));
        // The parsed value is a long, so it is sent as bigint for the +1 comparison in the batch.
        command.Parameters.Add(new SqlParameter("@UsedNumber", usedNumber));
        // Only the three errors thrown by the batch are mapped, and the SQL message text becomes
        // the exception message. Other SQL failures propagate unchanged.
        try { await command.ExecuteNonQueryAsync(cancellationToken); }
        catch (SqlException ex) when (ex.Number is 51003 or 51004 or 51009)
        { throw new BusinessRuleException(ex.Message, "Offline KOT series mismatch"); }
    }

    /// <summary>
    /// This only adds the order to the change tracker; no SaveChanges is called here.
    /// </summary>
    public Task AddOrderAsync(TableOrder order, CancellationToken cancellationToken = default)
        => _dbContext.TableOrders.AddAsync(order, cancellationToken).AsTask();
}

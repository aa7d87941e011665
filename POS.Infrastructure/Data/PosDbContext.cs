/*
 * Provides the Entity Framework Core context for the point-of-sale data and acts as the unit of
 * work, exposing the entity sets and explicit transaction control. Every save recomputes outlet
 * inventory balances from newly added stock movements before the rows are written. Saves that add
 * movements run inside a serializable transaction, which is the caller's own or one opened here.
 * Before any balance is read, a SQL Server application lock is taken for each outlet, product and
 * variant involved, so concurrent sales of the same item run one after another. The optional
 * current user exposes tenant-filter values, and a model convention is registered when the model
 * is built.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using POS.Shared.Enums;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Entities;

namespace POS.Infrastructure.Data;

public partial class PosDbContext : DbContext, IUnitOfWork
{
    /// <summary>
    /// Optional, so the context can be built without a user, for example by background or
    /// design-time code. In that case both tenant-filter properties below fall back to their
    /// null-user values.
    /// </summary>
    private readonly ICurrentUserContext? _currentUser;
    /// <summary>
    /// Only its presence is used here: when supplied, even saves that add no stock movements get
    /// their own transaction.
    /// </summary>
    private readonly IOutletHubTransactionBarrier? _outletHubTransactionBarrier;

    public PosDbContext(
        DbContextOptions<PosDbContext> options,
        ICurrentUserContext? currentUser = null,
        IOutletHubTransactionBarrier? outletHubTransactionBarrier = null)
        : base(options)
    {
        _currentUser = currentUser;
        _outletHubTransactionBarrier = outletHubTransactionBarrier;
    }

    /// <summary>
    /// Null when there is no user context or the user has no tenant.
    /// </summary>
    private int? TenantFilterId => _currentUser?.ClientTenantId;

    /// <summary>
    /// True for a super admin or whenever there is no user id, including when no user context was
    /// supplied at all. In that case `_currentUser?.UserId` yields null, so HasValue is false.
    /// </summary>
    private bool TenantFilterBypass =>
        _currentUser?.IsSuperAdmin == true ||
        !(_currentUser?.UserId).HasValue;

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access instead of caching a field, so it always
    /// reflects this context's model.
    /// </summary>
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<BarcodeLabelSettings> BarcodeLabelSettings => Set<BarcodeLabelSettings>();
    public DbSet<InventoryAuditLog> InventoryAuditLogs => Set<InventoryAuditLog>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<ProductVariantName> ProductVariantNames => Set<ProductVariantName>();
    public DbSet<ProductUom> ProductUoms => Set<ProductUom>();
    public DbSet<ProductCompatibilityGroup> ProductCompatibilityGroups => Set<ProductCompatibilityGroup>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();
    public DbSet<ParkedBill> ParkedBills => Set<ParkedBill>();
    public DbSet<ParkedBillItem> ParkedBillItems => Set<ParkedBillItem>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<InventoryBalance> InventoryBalances => Set<InventoryBalance>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<GoodsReceiptNote> GoodsReceiptNotes => Set<GoodsReceiptNote>();
    public DbSet<GoodsReceiptNoteLine> GoodsReceiptNoteLines => Set<GoodsReceiptNoteLine>();
    public DbSet<PurchaseReturn> PurchaseReturns => Set<PurchaseReturn>();
    public DbSet<PurchaseReturnLine> PurchaseReturnLines => Set<PurchaseReturnLine>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<ShiftSession> ShiftSessions => Set<ShiftSession>();
    public DbSet<ShiftReconciliationLine> ShiftReconciliationLines => Set<ShiftReconciliationLine>();
    public DbSet<ShiftCashAuditLog> ShiftCashAuditLogs => Set<ShiftCashAuditLog>();
    public DbSet<OutletShiftTemplate> OutletShiftTemplates => Set<OutletShiftTemplate>();
    public DbSet<EmployeeShiftAssignment> EmployeeShiftAssignments => Set<EmployeeShiftAssignment>();
    public DbSet<EmployeeShiftAssignmentAuditLog> EmployeeShiftAssignmentAuditLogs => Set<EmployeeShiftAssignmentAuditLog>();
    public DbSet<Outlet> Outlets => Set<Outlet>();
    public DbSet<DiningTable> DiningTables => Set<DiningTable>();
    public DbSet<TableOrder> TableOrders => Set<TableOrder>();
    public DbSet<TableOrderItem> TableOrderItems => Set<TableOrderItem>();
    public DbSet<Menu> Menus => Set<Menu>();
    public DbSet<MenuCategory> MenuCategories => Set<MenuCategory>();
    public DbSet<MenuProduct> MenuProducts => Set<MenuProduct>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<PrintRoute> PrintRoutes => Set<PrintRoute>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<PrintBridgeStatus> PrintBridgeStatuses => Set<PrintBridgeStatus>();
    public DbSet<DiscountCoupon> DiscountCoupons => Set<DiscountCoupon>();
    public DbSet<OperatingExpense> OperatingExpenses => Set<OperatingExpense>();
    public DbSet<Jobsheet> Jobsheets => Set<Jobsheet>();
    public DbSet<JobsheetSeriesSettings> JobsheetSeriesSettings => Set<JobsheetSeriesSettings>();
    public DbSet<JobsheetTemplateSettings> JobsheetTemplateSettings => Set<JobsheetTemplateSettings>();
    public DbSet<FinancialAccount> FinancialAccounts => Set<FinancialAccount>();
    public DbSet<FinancialJournal> FinancialJournals => Set<FinancialJournal>();
    public DbSet<FinancialJournalLine> FinancialJournalLines => Set<FinancialJournalLine>();
    public DbSet<DemoRequest> DemoRequests => Set<DemoRequest>();
    public DbSet<DemoRequestActivity> DemoRequestActivities => Set<DemoRequestActivity>();
    public DbSet<GstCompliancePeriod> GstCompliancePeriods => Set<GstCompliancePeriod>();
    public DbSet<GstReconciliationBatch> GstReconciliationBatches => Set<GstReconciliationBatch>();
    public DbSet<GstReconciliationLine> GstReconciliationLines => Set<GstReconciliationLine>();
    public DbSet<CustomOrder> CustomOrders => Set<CustomOrder>();
    public DbSet<CustomOrderLine> CustomOrderLines => Set<CustomOrderLine>();
    public DbSet<CustomOrderAttachment> CustomOrderAttachments => Set<CustomOrderAttachment>();
    public DbSet<CustomOrderPayment> CustomOrderPayments => Set<CustomOrderPayment>();
    public DbSet<CustomOrderStatusEvent> CustomOrderStatusEvents => Set<CustomOrderStatusEvent>();
    public DbSet<CustomOrderProductionTask> CustomOrderProductionTasks => Set<CustomOrderProductionTask>();
    public DbSet<CustomOrderAccountEntry> CustomOrderAccountEntries => Set<CustomOrderAccountEntry>();
    public DbSet<CustomOrderCommand> CustomOrderCommands => Set<CustomOrderCommand>();
    public DbSet<CustomOrderBookingChannel> CustomOrderBookingChannels => Set<CustomOrderBookingChannel>();
    public DbSet<CustomOrderPublicSubmission> CustomOrderPublicSubmissions => Set<CustomOrderPublicSubmission>();

    /// <summary>
    /// Begins a database transaction so multi-step operations (e.g. sales creation with stock
    /// deduction) are atomic - all steps roll back together if any step fails.
    /// </summary>
    public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // Reuses an outer transaction if one is already open, so nested calls join it rather than
        // failing. New transactions are serializable, the same level SaveChangesAsync uses for
        // inventory writes.
        if (Database.CurrentTransaction == null)
            await Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
    }

    /// <summary>
    /// Does nothing when no transaction is open. Disposal in the finally block clears
    /// Database.CurrentTransaction even when the commit throws, so a later BeginTransactionAsync
    /// can start a fresh one.
    /// </summary>
    public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
    {
        var transaction = Database.CurrentTransaction;
        if (transaction != null)
        {
            try
            {
                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Does nothing when no transaction is open, so it can be called from error paths
    /// unconditionally. Disposal runs even if the rollback itself fails.
    /// </summary>
    public async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
    {
        var transaction = Database.CurrentTransaction;
        if (transaction != null)
        {
            try
            {
                await transaction.RollbackAsync(cancellationToken);
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Overrides SaveChangesAsync to ensure inventory balance is updated atomically
    /// within the same transaction as stock movements are written.
    /// This prevents race conditions where a movement is saved but balance is not updated.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Only added movements count. Edited or deleted movements never change balances in this
        // context.
        var hasInventoryChanges = ChangeTracker.Entries<StockMovement>()
            .Any(entry => entry.State == EntityState.Added);

        // `&&` binds before `||`. The save goes straight through when a caller's transaction is
        // already open, or when nothing adds stock and no barrier is present. In the second case
        // lockTargets is empty, so no application lock is requested outside a transaction.
        if (Database.CurrentTransaction != null || !hasInventoryChanges && _outletHubTransactionBarrier == null)
        {
            await LockAndApplyInventoryMovementsAsync(cancellationToken);
            return await base.SaveChangesAsync(cancellationToken);
        }

        // Serializable when stock moves. When the barrier alone forced a transaction,
        // ReadCommitted is enough.
        var isolation = hasInventoryChanges
            ? System.Data.IsolationLevel.Serializable
            : System.Data.IsolationLevel.ReadCommitted;
        // Locks, balance updates and the row writes all share this transaction. A throw at any
        // step rolls everything back and rethrows the original exception.
        await using var transaction = await Database.BeginTransactionAsync(isolation, cancellationToken);
        try
        {
            await LockAndApplyInventoryMovementsAsync(cancellationToken);
            var result = await base.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return result;
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Builds one lock key per outlet, product and variant, using "base" when there is no variant.
    /// For example, outlet 3 and product 17 without a variant give "inventory:3:17:base". Keys are
    /// de-duplicated and sorted ordinally, so every save acquires overlapping locks in the same
    /// order.
    /// </summary>
    private async Task LockAndApplyInventoryMovementsAsync(CancellationToken cancellationToken)
    {
        var lockTargets = ChangeTracker.Entries<StockMovement>()
            .Where(entry => entry.State == EntityState.Added && entry.Entity.OutletId.HasValue && entry.Entity.OutletId.Value > 0)
            .Select(entry => $"inventory:{entry.Entity.OutletId!.Value}:{entry.Entity.ProductId}:{entry.Entity.ProductVariantId?.ToString() ?? "base"}")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToList();
        // Each lock is exclusive and owned by the transaction, so it is released on commit or
        // rollback. If it cannot be obtained within 15000 ms, sp_getapplock returns a negative
        // result and the batch raises error 51020, which surfaces as an exception from this call.
        foreach (var target in lockTargets)
        {
            await Database.ExecuteSqlInterpolatedAsync($"""
                DECLARE @result int;
                EXEC @result = sys.sp_getapplock
                    @Resource={target}, @LockMode=N'Exclusive', @LockOwner=N'Transaction', @LockTimeout=15000;
                IF @result < 0 THROW 51020, 'Inventory is busy. Please retry the transaction.', 1;
                """, cancellationToken);
        }

        // Runs only after every lock is held, so the balance reads below cannot interleave with
        // another save for the same keys.
        await ApplyInventoryMovementsAsync(cancellationToken);
    }

    /// <summary>
    /// Folds each added movement into its InventoryBalance before base.SaveChangesAsync writes the
    /// rows. This method runs before that write, so any throw here means nothing from this save has
    /// reached the database.
    /// </summary>
    private async Task ApplyInventoryMovementsAsync(CancellationToken cancellationToken)
    {
        var newMovements = ChangeTracker.Entries<StockMovement>()
            .Where(entry => entry.State == EntityState.Added)
            .Select(entry => entry.Entity)
            .ToList();

        foreach (var movement in newMovements)
        {
            // `is not > 0` rejects both null and non-positive ids.
            if (movement.OutletId is not > 0)
                throw new InvalidOperationException("A stock movement must belong to an outlet.");
            // A missing tenant is copied from the movement's outlet, bypassing any global query
            // filters. It stays null if the outlet does not exist.
            if (movement.ClientTenantId is not > 0)
                movement.ClientTenantId = await Outlets.IgnoreQueryFilters()
                    .Where(x => x.Id == movement.OutletId.Value).Select(x => (int?)x.ClientTenantId).SingleOrDefaultAsync(cancellationToken);
            if (movement.ClientTenantId is not > 0)
                throw new InvalidOperationException("A stock movement must belong to a tenant.");

            // The local cache is checked first, so several movements for the same key in one save
            // accumulate on one tracked balance. Otherwise a balance added earlier in this loop
            // would not be found by the database query, and a duplicate would be created. The
            // database query also bypasses query filters.
            var balance = InventoryBalances.Local.FirstOrDefault(x => x.ClientTenantId == movement.ClientTenantId!.Value &&
                x.OutletId == movement.OutletId.Value && x.ProductId == movement.ProductId && x.ProductVariantId == movement.ProductVariantId)
                ?? await InventoryBalances.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.ClientTenantId == movement.ClientTenantId!.Value &&
                    x.OutletId == movement.OutletId.Value && x.ProductId == movement.ProductId && x.ProductVariantId == movement.ProductVariantId, cancellationToken);
            if (balance is null)
            {
                // Every movement type yields 0, so a new balance always starts at zero.
                var startingQuantity = movement.MovementType switch
                {
                    StockMovementType.Out => 0,
                    StockMovementType.In => 0,
                    StockMovementType.Adjustment => 0,
                    _ => 0
                };
                balance = new InventoryBalance
                {
                    ClientTenantId = movement.ClientTenantId!.Value,
                    OutletId = movement.OutletId.Value,
                    ProductId = movement.ProductId,
                    ProductVariantId = movement.ProductVariantId,
                    Quantity = Math.Max(0, startingQuantity)
                };
                // Added to the context so it is inserted by the same save, and so the local lookup
                // above finds it for the next movement.
                InventoryBalances.Add(balance);
            }

            // In adds and Out subtracts. Adjustment replaces the quantity outright. For example,
            // from 10, In 5 gives 15, Out 4 gives 6 and Adjustment 7 gives 7. Unknown types leave
            // the quantity unchanged but still update the timestamp.
            balance.Quantity = movement.MovementType switch
            {
                StockMovementType.In => balance.Quantity + movement.Quantity,
                StockMovementType.Out => balance.Quantity - movement.Quantity,
                StockMovementType.Adjustment => movement.Quantity,
                _ => balance.Quantity
            };
            balance.UpdatedAt = DateTime.UtcNow;
            // Checked after each movement, not on the net total. With a balance of 2, Out 3
            // followed by In 5 in the same save throws at the first step.
            if (balance.Quantity < 0)
                throw new InvalidOperationException("Outlet stock cannot go below zero.");
        }
    }

    /// <summary>
    /// The base configuration runs first. The convention added afterwards is applied whenever the
    /// model for this context type is built.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        configurationBuilder.Conventions.Add(_ => new OutletReplicationModelConvention());
    }
}

/*
 * Seeds one outlet and a dining table T1 for each test, then exercises TableOrderRepository,
 * TableOrderService and ShiftRepository against a fresh in-memory SQLite schema. The Order helper
 * adds and saves a table order immediately, so ids exist before any repository call. The tests
 * cover which order counts as the table's bill, how a QR order moves through accept, reject and
 * food-ready, what the tables list reports for stock, and how shifts and parked bills are matched
 * to a staff member or to the owner.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Application.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Entities;
using POS.Tests.Admin;

namespace POS.Tests.Infrastructure;

/// <summary>
/// The LINQ paths of the table-order and shift repositories on the project's model in an in-memory
/// SQLite database.
/// </summary>
public sealed class TableAndShiftRepositoryTests : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly PosDbContext _db;
    private readonly TestUser _user = new() { UserId = 1, ClientTenantId = 1 };
    /// <summary>
    /// The outlet and table are fields so that tests can read the ids the constructor's saves
    /// assign.
    /// </summary>
    private readonly Outlet _outlet = new() { Name = "Main", ClientTenantId = 1 };
    private readonly DiningTable _table = new() { Code = "T1" };

    public TableAndShiftRepositoryTests()
    {
        _connection.Open();
        _db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(_connection).Options, _user);
        _db.Database.EnsureCreated();
        _db.Outlets.Add(_outlet);
        // The outlet is saved first to get its id, because the table needs it as OutletId before
        // the table is saved.
        _db.SaveChanges();
        _table.OutletId = _outlet.Id;
        _db.DiningTables.Add(_table);
        _db.SaveChanges();
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    /// <summary>
    /// Adds an order for T1 that started minutesAgo minutes ago and saves it at once, so its id is
    /// set.
    /// </summary>
    private TableOrder Order(string source, string status, int minutesAgo)
    {
        var order = new TableOrder { DiningTableId = _table.Id, OrderSource = source, ExternalOrderStatus = status, StartedAt = DateTime.UtcNow.AddMinutes(-minutesAgo), UpdatedAt = DateTime.UtcNow };
        _db.TableOrders.Add(order);
        _db.SaveChanges();
        return order;
    }

    [Fact]
    public async Task A_waiting_qr_order_is_not_the_tables_bill_and_only_one_counter_can_accept_it()
    {
        var qr = Order("QR", "New", 10);
        var pos = Order("POS", "", 5);
        var repository = new TableOrderRepository(_db, _user);

        // The newer POS order is the table's bill; the older QR order in state New stays pending
        // and has the POS order as its merge target.
        Assert.Equal(pos.Id, (await repository.GetActiveOrderAsync("T1", _outlet.Id))!.Id);
        Assert.Equal(qr.Id, (await repository.GetPendingExternalOrderByTableCodeAsync("T1"))!.Id);
        Assert.Equal(pos.Id, (await repository.GetMergeTargetOrderAsync(_table.Id, qr.Id))!.Id);

        // Accept succeeds only once; a second accept and a later reject both return false, while
        // marking food ready after acceptance succeeds.
        Assert.True(await repository.TryAcceptExternalOrderAsync(qr.Id, DateTime.UtcNow));
        Assert.False(await repository.TryAcceptExternalOrderAsync(qr.Id, DateTime.UtcNow));
        Assert.False(await repository.TryRejectExternalOrderAsync(qr.Id, DateTime.UtcNow));
        Assert.True(await repository.TryMarkExternalOrderFoodReadyAsync(qr.Id, DateTime.UtcNow));
    }

    [Fact]
    public async Task A_rejected_qr_order_closes_so_the_table_can_be_freed()
    {
        var qr = Order("QR", "New", 3);
        var repository = new TableOrderRepository(_db, _user);

        // After rejection the table has no active order, and the order can no longer be marked
        // food ready.
        Assert.True(await repository.TryRejectExternalOrderAsync(qr.Id, DateTime.UtcNow));

        Assert.False(await repository.HasActiveOrderForTableAsync(_table.Id));
        Assert.False(await repository.TryMarkExternalOrderFoodReadyAsync(qr.Id, DateTime.UtcNow));
    }

    [Fact]
    public async Task The_tables_list_shows_each_open_items_product_and_variant()
    {
        var product = new Product { Name = "Biryani", ClientTenantId = 1, OutletId = _outlet.Id, Category = new Category { Name = "Mains", ClientTenantId = 1 } };
        var variant = new ProductVariant { ClientTenantId = 1, Product = product, Name = "Family", StockQuantity = 4 };
        Order("POS", "", 5).Items.Add(new TableOrderItem { Product = product, ProductVariant = variant, Quantity = 2, UnitPrice = 300 });
        _db.SaveChanges();
        // Clearing the tracker makes the service load product and variant from the database
        // instead of reusing entities already in memory.
        _db.ChangeTracker.Clear();
        var work = new TestWork();
        var service = new TableOrderService(new TableOrderRepository(_db, _user), Fake<IProductRepository>.Create().Object,
            Fake<IShiftService>.Create().Object, _user, work.Recorder.Object, work.UnitOfWork.Object);

        var item = Assert.Single(Assert.Single(await service.GetTablesAsync()).Items);

        // The variant's stock plus the two already on the order.
        Assert.Equal(("Biryani", "Family", 6), (item.ProductName, item.VariantName, item.AvailableStock));
    }

    [Fact]
    public async Task An_open_shift_and_its_parked_bills_are_matched_by_staff_owner_before_user()
    {
        var now = DateTime.UtcNow;
        // Staff id 7 holds a bill as user id 7 too; the owner with user id 7 holds one of their own.
        _db.ParkedBills.AddRange(
            new ParkedBill { ClientTenantId = 1, OutletId = _outlet.Id, HeldByUserId = 7 },
            new ParkedBill { ClientTenantId = 1, OutletId = _outlet.Id, HeldByUserId = 7, HeldByStaffUserId = 7 });
        _db.ShiftSessions.AddRange(
            new ShiftSession { ClientTenantId = 1, OutletId = _outlet.Id, OpenedByUserId = 7, OpenedByStaffUserId = 3, ShiftNumber = "S-1", OpenedAt = now.AddHours(-2) },
            new ShiftSession { ClientTenantId = 1, OutletId = _outlet.Id, OpenedByUserId = 7, ShiftNumber = "S-2", OpenedAt = now.AddHours(-1) },
            new ShiftSession { ClientTenantId = 2, OutletId = _outlet.Id, OpenedByUserId = 7, ShiftNumber = "S-3", OpenedAt = now });
        await _db.SaveChangesAsync();
        var repository = new ShiftRepository(_db, _user);

        // Staff 3 gets S-1; the owner with no staff id gets S-2 even though S-1 has the same user
        // id; staff 4 gets nothing. S-3 is the newest but belongs to tenant 2, so it never
        // matches.
        Assert.Equal("S-1", (await repository.GetOpenShiftAsync(_outlet.Id, 7, 3))!.ShiftNumber);
        Assert.Equal("S-2", (await repository.GetOpenShiftAsync(_outlet.Id, 7, null))!.ShiftNumber);
        Assert.Null(await repository.GetOpenShiftAsync(_outlet.Id, 7, 4));
        // Each parked bill is counted for one holder only: the bill without a staff id for the
        // owner, and the other bill for staff 7.
        Assert.Equal((1, 1), (await repository.GetOpenParkedBillCountAsync(_outlet.Id, 7, null), await repository.GetOpenParkedBillCountAsync(_outlet.Id, 7, 7)));
    }
}

/*
 * Tests held (parked) bills, dining-table orders and QR menu orders through ParkedBillService,
 * TableOrderService and DigitalMenuService, all backed by fakes. The fakes share one outlet 5 of
 * tenant 7, one product (price 90, stock 3) and one table T3. Because the services work on these
 * same entity objects, tests can read side effects such as table status, order items and notes
 * straight off them, as well as from recorded calls. Each test adds handlers for the repository
 * methods it drives. The product fake returns the product only for id 1.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Sales;

/// <summary>
/// Held bills, dining-table orders and QR digital-menu orders through their services.
/// </summary>
public class TableAndParkedBillTests
{
    private readonly Fake<IParkedBillRepository> _parked = Fake<IParkedBillRepository>.Create();
    private readonly Fake<ITableOrderRepository> _tables = Fake<ITableOrderRepository>.Create();
    private readonly Fake<IDigitalMenuRepository> _menu = Fake<IDigitalMenuRepository>.Create();
    private readonly Fake<IProductRepository> _products = Fake<IProductRepository>.Create();
    private readonly TestWork _work = new();
    /// <summary>
    /// HeldByName on parked bills is expected to come from this DisplayName.
    /// </summary>
    private readonly TestUser _user = new() { RoleCode = "OWNER", ClientTenantId = 7, DisplayName = "Asha" };
    private readonly Outlet _outlet = new() { Id = 5, ClientTenantId = 7, IsActive = true, Name = "Indiranagar" };
    private readonly Product _masala = new() { Id = 1, OutletId = 5, Name = "Masala dosa", SellingPrice = 90, StockQuantity = 3 };
    private readonly DiningTable _table = new() { Id = 3, OutletId = 5, Code = "T3", Section = "Patio" };

    public TableAndParkedBillTests()
    {
        _parked.On["GetOutletAsync"] = _ => _outlet;
        // Any id other than 1 yields null.
        _products.On["GetByIdAsync"] = args => (int)args[0]! == _masala.Id ? _masala : null;
        _tables.On["GetTableByCodeAsync"] = _ => _table;
        // Every token drawn in these tests is "KOT-0042".
        _tables.On["GetNextKotNumberAsync"] = _ => "KOT-0042";
    }

    /// <summary>
    /// Each call builds a new service over the shared repositories and work fakes; the customer and
    /// shift fakes are fresh and have no handlers.
    /// </summary>
    private ParkedBillService Parked() => new(_parked.Object, _products.Object, Fake<ICustomerRepository>.Create().Object,
        Fake<IShiftService>.Create().Object, _tables.Object, _user, _work.UnitOfWork.Object, _work.Recorder.Object);

    private TableOrderService Tables() => new(_tables.Object, _products.Object, Fake<IShiftService>.Create().Object,
        _user, _work.Recorder.Object, _work.UnitOfWork.Object);

    [Fact]
    public async Task Parking_draws_a_kot_token_drops_empty_lines_and_shows_held_stock_as_available()
    {
        ParkedBill? stored = null;
        // Captures the bill the service adds so the GetByIdAsync handler below can return it.
        _parked.On["AddAsync"] = args => { stored = (ParkedBill)args[0]!; return null; };
        _parked.On["GetByIdAsync"] = _ =>
        {
            // Attaches the product to each line, as a loaded navigation would, before the service
            // reads the bill back.
            foreach (var item in stored!.Items) item.Product = _masala;
            return stored;
        };

        // The table code " T3 " should come back trimmed, and the zero-quantity line should be
        // dropped.
        var bill = await Parked().CreateAsync(new UpsertParkedBillDto
        {
            OutletId = 5, TableCode = " T3 ", Items = [new() { ProductId = 1, Quantity = 2, UnitPrice = 90 }, new() { ProductId = 1, Quantity = 0 }]
        });

        // The token comes from GetNextKotNumberAsync, and a bill with no customer gets "Walk-in
        // Customer".
        Assert.Equal(("KOT-0042", "Open", "Walk-in Customer", "T3"), (bill.Token, bill.Status, bill.CustomerName, bill.TableCode));
        // A parked bill expires 24 hours after it is parked.
        Assert.Equal(TimeSpan.FromHours(24), bill.ExpiresAt - bill.ParkedAt);
        Assert.Equal("Asha", bill.HeldByName);
        var line = Assert.Single(bill.Items);
        // Stock 3 plus the 2 this bill holds.
        Assert.Equal((5, "Regular"), (line.AvailableStock, line.Note));
        // Creating the bill writes exactly one audit record.
        Assert.Single(_work.Recorder.CallsTo("RecordAsync"));
    }

    [Fact]
    public async Task A_bill_claimed_on_another_terminal_cannot_be_recalled_and_deleting_a_closed_bill_does_nothing()
    {
        var bill = new ParkedBill { Id = Guid.NewGuid(), OutletId = 5, Token = "KOT-7", Status = "Open" };
        _parked.On["GetByIdAsync"] = _ => bill;
        // A failed claim stands for another terminal having recalled the bill first.
        _parked.On["TryClaimForRecallAsync"] = _ => false;

        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Parked().RecallAsync(bill.Id));
        Assert.Contains("another terminal", error.Message);

        bill.Status = "Recalled";
        await Parked().DeleteAsync(bill.Id);
        // A bill that is no longer Open is left alone, so no removal is attempted.
        Assert.Empty(_parked.CallsTo("TryMarkRemovedAsync"));
        await Assert.ThrowsAsync<BusinessRuleException>(() => Parked().RecallAsync(bill.Id));
    }

    [Fact]
    public async Task Saving_a_table_bill_keeps_source_metadata_out_of_the_visible_note_and_occupies_the_table()
    {
        // This is the open order that SaveAsync updates for table T3.
        var order = new TableOrder { Id = 8, DiningTableId = 3, DiningTable = _table, Token = "KOT-0008", StartedAt = DateTime.UtcNow };
        _tables.On["GetActiveOrderAsync"] = _ => order;

        var saved = await Tables().SaveAsync("T3", new UpsertTableOrderDto
        {
            Items =
            [
                new() { ProductId = 1, Quantity = 2, UnitPrice = 90, Note = " No onion ", SourceOrderId = 12, SourceToken = "QR7", Source = "QR" },
                new() { ProductId = 1, Quantity = 0 }
            ]
        });

        var line = Assert.Single(saved.Items);
        // The stored note keeps the trimmed visible note, followed by the source id, token and
        // source, joined with " | ".
        Assert.Equal("No onion | SrcId:12 | KOT:QR7 | Src:QR", order.Items.Single().Note);
        // The returned line splits that packed note back into its separate fields.
        Assert.Equal(("No onion", 12, "QR7", "QR"), (line.Note, line.SourceOrderId, line.SourceToken, line.Source));
        Assert.Equal(DiningTableStatus.Occupied, _table.Status);
        // A bill saved from the counter is marked source "POS" and assigned to "Counter Desk".
        Assert.Equal(("POS", "Counter Desk"), (order.OrderSource, order.AssignedTo));
    }

    [Fact]
    public async Task Accepting_a_qr_order_merges_its_lines_into_the_open_table_bill_once()
    {
        // An unaccepted QR order whose line carries its own guest note.
        var qr = new TableOrder { Id = 12, DiningTableId = 3, DiningTable = _table, Token = "QR7", OrderSource = "QR", ExternalOrderStatus = "New" };
        qr.Items.Add(new TableOrderItem { ProductId = 1, Quantity = 2, UnitPrice = 90, Note = "QR | Guest: Ann" });
        var bill = new TableOrder { Id = 8, DiningTableId = 3, DiningTable = _table, Token = "KOT-0008" };
        _tables.On["GetOrderByIdAsync"] = _ => qr;
        // The QR lines are merged into this open table bill.
        _tables.On["GetMergeTargetOrderAsync"] = _ => bill;
        _tables.On["TryAcceptExternalOrderAsync"] = _ => true;

        var accepted = await Tables().AcceptExternalAsync(12);

        var merged = Assert.Single(bill.Items);
        // The merged line keeps the QR note and adds the same source tags used by SaveAsync.
        Assert.Equal((2, "QR | Guest: Ann | SrcId:12 | KOT:QR7 | Src:QR"), (merged.Quantity, merged.Note));
        Assert.Equal("Accepted", accepted.ExternalOrderStatus);
        Assert.NotNull(qr.ClosedAt);
        Assert.Equal(DiningTableStatus.Occupied, _table.Status);

        _tables.On["TryAcceptExternalOrderAsync"] = _ => false;
        // When the accept step reports false, as for an order already accepted, a second accept
        // throws.
        await Assert.ThrowsAsync<BusinessRuleException>(() => Tables().AcceptExternalAsync(12));

        // A counter line with the same product and plain note stays apart from the digital line.
        qr.Items.Single().Note = "No onion";
        bill.Items.Clear();
        bill.Items.Add(new TableOrderItem { ProductId = 1, Quantity = 1, UnitPrice = 80, Note = "No onion" });
        _tables.On["TryAcceptExternalOrderAsync"] = _ => true;
        await Tables().AcceptExternalAsync(12);
        // The counter line's note lacks the source tags, so it stays a separate line from the
        // digital one even though the product and visible note match.
        Assert.Equal(new[] { (1, 80m, "No onion"), (2, 90m, "No onion | SrcId:12 | KOT:QR7 | Src:QR") },
            bill.Items.Select(item => (item.Quantity, item.UnitPrice, item.Note)).ToArray());
    }

    [Fact]
    public async Task Qr_order_merges_repeated_lines_prices_from_variant_then_menu_and_marks_the_table_order_placed()
    {
        // The variant price is 0, so pricing must fall through to the menu override of 110.
        var combo = new ProductVariant { Id = 21, ProductId = 1, Name = "Combo", SellingPrice = 0, TrackStock = false };
        TableOrder? placed = null;
        _menu.On["GetTableAsync"] = _ => _table;
        _menu.On["AddOrderAsync"] = args => { placed = (TableOrder)args[0]!; return null; };
        _menu.On["GetMenuProductAsync"] = _ => new MenuProduct { ProductId = 1, Product = _masala, PriceOverride = 110 };
        _menu.On["GetVariantAsync"] = _ => combo;

        var result = await new DigitalMenuService(_menu.Object, _work.UnitOfWork.Object).SubmitOrderAsync(5, new DigitalMenuOrderRequestDto
        {
            TableCode = " T3 ", CustomerName = " Ann ",
            Items =
            [
                new() { ProductId = 1, ProductVariantId = 21, Quantity = 1, Note = "no onion" },
                new() { ProductId = 1, ProductVariantId = 21, Quantity = 2, Note = " no onion " },
                new() { ProductId = 1, ProductVariantId = 21, Quantity = 0 }
            ]
        });

        var line = Assert.Single(placed!.Items);
        // The two "no onion" lines match after trimming and merge to 1 + 2 = 3 units, and the
        // zero-quantity line is dropped; the note gains the trimmed guest name.
        Assert.Equal((3, 110m, "QR | Guest: Ann | Item: no onion"), (line.Quantity, line.UnitPrice, line.Note));
        // The total is 3 units at 110 each, which is 330.
        Assert.Equal((3, 330m), (result.ItemCount, result.Total));
        Assert.Equal(("QR", "New"), (placed.OrderSource, placed.ExternalOrderStatus));
        // Placing a QR order moves the table to OrderPlaced.
        Assert.Equal(DiningTableStatus.OrderPlaced, _table.Status);
    }
}

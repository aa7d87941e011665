/*
 * Tests the inventory service's stock ledger, its reorder suggestions and its GST tax mapping,
 * using fake product, goods-receipt and stock-movement repositories. The shared user is an owner
 * who holds the gst.hsn.manage permission. TestWork supplies the unit of work, recorder and guard
 * that the service takes. Move builds a product 1 movement with the given type, quantity and time,
 * with the reference defaulting to Manual.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Catalog;

public class InventoryServiceTests
{
    private readonly Fake<IProductRepository> _products = Fake<IProductRepository>.Create();
    private readonly Fake<IGrnRepository> _grn = Fake<IGrnRepository>.Create();
    private readonly Fake<IStockMovementRepository> _stock = Fake<IStockMovementRepository>.Create();
    private readonly TestWork _work = new();
    private readonly TestUser _user = new() { RoleCode = "OWNER", ClientTenantId = 1, DisplayName = "Owner", Permissions = ["gst.hsn.manage"] };

    private InventoryService Service() => new(_products.Object, _grn.Object, _stock.Object, _user, _work.UnitOfWork.Object, _work.Recorder.Object, _work.Guard.Object);

    private static StockMovement Move(int id, StockMovementType type, int quantity, DateTime at, ReferenceType reference = ReferenceType.Manual) =>
        new() { Id = id, ProductId = 1, MovementType = type, Quantity = quantity, ReferenceType = reference, CreatedAt = at };

    [Fact]
    public async Task LedgerRunsTheBalanceOverTheWholeHistoryBeforeApplyingFromDate()
    {
        // UTC midnight, so the AddDays offsets put the four movements on four ordered days.
        var day = new DateTime(2026, 1, 10, 0, 0, 0, DateTimeKind.Utc);
        _stock.On["GetLedgerAsync"] = _ => new List<StockMovement>
        {
            Move(1, StockMovementType.In, 10, day), Move(2, StockMovementType.Out, 3, day.AddDays(1)),
            Move(3, StockMovementType.Adjustment, 5, day.AddDays(2)), Move(4, StockMovementType.In, 4, day.AddDays(3))
        };

        // Starting at day + 1 hides movement 1 from the output, but its 10 units still seed the
        // balance. The running balance is 10 - 3 = 7, the adjustment to 5 leaves 5, and then + 4
        // gives 9.
        var lines = await Service().GetLedgerAsync(new StockLedgerFilterDto { ProductId = 1, FromDate = day.AddDays(1) });

        // Rows come back newest first. The adjustment row carries neither an in quantity nor an
        // out quantity.
        Assert.Equal(new[] { (4, 9, 4, 0), (3, 5, 0, 0), (2, 7, 0, 3) }, lines.Select(x => (x.Id, x.BalanceAfter, x.InQuantity, x.OutQuantity)));
        // A ProductId of 0 yields an empty ledger.
        Assert.Empty(await Service().GetLedgerAsync(new StockLedgerFilterDto { ProductId = 0 }));
    }

    [Fact]
    public async Task ReorderSuggestionsFollowSalesVelocityAndReorderLevels()
    {
        var now = DateTime.UtcNow;
        _products.On["GetAllAsync"] = _ => new List<Product>
        {
            new() { Id = 1, Name = "SOAP", IsActive = true, TrackStock = true, ReorderLevel = 5, PurchasePrice = 10m },
            new() { Id = 2, Name = "OIL", IsActive = true, TrackStock = true, ReorderLevel = 4, PurchasePrice = 50m },
            new() { Id = 3, Name = "SALT", IsActive = true, TrackStock = true, ReorderLevel = 2, PurchasePrice = 5m }
        };
        // The snapshot is keyed by product and variant. A null variant stands for the product's
        // own stock, so OIL is out of stock and SALT holds 40 against a level of 2.
        _stock.On["GetBalanceSnapshotAsync"] = _ => new Dictionary<(int ProductId, int? ProductVariantId), int> { [(1, null)] = 8, [(2, null)] = 0, [(3, null)] = 40 };
        // All 45 single-unit sales are dated yesterday, so they fall inside SOAP's 30-day window.
        // OIL and SALT have no sales at all.
        _stock.On["GetAgeingActivityAsync"] = _ => Enumerable.Range(0, 45).Select(i => new StockMovement
        {
            ProductId = 1, MovementType = StockMovementType.Sale, Quantity = 1, ReferenceType = ReferenceType.Sale, CreatedAt = now.AddDays(-1)
        }).ToList();
        // With no completed receipt lines, no supplier is known for any product.
        _grn.On["GetCompletedGrnLinesForPurchasePlanningAsync"] = _ => new List<GoodsReceiptNoteLine>();

        // OIL's 8 units at 50 each give 400. SOAP's 13 units at 10 each give 130.
        var report = await Service().GetReorderSuggestionsAsync();

        // SOAP sells 1.5 a day: 8 in stock is under a week's cover of 11, so 21 - 8 = 13 are
        // suggested. OIL is out of stock; SALT needs nothing.
        Assert.Equal(new[] { ("OIL", "Urgent", 8, 400m), ("SOAP", "Watch", 13, 130m) },
            report.Rows.Select(x => (x.DisplayName, x.Priority, x.SuggestedOrderQuantity, x.EstimatedPurchaseCost)));
        // Rows[1] is SOAP, because the urgent OIL row sorts ahead of it.
        Assert.Equal((45, 1.5m), (report.Rows[1].Sold30Days, report.Rows[1].AverageDailySale));
        // Both suggestions fall into the single no-supplier group, and the total cost is 400 + 130
        // = 530.
        Assert.Equal(("No supplier history", 2, 530m), (report.SupplierGroups.Single().SupplierName, report.SupplierGroups.Single().ItemCount, report.EstimatedPurchaseCost));
    }

    [Fact]
    public async Task TaxMappingValidatesHsnAndRatesThenAuditsTheChange()
    {
        // The empty HSN and GST type and the 0% rate are what fill the audit's before-value with
        // dashes.
        var product = new Product { Id = 1, ClientTenantId = 1, Name = "RICE", HsnCode = "", GstType = "", TaxRate = 0m, Category = new Category { OutletId = 3 } };
        _products.On["GetForSyncAsync"] = _ => product;
        _products.On["GetForInventoryUpdateAsync"] = _ => product;
        _products.On["GetInventoryAuditChangesAsync"] = _ => new List<InventoryAuditLog>();
        var service = Service();

        // A three-digit HSN is refused, and so is an exempt GST type that carries a 5% rate.
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.MapTaxAsync(new InventoryTaxMappingDto { ProductId = 1, HsnCode = "123", TaxRate = 5m }));
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.MapTaxAsync(new InventoryTaxMappingDto { ProductId = 1, HsnCode = "1006", GstType = "exempt", TaxRate = 5m }));
        // The padded HSN is stored trimmed, and the empty GST type is filled with CGST + SGST.
        await service.MapTaxAsync(new InventoryTaxMappingDto { ProductId = 1, HsnCode = " 1006 ", TaxRate = 5m });

        Assert.Equal(("1006", "CGST + SGST", 5m), (product.HsnCode, product.GstType, product.TaxRate));
        // Exactly one audit row is written, and one activity is recorded under Catalog.
        var audit = (InventoryAuditLog)_products.CallsTo("AddInventoryAuditAsync").Single()[0]!;
        Assert.Equal(("GST mapping", "HSN - | - | GST 0% | Cess 0%", "HSN 1006 | CGST + SGST | GST 5% | Cess 0%"), (audit.Action, audit.BeforeValue, audit.AfterValue));
        Assert.Equal("Catalog", _work.Recorder.CallsTo("RecordAsync").Single()[0]);
    }
}

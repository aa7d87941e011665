/*
 * Tests creating purchase orders from reorder suggestions, repeating a creation with the same
 * creation id, and cancelling an order. The constructor points the goods-receipt repository at
 * outlet 7 ("Branch"), supplier 4 ("ACME") and a SOAP product with a LARGE variant. It also
 * reports the last order number as PO-3-000041. The product lookup returns SOAP whatever id it is
 * asked for. Request wraps the given lines in an order for outlet 7 and supplier 4, with a new
 * creation id, an afternoon order time and padded notes.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Catalog;

public class PurchaseOrderServiceTests
{
    private readonly Fake<IPurchaseOrderRepository> _repository = Fake<IPurchaseOrderRepository>.Create();
    private readonly Fake<IGrnRepository> _grn = Fake<IGrnRepository>.Create();
    private readonly TestWork _work = new();

    public PurchaseOrderServiceTests()
    {
        _grn.On["GetOutletAsync"] = _ => new Outlet { Id = 7, ClientTenantId = 1, Name = "Branch" };
        _grn.On["GetSupplierAsync"] = _ => new Supplier { Id = 4, ClientTenantId = 1, Name = "ACME", IsActive = true };
        // SOAP belongs to outlet 7. Its price of 12.50 and the LARGE price of 20 are the catalogue
        // prices that lines without a cost fall back on.
        _grn.On["GetProductAsync"] = _ => new Product
        {
            Id = 10, ClientTenantId = 1, OutletId = 7, Name = "SOAP", PurchasePrice = 12.50m, StockQuantity = 2, ReorderLevel = 5,
            Variants = [new ProductVariant { Id = 100, ProductId = 10, Name = "LARGE", PurchasePrice = 20m }]
        };
        _repository.On["GetLastPurchaseOrderNumberAsync"] = _ => "PO-3-000041";
    }

    private PurchaseOrderService Service() => new(_repository.Object, _grn.Object,
        new TestUser { RoleCode = "OWNER", ClientTenantId = 1 }, _work.UnitOfWork.Object, _work.Recorder.Object, _work.Guard.Object);

    private static PurchaseOrderCreateFromReorderDto Request(params PurchaseOrderReorderLineDto[] lines) => new()
    {
        CreationId = Guid.NewGuid(), OutletId = 7, SupplierId = 4, OrderDate = new DateTime(2026, 5, 2, 15, 0, 0), Notes = " weekly ", Lines = lines.ToList()
    };

    [Fact]
    public async Task ReorderLinesBecomeADraftOrderPricedFromTheCatalogue()
    {
        // The lines are priced as 5 × 12.50 = 62.50, 2 × 20 = 40 and the explicit 1 × 3 = 3. The
        // zero-quantity line for variant 101 is dropped.
        var order = await Service().CreateFromReorderAsync(Request(
            new PurchaseOrderReorderLineDto { ProductId = 10, SuggestedQuantity = 5 },
            new PurchaseOrderReorderLineDto { ProductId = 10, ProductVariantId = 100, SuggestedQuantity = 2 },
            new PurchaseOrderReorderLineDto { ProductId = 10, ProductVariantId = 101, SuggestedQuantity = 0 },
            new PurchaseOrderReorderLineDto { ProductId = 11, SuggestedQuantity = 1, UnitCost = 3m }));

        // The order number takes the last sequence 41 plus one under purchasing outlet 7. The
        // notes are trimmed, and the order date loses its time.
        Assert.Equal(("PO-7-000042", "Draft", "weekly", new DateTime(2026, 5, 2)), (order.PurchaseOrderNumber, order.Status, order.Notes, order.OrderDate));
        Assert.Equal(new[] { 62.50m, 40m, 3m }, order.Lines.Select(line => line.LineTotal));
        // The suggested quantity is 5 + 2 + 1 = 8, and the estimated total is 62.50 + 40 + 3 =
        // 105.50.
        Assert.Equal(("SOAP - LARGE", 8, 105.50m), (order.Lines[1].DisplayName, order.SuggestedQuantity, order.EstimatedTotal));
        Assert.Equal(("ACME", "Branch"), (order.SupplierName, order.OutletName));
        Assert.Equal("PurchaseOrder", _work.Recorder.CallsTo("RecordAsync").Single()[0]);
    }

    [Fact]
    public async Task OrdersRefuseDuplicatesForeignItemsAndEmptySelections()
    {
        var service = Service();
        var line = new PurchaseOrderReorderLineDto { ProductId = 10, SuggestedQuantity = 1 };

        // Sending the same product line twice is refused as a duplicate.
        Assert.Contains("duplicate", (await Assert.ThrowsAsync<BusinessRuleException>(() => service.CreateFromReorderAsync(Request(line, line)))).Message);
        // A line with no quantity leaves no valid line at all.
        Assert.Contains("at least one valid", (await Assert.ThrowsAsync<BusinessRuleException>(() =>
            service.CreateFromReorderAsync(Request(new PurchaseOrderReorderLineDto { ProductId = 10 })))).Message);
        // From here on, the product belongs to outlet 3 instead of purchasing outlet 7.
        _grn.On["GetProductAsync"] = _ => new Product { Id = 10, ClientTenantId = 1, OutletId = 3 };
        Assert.Contains("assigned to the purchasing outlet", (await Assert.ThrowsAsync<BusinessRuleException>(() => service.CreateFromReorderAsync(Request(line)))).Message);
        Assert.Empty(_repository.CallsTo("AddAsync"));
    }

    [Fact]
    public async Task ARepeatedCreationReturnsTheStoredOrderOnlyForTheSameDetails()
    {
        var creationId = Guid.NewGuid();
        // The stored order matches the repeated request in outlet, supplier, trimmed notes,
        // time-free date, product, quantity and catalogue cost.
        var stored = new PurchaseOrder
        {
            Id = 5, SyncId = creationId, OutletId = 7, SupplierId = 4, OrderDate = new DateTime(2026, 5, 2), Notes = "weekly", PurchaseOrderNumber = "PO-7-000009",
            Lines = [new PurchaseOrderLine { ProductId = 10, SuggestedQuantity = 5, UnitCost = 12.50m }]
        };
        _repository.On["GetByIdentityAsync"] = _ => stored;
        var repeat = Request(new PurchaseOrderReorderLineDto { ProductId = 10, SuggestedQuantity = 5 });
        repeat.CreationId = creationId;

        // The same creation id with the same details gives back the stored order. Changing the
        // quantity to 6 is refused, and nothing is added in either case.
        Assert.Equal("PO-7-000009", (await Service().CreateFromReorderAsync(repeat)).PurchaseOrderNumber);
        repeat.Lines[0].SuggestedQuantity = 6;
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().CreateFromReorderAsync(repeat));
        Assert.Empty(_repository.CallsTo("AddAsync"));
    }

    [Fact]
    public async Task OnlyDraftOrdersCanBeCancelled()
    {
        // A lower-case "draft" status still counts as a draft.
        var order = new PurchaseOrder { Id = 5, OutletId = 7, SupplierId = 4, Status = "draft" };
        _repository.On["GetByIdAsync"] = _ => order;

        await Service().CancelAsync(5);
        Assert.Equal("Cancelled", order.Status);
        // The order is now Cancelled, so a second cancel is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().CancelAsync(5));
    }
}

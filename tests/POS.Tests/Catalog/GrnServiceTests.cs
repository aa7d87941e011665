/*
 * Tests the goods receipt service's draft receipts and purchase returns with fakes for each
 * repository plus the unit of work, audit recorder and write guard from TestWork. The constructor
 * stubs one outlet, the shared _supplier, one stock-tracked product and the last GRN number, so
 * every test starts from the same receipt setup and then restubs or mutates _supplier for its own
 * case. Results are checked through the returned DTOs, the entities handed to the add calls, and
 * the recorded calls showing which writes and rollbacks happened.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Catalog;

public class GrnServiceTests
{
    private readonly Fake<IGrnRepository> _repository = Fake<IGrnRepository>.Create();
    private readonly Fake<IPurchaseOrderRepository> _orders = Fake<IPurchaseOrderRepository>.Create();
    private readonly Fake<IRetailInventoryRepository> _retail = Fake<IRetailInventoryRepository>.Create();
    private readonly Fake<IStockMovementRepository> _stock = Fake<IStockMovementRepository>.Create();
    private readonly Fake<ITenantFeatureRepository> _features = Fake<ITenantFeatureRepository>.Create();
    private readonly Fake<IGstComplianceRepository> _gst = Fake<IGstComplianceRepository>.Create();
    private readonly TestWork _work = new();
    private readonly TestUser _owner = new() { RoleCode = "OWNER", ClientTenantId = 1, DisplayName = "Owner" };
    /// <summary>
    /// A test may change this GSTIN and the change holds for every later service in that test; the
    /// 30 credit days drive the draft's due date.
    /// </summary>
    private readonly Supplier _supplier = new() { Id = 4, ClientTenantId = 1, Name = "ACME", Gstin = "29ABCDE1234F1Z5", CreditDays = 30, IsActive = true };

    public GrnServiceTests()
    {
        _repository.On["GetOutletAsync"] = _ => new Outlet { Id = 3, ClientTenantId = 1, Name = "Main", State = "Karnataka" };
        _repository.On["GetSupplierAsync"] = _ => _supplier;
        _repository.On["GetProductAsync"] = _ => new Product { Id = 10, ClientTenantId = 1, OutletId = 3, Name = "RICE", HsnCode = "1006", Barcode = "000000010", TrackStock = true };
        // The last number carries prefix 2, yet the draft below becomes GRN-3-000042: the sequence
        // is incremented while the prefix follows the receipt's outlet 3.
        _repository.On["GetLastGrnNumberAsync"] = _ => "GRN-2-000041";
    }

    private GrnService Service() => new(_repository.Object, _orders.Object, _retail.Object, _stock.Object, _features.Object,
        _gst.Object, _owner, _work.UnitOfWork.Object, _work.Recorder.Object, _work.Guard.Object);

    /// <summary>
    /// One line of 5 units at 100 before tax with a 20 discount and 18% tax, plus 10 of other
    /// charges; the invoice number is padded with spaces to check trimming.
    /// </summary>
    private GrnUpsertDto Receipt(string gstType = "CGST + SGST") => new()
    {
        CreationId = Guid.NewGuid(), OutletId = 3, SupplierId = 4, SupplierInvoiceNumber = " INV-9 ",
        GrnDate = new DateTime(2026, 3, 1), GstType = gstType, OtherCharges = 10m,
        Lines = [new GrnLineUpsertDto { ProductId = 10, CostPriceExcludingTax = 100m, CostPriceIncludingTax = 118m, QuantityReceived = 5, DiscountAmount = 20m, TaxRate = 18m }]
    };

    [Fact]
    public async Task DraftComputesLineTaxGstSplitTotalsAndDueDate()
    {
        var draft = await Service().SaveDraftAsync(Receipt());

        var line = draft.Lines.Single();
        // Worked: 5 × 100 = 500 subtotal, less the 20 discount gives 480 taxable; 18% of that is
        // 86.40, split evenly into 43.20 CGST and 43.20 SGST with no IGST.
        Assert.Equal((480m, 86.40m, 43.20m, 43.20m, 0m), (line.TaxableAmount, line.TaxAmount, line.CgstAmount, line.SgstAmount, line.IgstAmount));
        // 480 + 86.40 + 10 = 576.40, rounded to 576 with a round-off of -0.40; the due date is the
        // GRN date plus the supplier's 30 credit days.
        Assert.Equal((500m, 20m, 576m, -0.40m), (draft.SubTotal, draft.DiscountTotal, draft.GrandTotal, draft.RoundOff));
        Assert.Equal(("GRN-3-000042", "Draft", "INV-9", "Eligible"), (draft.GrnNumber, draft.Status, draft.SupplierInvoiceNumber, draft.ItcEligibility));
        Assert.Equal(new DateTime(2026, 3, 31), draft.DueDate);
        Assert.Equal("1006", line.HsnCode);
        // A draft is saved and audited as a GoodsReceiptNote but posts no stock movement.
        Assert.Single(_repository.CallsTo("AddGrnAsync"));
        Assert.Empty(_repository.CallsTo("AddStockMovementAsync"));
        Assert.Equal("GoodsReceiptNote", _work.Recorder.CallsTo("RecordAsync").Single()[0]);
    }

    [Fact]
    public async Task InterStatePurchasesMustUseIgstAndLockedPeriodsRefuseReceipts()
    {
        // Changing the GSTIN's leading state code from 29 to 27 puts the supplier outside the
        // outlet's state, so the default CGST + SGST split is refused.
        _supplier.Gstin = "27ABCDE1234F1Z5";
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveDraftAsync(Receipt()));
        Assert.Contains("must use IGST", error.Message);

        var igst = await Service().SaveDraftAsync(Receipt("IGST"));
        Assert.Equal((86.40m, 0m), (igst.Lines.Single().IgstAmount, igst.Lines.Single().CgstAmount));

        // Once the GST period reports locked even a valid IGST receipt is refused; each of the two
        // refusals rolls back.
        _gst.On["IsLockedAsync"] = _ => true;
        error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveDraftAsync(Receipt("IGST")));
        Assert.Contains("GST period is locked", error.Message);
        Assert.Equal(2, _work.UnitOfWork.CallsTo("RollbackTransactionAsync").Count());
    }

    [Fact]
    public async Task ReceiptLinesMustBeDistinctAndPositive()
    {
        var duplicate = Receipt();
        // A second line for product 10 makes the receipt a duplicate, and a free quantity of -1
        // fails the positive check.
        duplicate.Lines.Add(new GrnLineUpsertDto { ProductId = 10, QuantityReceived = 1 });
        var negativeFree = Receipt();
        negativeFree.Lines[0].FreeQuantity = -1;

        Assert.Contains("duplicate", (await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveDraftAsync(duplicate))).Message);
        Assert.Contains("positive", (await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveDraftAsync(negativeFree))).Message);
    }

    private GoodsReceiptNote CompletedReceipt()
    {
        var line = new GoodsReceiptNoteLine { Id = 200, ProductId = 10, ProductNameSnapshot = "RICE", QuantityReceived = 3, CgstAmount = 10m, SgstAmount = 10.01m, CostPriceIncludingTax = 118m };
        var earlier = new PurchaseReturn { Lines = [new PurchaseReturnLine { GoodsReceiptNoteLineId = 200, QuantityReturned = 1, CgstAmount = 3.33m, SgstAmount = 3.34m }] };
        return new GoodsReceiptNote { Id = 20, ClientTenantId = 1, OutletId = 3, SupplierId = 4, Status = "Completed", GrnNumber = "GRN-3-000042", Lines = [line], PurchaseReturns = [earlier] };
    }

    [Fact]
    public async Task PurchaseReturnOfTheLastUnitsTakesTheExactRemainingTaxAndMovesStockOut()
    {
        _repository.On["GetGrnAsync"] = _ => CompletedReceipt();
        _repository.On["AddPurchaseReturnAsync"] = args => { ((PurchaseReturn)args[0]!).Id = 77; return Task.CompletedTask; };
        // A balance of 5 covers returning 2, and the stubbed add gives the return id 77, which the
        // stock movement must then reference.
        _stock.On["GetBalanceAsync"] = _ => 5;

        var result = await Service().CreatePurchaseReturnAsync(new PurchaseReturnCreateDto
        {
            GoodsReceiptNoteId = 20, Lines = [new PurchaseReturnLineCreateDto { GoodsReceiptNoteLineId = 200, QuantityReturned = 2 }]
        });

        // The total of 236 is 2 × 118 including tax, and the reason defaults to "Purchase return"
        // when none is given.
        Assert.Equal(("PR-3-000001", "Purchase return", 2, 236m), (result.ReturnNumber, result.Reason, result.ItemCount, result.TotalAmount));
        var saved = (PurchaseReturn)_repository.CallsTo("AddPurchaseReturnAsync").Single()[0]!;
        // Returning the last 2 units takes what is left of each tax: 10 − 3.33 = 6.67 and 10.01 −
        // 3.34 = 6.67.
        Assert.Equal((6.67m, 6.67m), (saved.Lines.Single().CgstAmount, saved.Lines.Single().SgstAmount));
        Assert.True(saved.IsPosted);
        var movement = (StockMovement)_repository.CallsTo("AddStockMovementAsync").Single()[0]!;
        Assert.Equal((StockMovementType.Out, 2, ReferenceType.PurchaseReturn, (int?)77), (movement.MovementType, movement.Quantity, movement.ReferenceType, movement.ReferenceId));
    }

    [Fact]
    public async Task PurchaseReturnsCannotExceedWhatIsLeftOnTheReceiptOrInStock()
    {
        _repository.On["GetGrnAsync"] = _ => CompletedReceipt();
        PurchaseReturnCreateDto Return(int quantity) => new() { GoodsReceiptNoteId = 20, Lines = [new PurchaseReturnLineCreateDto { GoodsReceiptNoteLineId = 200, QuantityReturned = quantity }] };

        // Asking for 3 exceeds the 2 left after the earlier return; with a stock balance of 1 even
        // 2 is refused, and neither attempt moves stock.
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().CreatePurchaseReturnAsync(Return(3)));
        Assert.Equal("RICE has only 2 returnable quantity.", error.Message);

        _stock.On["GetBalanceAsync"] = _ => 1;
        error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().CreatePurchaseReturnAsync(Return(2)));
        Assert.Contains("enough available stock", error.Message);
        Assert.Empty(_repository.CallsTo("AddStockMovementAsync"));
    }
}

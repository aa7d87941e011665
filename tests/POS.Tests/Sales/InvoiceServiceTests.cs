/*
 * Drives InvoiceService through fakes prepared in the constructor: an outlet in the tenant's own
 * state, two products at 18% and 5% GST, enough stock, an open shift and a ledger with a mapped
 * cash account. AddAsync captures the invoice into _saved and GetByIdAsync returns it, so every
 * create or collect reads back what it just wrote. Database swaps the coupon fake for the real
 * repository over a fresh SQLite model. Service can take a real ShiftRepository in place of the
 * fake.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Application.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Sales;

/// <summary>
/// Invoices through InvoiceService with in-test repositories: GST split, bill discount
/// allocation, settlement rules, collections and the sales report. Coupon quotes and shift reads
/// run the project's repositories on an in-memory SQLite database.
/// </summary>
public class InvoiceServiceTests : IDisposable
{
    private readonly Fake<IInvoiceRepository> _invoices = Fake<IInvoiceRepository>.Create();
    private readonly Fake<IOwnerAdminRepository> _admin = Fake<IOwnerAdminRepository>.Create();
    private readonly Fake<ICustomerRepository> _customers = Fake<ICustomerRepository>.Create();
    private readonly Fake<IProductRepository> _products = Fake<IProductRepository>.Create();
    private readonly Fake<IStockMovementRepository> _movements = Fake<IStockMovementRepository>.Create();
    private readonly Fake<IShiftRepository> _shifts = Fake<IShiftRepository>.Create();
    private readonly Fake<IShiftService> _shiftService = Fake<IShiftService>.Create();
    private readonly Fake<IOperatingExpenseRepository> _expenses = Fake<IOperatingExpenseRepository>.Create();
    private readonly Fake<IFinancialAccountRepository> _accounts = Fake<IFinancialAccountRepository>.Create();
    private readonly TestWork _work = new();
    private readonly TestUser _user = new() { RoleCode = "OWNER", ClientTenantId = 7, Outlets = [5] };
    /// <summary>
    /// Same state as the tax profile below, which is why these sales come out Intra-State and split
    /// into CGST and SGST.
    /// </summary>
    private readonly Outlet _outlet = new() { Id = 5, ClientTenantId = 7, IsActive = true, Name = "Indiranagar", State = "Karnataka" };
    private readonly List<Product> _catalog =
    [
        new() { Id = 1, OutletId = 5, Name = "Coffee beans", HsnCode = "0901", TaxRate = 18, SellingPrice = 100, PurchasePrice = 60 },
        new() { Id = 2, OutletId = 5, Name = "Tea", HsnCode = "0902", TaxRate = 5, SellingPrice = 50, PurchasePrice = 20 }
    ];
    /// <summary>
    /// The last invoice added; GetByIdAsync serves it back, and a test may seed it directly.
    /// </summary>
    private Invoice? _saved;
    /// <summary>
    /// Kept open for the whole test because an in-memory SQLite database exists only while its
    /// connection is open; Dispose closes it.
    /// </summary>
    private SqliteConnection? _connection;

    public InvoiceServiceTests()
    {
        _invoices.On["GetOutletAsync"] = _ => _outlet;
        _invoices.On["GetNextInvoiceNumberAsync"] = _ => "INV-000001";
        // Id 41 is set on add, which is why stock movements later point at 41.
        _invoices.On["AddAsync"] = args => { _saved = (Invoice)args[0]!; _saved.Id = 41; return null; };
        _invoices.On["GetByIdAsync"] = _ => _saved;
        _admin.On["GetReceiptTemplateSettingsAsync"] = _ => new ReceiptTemplateSettingsDto();
        _admin.On["GetClientTaxProfileAsync"] = _ => new ClientTaxProfileDto { IsGstRegistered = true, Gstin = "29ABCDE1234F1Z5", State = "Karnataka" };
        _admin.On["GetTaxRulesAsync"] = _ => new List<TaxRuleDto>();
        _admin.On["GetGstAmendmentsAsync"] = _ => new List<GstAmendmentDto>();
        // Unknown ids give null, as product 99 does in the coupon quote test.
        _products.On["GetByIdAsync"] = args => _catalog.SingleOrDefault(x => x.Id == (int)args[0]!);
        // A balance of 100 for every product, more than any sale here takes.
        _movements.On["GetBalanceAsync"] = _ => 100;
        _shiftService.On["RequireUsableOpenShiftAsync"] = _ => new ShiftSummaryDto { Id = 9, OutletId = 5 };
        // Ids run from 100 in list order, so CASH, the eighth code, gets 107, the account the cash
        // mapping below points to.
        _accounts.On["GetAccountsAsync"] = _ => new[] { "RECEIVABLE", "SALES_REVENUE", "OUTPUT_CGST", "OUTPUT_SGST", "OUTPUT_UTGST", "OUTPUT_IGST", "OUTPUT_CESS", "CASH" }
            .Select((code, index) => new FinancialAccount { Id = 100 + index, ClientTenantId = 7, OutletId = 5, Code = code, Name = code, IsActive = true }).ToList();
        _accounts.On["GetMappingsAsync"] = _ => new List<PaymentAccountMappingDto> { new() { OutletId = 5, PaymentMethod = "Cash", FinancialAccountId = 107 } };
        _accounts.On["GetPeriodsAsync"] = _ => new List<AccountingPeriodDto>();
    }

    public void Dispose() => _connection?.Dispose();

    /// <summary>
    /// The project's model in an in-memory SQLite database holding the rows given; coupons are
    /// quoted from it by OwnerAdminRepository.
    /// </summary>
    private PosDbContext Database(params object[] rows)
    {
        _connection = new SqliteConnection("Data Source=:memory:");
        _connection.Open();
        var db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(_connection).Options);
        // EnsureCreated builds the project's whole model on the open connection before the given
        // rows are saved.
        db.Database.EnsureCreated();
        db.AddRange(rows);
        db.SaveChanges();
        var coupons = new OwnerAdminRepository(db, _user);
        // From here on, coupon quotes go to the real repository over this database, scoped by the
        // test user.
        _admin.On["QuoteCouponRedemptionAsync"] = args => coupons.QuoteCouponRedemptionAsync((CouponRedemptionQuoteDto)args[0]!, (bool)args[1]!);
        return db;
    }

    /// <summary>
    /// Pass a real ShiftRepository to read shifts from a database; otherwise the fake is used.
    /// </summary>
    private InvoiceService Service(IShiftRepository? shifts = null) => new(
        _invoices.Object, _admin.Object, _customers.Object, _products.Object, _movements.Object,
        Fake<IRetailInventoryRepository>.Create().Object, Fake<ITenantFeatureRepository>.Create().Object,
        shifts ?? _shifts.Object, _shiftService.Object, _expenses.Object, _accounts.Object,
        Fake<IGstComplianceRepository>.Create().Object, _user, _work.Recorder.Object, new TestReplayContext(), _work.UnitOfWork.Object);

    /// <summary>
    /// Two coffee at 100 and one tea at 50 make a subtotal of 250 before discount and tax.
    /// </summary>
    private static CreateInvoiceDto Sale(decimal discount, decimal paid) => new()
    {
        CommandId = Guid.NewGuid(), OutletId = 5, Discount = discount, AmountPaid = paid, PaymentMethod = PaymentMethod.Cash,
        Items =
        [
            new() { ProductId = 1, Quantity = 2, UnitPrice = 100 },
            new() { ProductId = 2, Quantity = 1, UnitPrice = 50 }
        ]
    };

    [Fact]
    public async Task Sale_spreads_the_bill_discount_before_gst_and_splits_each_line_into_cgst_and_sgst()
    {
        var invoice = await Service().CreateAsync(Sale(discount: 25, paid: 259.65m));

        // Subtotal 250 less 25: line one takes 20 (200/250 of it), the last line the remaining 5.
        Assert.Equal(new[] { 180m, 45m }, _saved!.Items.Select(x => x.TaxableAmount));
        // 18% of 180 is 32.40, split evenly; 5% of 45 is 2.25, CGST takes the rounded half 1.12
        // and SGST the remainder 1.13.
        Assert.Equal(new[] { 16.20m, 1.12m }, _saved.Items.Select(x => x.CgstAmount));
        Assert.Equal(new[] { 16.20m, 1.13m }, _saved.Items.Select(x => x.SgstAmount));
        // Tax of 32.40 and 2.25 on a taxable 225 gives 34.65 and a grand total of 259.65. Since
        // that is paid exactly, the status is Paid.
        Assert.Equal(34.65m, invoice.Tax);
        Assert.Equal(259.65m, invoice.GrandTotal);
        // No customer is given, so the document type is B2C.
        Assert.Equal("B2C", invoice.GstDocumentType);
        Assert.Equal("Intra-State", invoice.GstSupplyType);
        Assert.Equal(PaymentStatus.Paid, invoice.PaymentStatus);
        Assert.Equal("Tea", _saved.Items.Last().ReceiptItemNameSnapshot);
        // One stock movement per tracked line, recorded as a sale of the invoice.
        var movements = _movements.CallsTo("AddAsync").Select(args => (StockMovement)args[0]!).ToList();
        Assert.Equal(new[] { 2, 1 }, movements.Select(x => x.Quantity));
        // Both movements point at invoice 41, the id AddAsync assigned.
        Assert.All(movements, movement => Assert.Equal((int?)41, movement.ReferenceId));
    }

    [Fact]
    public async Task Unpaid_balance_needs_a_registered_customer_and_a_changed_total_is_refused()
    {
        // With no discount the total is 236 + 52.50 = 288.50. Paying 100 leaves a balance, and
        // there is no customer to owe it.
        var credit = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().CreateAsync(Sale(discount: 0, paid: 100)));
        Assert.Contains("registered customer", credit.Message);

        var stale = Sale(discount: 0, paid: 0);
        // 290 differs from the computed 288.50, and the expected error is the total check's.
        stale.ExpectedGrandTotal = 290m;
        var changed = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().CreateAsync(stale));
        Assert.Contains("total changed", changed.Message);
        // Neither refused sale reached AddAsync.
        Assert.Null(_saved);
    }

    [Fact]
    public async Task Collection_is_capped_at_the_balance_and_a_retried_command_adds_no_second_payment()
    {
        // A seeded invoice of 500 with 300 already paid leaves 200 open.
        _saved = new Invoice { Id = 41, OutletId = 5, InvoiceNumber = "INV-9", GrandTotal = 500, PaymentStatus = PaymentStatus.Partial };
        _saved.Payments.Add(new Payment { Amount = 300, Method = PaymentMethod.Cash });
        var request = new CollectInvoicePaymentDto { CommandId = Guid.NewGuid(), Amount = 400, Method = PaymentMethod.Upi, ReferenceNumber = " UTR1 " };

        // 400 is asked for, but only the 200 balance is taken and the reference is trimmed. The
        // retry reuses the CommandId, so it adds no payment and records nothing more.
        var collected = await Service().CollectPaymentAsync(41, request);
        var retried = await Service().CollectPaymentAsync(41, request);

        Assert.Equal(new[] { 300m, 200m }, _saved.Payments.Select(x => x.Amount));
        Assert.Equal("UTR1", _saved.Payments.Last().ReferenceNumber);
        Assert.Equal(PaymentStatus.Paid, collected.PaymentStatus);
        Assert.Equal(500m, retried.PaidAmount);
        Assert.Single(_work.Recorder.CallsTo("RecordAsync"));

        // Credit is not accepted as a way to collect a payment.
        var credit = new CollectInvoicePaymentDto { CommandId = Guid.NewGuid(), Amount = 10, Method = PaymentMethod.Credit };
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().CollectPaymentAsync(41, credit));
    }

    [Fact]
    public async Task Sales_report_separates_coupon_discount_credit_due_refunds_and_net_item_quantities()
    {
        var now = DateTime.UtcNow;
        // Coupon sale: 1000 less the coupon's 100 plus 90 tax gives 990; 500 is paid in cash,
        // leaving 490 on credit.
        var couponSale = new Invoice { OutletId = 5, InvoiceDate = now, SubTotal = 1000, Discount = 100, Tax = 90, GrandTotal = 990, CouponCode = "WELCOME" };
        couponSale.Payments.Add(new Payment { Amount = 500, Method = PaymentMethod.Cash });
        couponSale.Items.Add(new InvoiceItem { ProductId = 1, ProductNameSnapshot = "Coffee beans", Quantity = 10, LineTotal = 1000, TaxRate = 18, GstType = "CGST + SGST" });
        var cashSale = new Invoice { OutletId = 5, InvoiceDate = now, SubTotal = 200, Tax = 10, GrandTotal = 210 };
        cashSale.Payments.Add(new Payment { Amount = 210, Method = PaymentMethod.Upi });
        cashSale.Items.Add(new InvoiceItem { ProductId = 2, ProductNameSnapshot = "Tea", Quantity = 4, LineTotal = 200, TaxRate = 5, GstType = "CGST + SGST" });
        // A return of three coffee, refunded 105 in cash.
        var refund = new Invoice { OutletId = 5, InvoiceDate = now, IsSalesReturn = true, SubTotal = 100, Tax = 5, GrandTotal = 105 };
        refund.Payments.Add(new Payment { Amount = 105, Method = PaymentMethod.Cash });
        refund.Items.Add(new InvoiceItem { ProductId = 1, Quantity = 3, LineTotal = 100 });
        // The fake also returns an outlet 6 invoice. The report for outlet 5 still counts two
        // invoices, so the service filters by outlet itself.
        _invoices.On["GetAllAsync"] = _ => new List<Invoice> { couponSale, cashSale, refund, new() { OutletId = 6, InvoiceDate = now, GrandTotal = 999 } };
        _expenses.On["GetAsync"] = _ => new List<OperatingExpense>();
        _shifts.On["GetForPeriodAsync"] = _ => new List<ShiftSession>();

        var report = await Service().GetSalesReportAsync(new SalesReportRequestDto
        {
            Period = "custom", FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Today.AddDays(1), OutletId = 5
        });

        Assert.Equal((2, 1), (report.Summary.InvoiceCount, report.Summary.ReturnCount));
        Assert.Equal((100m, 0m), (report.Summary.CouponDiscount, report.Summary.ManualDiscount));
        // 900 from the coupon sale plus 200 from the UPI sale; the return is reported apart rather
        // than subtracted.
        Assert.Equal(1100m, report.Summary.NetSalesBeforeTax);
        Assert.Equal((710m, 490m), (report.Summary.PaidAmount, report.Summary.CreditDue));
        Assert.Equal((105m, 105m), (report.Summary.ReturnAmount, report.Summary.RefundedAmount));
        Assert.Equal(new[] { "Cash", "UPI" }, report.Payments.Select(x => x.MethodName));
        // Cash 500 and UPI 210 out of 710 collected give 70.42% and 29.58%; the refund's cash
        // takes no part in this split.
        Assert.Equal(new[] { 70.42m, 29.58m }, report.Payments.Select(x => x.Percentage));
        Assert.Equal(new[] { 5m, 18m }, report.Taxes.Select(x => x.TaxRate));
        var coffee = report.TopItems.Single(x => x.ProductId == 1);
        // The returned quantity comes from the return invoice's line for product 1.
        Assert.Equal((10, 3, 7), (coffee.SoldQuantity, coffee.ReturnedQuantity, coffee.NetQuantity));
        Assert.Equal("WELCOME", Assert.Single(report.Coupons).Code);
    }

    [Fact]
    public async Task Counter_quote_applies_a_percent_coupon_before_gst_and_refuses_a_table_outside_restaurant_mode()
    {
        _user.Permissions.Add("pos.coupon.redeem");
        // The request's lower-case "ten" still finds this TEN coupon.
        Database(new DiscountCoupon { Code = "TEN", Name = "Ten off", DiscountType = "Percent", Value = 10, StartsAt = DateTime.UtcNow.AddDays(-1) });
        var request = new CounterCheckoutQuoteRequest
        {
            OutletId = 5, CouponCode = "ten", SaleMode = "Retail",
            Items = [new() { ProductId = 1, Quantity = 1 }, new() { ProductId = 1, Quantity = 1 }, new() { ProductId = 99, Quantity = 1 }]
        };

        var quote = await Service().QuoteCounterCheckoutAsync(request);

        // The two lines of product 1 merge, the unknown product is left out; 10% of 200 comes
        // off before 18% GST.
        var line = Assert.Single(quote.Items);
        Assert.Equal(2, line.Quantity);
        Assert.Equal((200m, 20m, "TEN"), (quote.SubTotal, quote.Discount, quote.CouponCode));
        // A taxable 180 at 18% gives 32.40, split 16.20 each; 180 + 32.40 = 212.40.
        Assert.Equal((16.20m, 16.20m), (quote.CgstAmount, quote.SgstAmount));
        Assert.Equal(212.40m, quote.GrandTotal);

        // A dining table on a Retail sale is refused. The single coupon quote call shows the
        // refusal comes before the coupon is looked up.
        request.DiningTableId = 3;
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().QuoteCounterCheckoutAsync(request));
        Assert.Single(_admin.CallsTo("QuoteCouponRedemptionAsync"));
    }

    [Fact]
    public async Task Counter_quote_prices_a_coupon_on_its_category_and_minimum_bill_as_the_sale_does()
    {
        _user.Permissions.Add("pos.coupon.redeem");
        var beans = new Category { Id = 3, Name = "Beans" };
        _catalog[0].CategoryId = beans.Id;
        // The coupon is limited to the Beans category with a 200 minimum, which the two coffee at
        // 100 meet on their own.
        Database(_outlet, beans, new DiscountCoupon { ClientTenantId = 7, Code = "BEANS", Name = "Beans", DiscountType = "Percent", Value = 10, MinimumSubtotal = 200, CategoryId = beans.Id, StartsAt = DateTime.UtcNow.AddDays(-1) });
        var request = new CounterCheckoutQuoteRequest { OutletId = 5, CouponCode = "BEANS", Items = [new() { ProductId = 1, Quantity = 2 }, new() { ProductId = 2, Quantity = 1 }] };

        var quote = await Service().QuoteCounterCheckoutAsync(request);
        // The sale pays and expects exactly the quoted total: 212.40 for coffee plus 52.50 for
        // tea, 264.90.
        var sale = Sale(discount: 0, paid: quote.GrandTotal);
        sale.CouponCode = "BEANS";
        sale.ExpectedGrandTotal = quote.GrandTotal;
        var invoice = await Service().CreateAsync(sale);

        // 10% of the beans' 200 only, not of the 250 bill; the sale charges the quoted total.
        Assert.Equal((20m, 20m), (quote.Discount, invoice.Discount));
        Assert.Equal(quote.GrandTotal, invoice.GrandTotal);
        // Without the coffee only 50 of tea remains, so the coupon no longer applies and the quote
        // is refused.
        request.Items.RemoveAt(0);
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().QuoteCounterCheckoutAsync(request));
    }

    [Fact]
    public async Task A_shifts_invoices_list_their_outlet_customer_items_and_allocated_payments()
    {
        var beans = new Category { Id = 3, Name = "Beans" };
        _catalog[0].CategoryId = beans.Id;
        // No id is set here; SaveChanges assigns one, which GetByShiftAsync then uses.
        var shift = new ShiftSession { ClientTenantId = 7, OutletId = 5, ShiftNumber = "S-1", OpenedAt = DateTime.UtcNow.AddHours(-1) };
        var invoice = new Invoice { ClientTenantId = 7, OutletId = 5, ShiftSession = shift, Customer = new Customer { Name = "Asha", PhoneNumber = "9800000001" }, InvoiceNumber = "INV-1", InvoiceDate = DateTime.UtcNow, GrandTotal = 500 };
        invoice.Items.Add(new InvoiceItem { ProductId = 1, Quantity = 3 });
        invoice.Payments.Add(new Payment { Amount = 300 });
        // 300 paid directly plus 200 allocated from receivables, listed together as 500.
        invoice.ReceivableAllocations.Add(new ReceivableAllocation { ClientTenantId = 7, OutletId = 5, Amount = 200 });
        var db = Database(_outlet, beans, _catalog[0], invoice);
        // Clearing the tracker makes the repository load everything from the database instead of
        // reusing tracked objects.
        db.ChangeTracker.Clear();

        var listed = Assert.Single(await Service(new ShiftRepository(db, _user)).GetByShiftAsync(shift.Id));

        // ItemCount 3 is the quantity on the single line.
        Assert.Equal(("Indiranagar", "Asha", 3, 500m), (listed.OutletName, listed.CustomerName, listed.ItemCount, listed.PaidAmount));
    }

    [Fact]
    public async Task A_sales_report_for_outlet_zero_reconciles_the_shifts_of_every_outlet()
    {
        // Outlet 6 is missing from the user's Outlets list, yet its shift is still reconciled
        // below.
        var db = Database(_outlet, new Outlet { Id = 6, ClientTenantId = 7, Name = "Jayanagar" },
            new ShiftSession { ClientTenantId = 7, OutletId = 5, ShiftNumber = "S-1", OpenedAt = DateTime.UtcNow },
            new ShiftSession { ClientTenantId = 7, OutletId = 6, ShiftNumber = "S-2", OpenedAt = DateTime.UtcNow });
        _invoices.On["GetAllAsync"] = _ => new List<Invoice>();
        _expenses.On["GetAsync"] = _ => new List<OperatingExpense>();

        // OutletId 0 asks for every outlet.
        var report = await Service(new ShiftRepository(db, _user)).GetSalesReportAsync(new SalesReportRequestDto
        {
            Period = "custom", FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Today.AddDays(1), OutletId = 0
        });

        // Each outlet gets its own row, with its one shift counted as open.
        Assert.Equal(new[] { (5, 1), (6, 1) }, report.DailyReconciliation.Select(x => (x.OutletId, x.OpenShiftCount)));
    }
}

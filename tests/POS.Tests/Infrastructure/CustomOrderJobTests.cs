/*
 * Drives CustomOrderService through a custom order's whole life on the project's EF Core model,
 * created in a private in-memory SQLite database. Each step checks the rules the service enforces,
 * and the last checks the accounting entries it leaves behind. The constructor keeps the
 * connection open for the test's lifetime, because an in-memory SQLite database lives only as long
 * as its connection, and seeds one outlet, category and product in tenant 1. xUnit builds a new
 * instance for each test, so every test starts on its own database. Move and Pay wrap transitions
 * and payments with fresh command ids so that no call is taken as a replay.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Tests.Infrastructure;

/// <summary>
/// The custom-order job end to end through CustomOrderService, on the project's own model created
/// in an in-memory SQLite database.
/// </summary>
public sealed class CustomOrderJobTests : IDisposable
{
    /// <summary>
    /// This connection owns the in-memory database: closing it discards every table and row.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly PosDbContext _db;
    private readonly CustomOrderService _service;
    private readonly int _outlet;
    private readonly int _productId;
    /// <summary>
    /// The promised date, three days after today's UTC date.
    /// </summary>
    private readonly DateTime _promise = DateTime.UtcNow.Date.AddDays(3);

    public CustomOrderJobTests()
    {
        // Opened before the context uses it, so EnsureCreated and every later call share one
        // database.
        _connection.Open();
        _db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(_connection).Options);
        // Builds the tables from the model itself, not from the migrations.
        _db.Database.EnsureCreated();
        var outlet = new Outlet { Name = "Main", ClientTenantId = 1 };
        _db.Outlets.Add(outlet);
        // Each row is saved before the next so that its generated Id is known when the dependent
        // row is built.
        _db.SaveChanges();
        var category = new Category { Name = "Cakes", ClientTenantId = 1, OutletId = outlet.Id };
        _db.Categories.Add(category);
        _db.SaveChanges();
        // The product's 5% tax rate is what the quote applies to its price.
        var product = new Product { Name = "Custom cake", ClientTenantId = 1, CategoryId = category.Id, TaxRate = 5m };
        _db.Products.Add(product);
        _db.SaveChanges();
        (_outlet, _productId) = (outlet.Id, product.Id);
        _service = new CustomOrderService(_db);
    }

    public void Dispose()
    {
        // The context is released before the connection that holds its database.
        _db.Dispose();
        _connection.Dispose();
    }

    /// <summary>
    /// One line of 1 × 900 at 5% tax, which the tests expect to total 945; the command id and
    /// design are the parts the replay test varies.
    /// </summary>
    private CustomOrderCreateRequest Brief(Guid command, string design = "Rose cake") =>
        new(command, "asha rao", "9876543210", "", "Birthday", design, "Vanilla", "Round", "Cream", "", "", "", "",
            1m, 8, _promise, "Pickup", "", "", "", "", "", "", "", "", 0m, 0m, "", "", "", 0m, 0m, 0m, "",
            [new CustomOrderLineInput(design, 1m, 900m, 5m, null, null)], [], null, "Counter");

    private Task<CustomOrder> Move(CustomOrder order, string status, string note = "") =>
        _service.TransitionAsync(1, _outlet, new CustomOrderTransitionRequest(Guid.NewGuid(), order.Id, status, note, null), "Staff", default);

    /// <summary>
    /// Every payment is an Advance; a non-cash method needs a reference to pass.
    /// </summary>
    private Task<CustomOrder> Pay(CustomOrder order, decimal amount, string method = "Cash", string reference = "") =>
        _service.RecordPaymentAsync(1, _outlet, new CustomOrderPaymentRequest
        { CommandId = Guid.NewGuid(), OrderId = order.Id, Amount = amount, Method = method, Reference = reference, Kind = "Advance" }, "Staff", default);

    [Fact]
    public async Task An_order_is_quoted_paid_approved_produced_and_invoiced_with_balanced_accounts()
    {
        var order = await _service.CreateAsync(1, _outlet, Brief(Guid.NewGuid()), "Staff", default);
        // Draft with 900 + 45 tax = 945, the customer name stored upper-cased, and five production
        // tasks.
        Assert.Equal(("Draft", 945m, "ASHA RAO", 5), (order.Status, order.TotalAmount, order.CustomerName, order.ProductionTasks.Count));

        // Quoting needs the order's current UpdatedAtUtc; a price of 1000 at the product's 5%
        // gives tax 50 and total 1050.
        order = await _service.QuoteAsync(1, _outlet, new CustomOrderQuoteRequest
        { CommandId = Guid.NewGuid(), OrderId = order.Id, ExpectedUpdatedAtUtc = order.UpdatedAtUtc, ProductId = _productId, Price = 1000m, AdvanceRequired = 500m }, "Staff", default);
        Assert.Equal(("Quoted", 1000m, 50m, 1050m), (order.Status, order.Subtotal, order.TaxAmount, order.TotalAmount));

        order = await Move(order, "Confirmed", "Customer accepted on call");
        // A confirmed order cannot start production before both an advance and design approval.
        var gate = await Assert.ThrowsAsync<InvalidOperationException>(() => Move(order, "Production"));
        Assert.Contains("advance and design approval", gate.Message);
        // 1050.01 is one hundredth over the 1050 total; a UPI payment without a reference is
        // refused as well.
        Assert.Contains("exceeds", (await Assert.ThrowsAsync<InvalidOperationException>(() => Pay(order, 1050.01m))).Message);
        Assert.Contains("reference is required", (await Assert.ThrowsAsync<InvalidOperationException>(() => Pay(order, 500m, "UPI"))).Message);
        order = await Pay(order, 500m);
        // Paid, but the outlet has no booking channel, so design approval is still required.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Move(order, "Production"));
        // The approved proof is what lets the next move into Production succeed.
        order = await _service.ProofAsync(1, _outlet, new CustomOrderProofRequest(Guid.NewGuid(), order.Id, "Customer approved", [], "Approve", null) { ProofStatus = "Approved" }, "Staff", default);
        order = await Move(order, "Production");
        // Completed is not reachable by a transition; only final invoicing reaches it.
        Assert.Contains("final invoicing", (await Assert.ThrowsAsync<InvalidOperationException>(() => Move(order, "Completed"))).Message);
        order = await Move(await Move(order, "QualityCheck"), "Ready");

        var complete = new CustomOrderCompleteRequest { CommandId = Guid.NewGuid(), OrderId = order.Id };
        // Linking the invoice needs the full amount collected, and only 500 of 1050 is paid so
        // far.
        Assert.Contains("Full collection", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.LinkInvoiceAsync(1, _outlet, complete, 41, "INV-41", "Staff", default))).Message);
        // The remaining 550 by card, with its reference, brings the paid amount to 1050.
        order = await Pay(order, 550m, "Card", "TXN-9");
        order = await _service.LinkInvoiceAsync(1, _outlet, complete, 41, "INV-41", "Staff", default);
        Assert.Equal(("Completed", "INV-41", 1050m), (order.Status, order.InvoiceNumber, order.PaidAmount));

        var detail = await _service.DetailsAsync(1, _outlet, order.Id, default);
        // The ledger balances: total debits equal total credits.
        Assert.Equal(detail.AccountEntries.Sum(x => x.Debit), detail.AccountEntries.Sum(x => x.Credit));
        // The 1050 splits into 50 of output tax and 1000 of revenue.
        Assert.Equal(50m, detail.AccountEntries.Single(x => x.AccountCode == "OUTPUT_TAX").Credit);
        Assert.Equal(1000m, detail.AccountEntries.Single(x => x.AccountCode == "CUSTOM_ORDER_REVENUE").Credit);
        // The two payments debit card clearing and cash on hand, one account each.
        Assert.Equal(new[] { "CARD_CLEARING", "CASH_ON_HAND" }, detail.AccountEntries.Where(x => x.EntryType == "Payment" && x.Debit > 0).Select(x => x.AccountCode).Order());
        // With no filter, the completed order is not listed.
        Assert.Empty(await _service.ListAsync(1, _outlet, null, default));
    }

    [Fact]
    public async Task A_status_in_other_letter_case_meets_the_same_gates_and_is_stored_as_listed()
    {
        var order = await _service.CreateAsync(1, _outlet, Brief(Guid.NewGuid()), "Staff", default);
        order = await _service.QuoteAsync(1, _outlet, new CustomOrderQuoteRequest
        { CommandId = Guid.NewGuid(), OrderId = order.Id, ExpectedUpdatedAtUtc = order.UpdatedAtUtc, ProductId = _productId, Price = 1000m, AdvanceRequired = 500m }, "Staff", default);
        // Lower-case input is accepted and stored as Confirmed.
        order = await Move(order, "confirmed");
        Assert.Equal("Confirmed", order.Status);
        Assert.Contains("advance and design approval", (await Assert.ThrowsAsync<InvalidOperationException>(() => Move(order, "production"))).Message);
    }

    [Fact]
    public async Task Commands_replay_once_and_stale_or_foreign_requests_are_refused()
    {
        var command = Guid.NewGuid();
        var order = await _service.CreateAsync(1, _outlet, Brief(command), "Staff", default);
        // The same command id with the same content returns the existing order instead of creating
        // another.
        Assert.Equal(order.Id, (await _service.CreateAsync(1, _outlet, Brief(command), "Staff", default)).Id);
        Assert.Single(await _service.ListAsync(1, _outlet, null, default));
        // The same command id with a different design is refused.
        Assert.Contains("different content", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.CreateAsync(1, _outlet, Brief(command, "Tulip cake"), "Staff", default))).Message);
        // An expected timestamp one second off the stored UpdatedAtUtc is refused as changed.
        Assert.Contains("changed", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.QuoteAsync(1, _outlet, new CustomOrderQuoteRequest
            { CommandId = Guid.NewGuid(), OrderId = order.Id, ExpectedUpdatedAtUtc = order.UpdatedAtUtc.AddSeconds(-1), ProductId = _productId, Price = 1000m }, "Staff", default))).Message);
        // A tenant or outlet outside the caller's scope is refused before any order is read.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CreateAsync(2, _outlet, Brief(Guid.NewGuid()), "Staff", default));
        // Reading the order through a different outlet id is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GetForInvoiceAsync(1, _outlet + 1, order.Id, default));
    }
}

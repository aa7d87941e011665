/*
 * Tests ShiftService opening, closing and billing checks, with fakes for the repository, roster,
 * unit of work, recorder and guard. The repository handlers read _outlet, _invoices and
 * _parkedBills whenever they are called, so a test changes these fields to set up a case. The
 * previous closed shift's counted cash of 750 is the system opening amount. The cashier has a
 * staff id and outlet 3; the owner has neither. The replay context's OccurredAtUtc sets the moment
 * used for window and grace checks.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Tests.Admin;

public class ShiftServiceTests
{
    private readonly Fake<IShiftRepository> _repository = Fake<IShiftRepository>.Create();
    private readonly Fake<IShiftRosterService> _roster = Fake<IShiftRosterService>.Create();
    private readonly TestWork _work = new();
    private readonly TestReplayContext _replay = new();
    /// <summary>
    /// The default float is 1000, but the opening tests expect 750 from the last closed shift, so
    /// the previous counted cash takes priority.
    /// </summary>
    private readonly Outlet _outlet = new() { Id = 3, ClientTenantId = 1, Name = "Main", TimeZoneId = "UTC", DefaultCashFloat = 1000m };
    private readonly List<Invoice> _invoices = [];
    /// <summary>
    /// Read at call time by the GetOpenParkedBillCountAsync handler, so a test can change it
    /// between calls.
    /// </summary>
    private int _parkedBills;

    public ShiftServiceTests()
    {
        _repository.On["GetOutletAsync"] = _ => _outlet;
        _repository.On["GetLastClosedShiftAsync"] = _ => new ShiftSession { CountedCash = 750m, ClosedAt = DateTime.UtcNow.AddDays(-1) };
        _repository.On["GetInvoicesAsync"] = _ => _invoices;
        _repository.On["GetOpenParkedBillCountAsync"] = _ => _parkedBills;
        // Assigns id 11 when the shift is added, which is the id a saved shift would receive.
        _repository.On["AddAsync"] = args => { ((ShiftSession)args[0]!).Id = 11; return Task.CompletedTask; };
    }

    /// <summary>
    /// Each test builds the service for the user it needs. All of them share the same fakes and
    /// replay context.
    /// </summary>
    private ShiftService Service(TestUser user) => new(_repository.Object, _roster.Object, user, _work.Recorder.Object,
        _replay, _work.Guard.Object, _work.UnitOfWork.Object);

    private static TestUser Cashier() => new() { UserId = 7, StaffUserId = 7, RoleCode = "CASHIER", DisplayName = "Asha", ClientTenantId = 1, Outlets = [3] };

    private static TestUser Owner() => new() { UserId = 1, RoleCode = "OWNER", DisplayName = "Owner", ClientTenantId = 1 };

    private ShiftSession OpenShift(int? userId, int? staffUserId, decimal openingCash) => new()
    {
        Id = 11, OutletId = 3, ClientTenantId = 1, OpenedByUserId = userId, OpenedByStaffUserId = staffUserId,
        OpenedByName = "Opener", ShiftNumber = "SHIFT-1", OpeningCash = openingCash, OpenedAt = DateTime.UtcNow.AddHours(-1), Status = "Open"
    };

    /// <summary>
    /// Builds an invoice whose unpaid part is GrandTotal minus its payments. IsSalesReturn marks a
    /// refund.
    /// </summary>
    private static Invoice Sale(decimal total, bool isReturn, params (PaymentMethod Method, decimal Amount)[] payments) => new()
    {
        GrandTotal = total,
        IsSalesReturn = isReturn,
        Payments = payments.Select(payment => new Payment { Method = payment.Method, Amount = payment.Amount }).ToList()
    };

    [Fact]
    public async Task Open_by_cashier_takes_system_opening_cash_and_records_the_corrected_request()
    {
        var request = new OpenShiftDto { OutletId = 3, OpeningCash = 5000m };

        var summary = await Service(Cashier()).OpenAsync(request);

        var shift = (ShiftSession)_repository.CallsTo("AddAsync").Single()[0]!;
        Assert.Equal(750m, shift.OpeningCash);
        // The cashier's 5000 is overwritten with 750 in the entity, the request and the returned
        // summary.
        Assert.Equal(750m, request.OpeningCash);
        Assert.Equal(750m, summary.OpeningCash);
        Assert.Equal(7, shift.OpenedByStaffUserId);
        Assert.Equal("Open", shift.Status);
        // A cashier cannot override the amount, so there is no override to audit.
        Assert.Empty(_repository.CallsTo("AddCashAuditAsync"));
        var recorded = _work.Recorder.CallsTo("RecordAsync").Single();
        Assert.Equal(("Shift", "Open"), ((string)recorded[0]!, (string)recorded[1]!));
        // The recorder receives the same request object, so an offline replay sees the corrected
        // opening cash.
        Assert.Same(request, ((OutletOfflineShiftOpenOperationDto)recorded[3]!).Request);
        Assert.Single(_work.UnitOfWork.CallsTo("CommitTransactionAsync"));
    }

    [Fact]
    public async Task Opening_cash_override_needs_a_reason_and_is_audited()
    {
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() =>
            Service(Owner()).OpenAsync(new OpenShiftDto { OutletId = 3, OpeningCash = 900m }));
        // The owner's 900 differs from the system's 750, and without Notes there is no reason, so
        // the open is refused.
        Assert.Contains("opening cash override reason", error.Message);

        await Service(Owner()).OpenAsync(new OpenShiftDto { OutletId = 3, OpeningCash = 900m, Notes = "Float top-up" });

        var audit = (ShiftCashAuditLog)_repository.CallsTo("AddCashAuditAsync").Single()[0]!;
        Assert.Equal("OPENING_CASH_OVERRIDE", audit.ActionCode);
        // The audit records the difference as the override minus the system amount: 900 - 750 =
        // 150.
        Assert.Equal((750m, 900m, 150m), (audit.SystemAmount, audit.OverrideAmount, audit.Difference));
    }

    [Fact]
    public async Task Close_reconciles_cash_sales_returns_and_credit_and_keeps_named_lines()
    {
        var shift = OpenShift(userId: 1, staffUserId: null, openingCash: 500m);
        _repository.On["GetByIdAsync"] = _ => shift;
        _invoices.Add(Sale(1000m, false, (PaymentMethod.Cash, 600m)));
        _invoices.Add(Sale(700m, false, (PaymentMethod.Cash, 600m), (PaymentMethod.Card, 100m)));
        _invoices.Add(Sale(100m, true, (PaymentMethod.Cash, 100m)));

        var result = await Service(Owner()).CloseAsync(new CloseShiftDto
        {
            ShiftId = 11,
            CountedCash = 1550m,
            Notes = " Short counted ",
            ReconciliationLines =
            [
                new() { PaymentMode = " cash ", SystemAmount = 1600m, ManualAmount = 1550m, Difference = -50m },
                new() { PaymentMode = "  " },
                new() { PaymentMode = "upi", DisplayOrder = 0 }
            ]
        });

        // Cash is 600 + 600 - 100 for the return, giving 1100. Card is 100. Credit is the unpaid
        // balance: (1000 - 600) + (700 - 700) = 400. Total sales are 1000 + 700 - 100 = 1600.
        Assert.Equal((1100m, 100m, 400m, 1600m), (shift.CashSales, shift.CardSales, shift.CreditSales, shift.TotalSales));
        // The return is not counted as an invoice.
        Assert.Equal(2, shift.InvoiceCount);
        // Expected cash is 500 opening plus 1100 cash sales, which is 1600. Counting 1550 gives a
        // variance of -50.
        Assert.Equal((1600m, -50m), (shift.ExpectedCash, shift.CashVariance));
        Assert.Equal("Closed", result.Status);
        Assert.Equal("Short counted", shift.Notes);
        // The blank line is dropped, " cash " is trimmed, labels default to the mode, and display
        // orders are renumbered 1 and 2 regardless of the input.
        Assert.Equal(new[] { ("cash", "cash", 1), ("upi", "upi", 2) },
            shift.ReconciliationLines.Select(line => (line.PaymentMode, line.PaymentLabel, line.DisplayOrder)).ToArray());
        var audit = (ShiftCashAuditLog)_repository.CallsTo("AddCashAuditAsync").Single()[0]!;
        Assert.Equal(("CLOSING_CASH_OVERRIDE", -50m), (audit.ActionCode, audit.Difference));
    }

    [Fact]
    public async Task Close_without_settlement_rights_uses_system_totals_and_refuses_open_parked_bills()
    {
        var shift = OpenShift(userId: 7, staffUserId: 7, openingCash: 200m);
        _repository.On["GetByIdAsync"] = _ => shift;
        _invoices.Add(Sale(300m, false, (PaymentMethod.Cash, 250m), (PaymentMethod.UPI, 50m)));
        var request = new CloseShiftDto { ShiftId = 11, CountedCash = 10m, Notes = "" };

        _parkedBills = 2;
        var refused = await Assert.ThrowsAsync<BusinessRuleException>(() => Service(Cashier()).CloseAsync(request));
        // Two open parked bills block the close, and the count appears in the message.
        Assert.Contains("Resolve 2 parked bill(s)", refused.Message);

        _parkedBills = 0;
        await Service(Cashier()).CloseAsync(request);

        // The cashier's count of 10 is ignored. Counted cash becomes the system figure of 200
        // opening + 250 cash = 450, so the variance is 0.
        Assert.Equal((450m, 0m), (shift.CountedCash, shift.CashVariance));
        // Without settlement rights the standard lines are generated in this order.
        Assert.Equal(new[] { "cash", "card", "upi", "credit" }, shift.ReconciliationLines.Select(line => line.PaymentMode).ToArray());
        // Each line's manual amount equals its system amount, so UPI takes the 50 paid by UPI.
        Assert.Equal(50m, shift.ReconciliationLines.Single(line => line.PaymentMode == "upi").ManualAmount);
        Assert.Empty(_repository.CallsTo("AddCashAuditAsync"));
        Assert.Contains("system-controlled", shift.Notes);
    }

    [Fact]
    public async Task Billing_is_blocked_once_the_shift_passes_its_late_close_allowance()
    {
        var today = DateTime.UtcNow.Date;
        _outlet.ShiftStartTime = "09:00";
        _outlet.ShiftEndTime = "17:00";
        _outlet.ShiftGraceMinutes = 15;
        _outlet.AllowOvernightShift = false;
        _outlet.BlockSalesAfterShiftGrace = true;
        var shift = OpenShift(userId: 7, staffUserId: 7, openingCash: 0m);
        shift.OpenedAt = today.AddHours(9.5);
        _repository.On["GetOpenShiftAsync"] = _ => shift;

        _replay.OccurredAtUtc = today.AddHours(17).AddMinutes(10);
        var summary = await Service(Cashier()).RequireUsableOpenShiftAsync(3);
        // At 17:10, 10 minutes past the 17:00 end, the 15-minute grace has not run out.
        Assert.False(summary.IsCloseOverdue);
        Assert.Equal(today.AddHours(17), summary.ExpectedCloseAtUtc);

        _replay.OccurredAtUtc = today.AddHours(17).AddMinutes(16);
        // At 17:16 the grace is exceeded, and with BlockSalesAfterShiftGrace set, billing is
        // refused.
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service(Cashier()).RequireUsableOpenShiftAsync(3));
        Assert.Contains("past its late-close allowance", error.Message);

        // A manual open after the window's end closes at the next day's end time.
        _outlet.AllowManualShiftOpen = true;
        shift.OpenedAt = today.AddHours(18);
        _replay.OccurredAtUtc = today.AddHours(18).AddMinutes(30);
        summary = await Service(Cashier()).RequireUsableOpenShiftAsync(3);
        // Opened at 18:00, after the 17:00 end, so the expected close is 17:00 the next day.
        Assert.Equal(today.AddDays(1).AddHours(17), summary.ExpectedCloseAtUtc);
    }

    [Fact]
    public async Task Open_outside_the_window_is_refused_unless_manual_open_is_allowed_for_a_manager()
    {
        var now = DateTime.UtcNow;
        // The window is set to start two hours from now, so opening now falls outside it.
        _outlet.ShiftStartTime = now.AddHours(2).ToString("HH:mm");
        _outlet.ShiftEndTime = now.AddHours(3).ToString("HH:mm");
        _outlet.AllowOvernightShift = false;
        _outlet.AllowManualShiftOpen = false;

        var blocked = await Assert.ThrowsAsync<BusinessRuleException>(() => Service(Cashier()).OpenAsync(new OpenShiftDto { OutletId = 3 }));
        Assert.Contains("allows shift opening only during", blocked.Message);

        _outlet.AllowManualShiftOpen = true;
        var cashierRefused = await Assert.ThrowsAsync<BusinessRuleException>(() => Service(Cashier()).OpenAsync(new OpenShiftDto { OutletId = 3 }));
        // Manual open is now allowed, but the cashier role still cannot use it.
        Assert.Contains("Manual open is allowed only for", cashierRefused.Message);

        var manager = Cashier();
        manager.RoleCode = "MANAGER";
        // The same user with the MANAGER role may open outside the window.
        var opened = await Service(manager).OpenAsync(new OpenShiftDto { OutletId = 3 });
        Assert.Equal("Open", opened.Status);
    }
}

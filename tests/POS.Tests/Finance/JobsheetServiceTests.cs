/*
 * Tests JobsheetService against Fake repositories, where On maps a method name to a handler and
 * CallsTo returns the argument arrays of each recorded call. The constructor wires one outlet, one
 * stored jobsheet with Id 9 and an AddAsync handler that keeps the new entity and gives it Id 5.
 * Service(user) builds a fresh service over the same fakes, so calls recorded by several services
 * in one test add up. The tests cover numbering from the outlet series, replay of an accepted
 * operation, intake validation with rollback, edit limits, delivery, finalizing, receivable
 * collection, and permission and outlet checks.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Finance;

public class JobsheetServiceTests
{
    private const string BaseUrl = "https://pos.test/";
    private readonly Fake<IJobsheetRepository> _repository = Fake<IJobsheetRepository>.Create();
    private readonly Fake<IFinancialAccountRepository> _accounts = Fake<IFinancialAccountRepository>.Create();
    /// <summary>
    /// TestWork supplies the unit of work, recorder and guard fakes that every service here shares.
    /// </summary>
    private readonly TestWork _work = new();
    private readonly Outlet _outlet = new() { Id = 3, ClientTenantId = 1, Name = "Main" };
    /// <summary>
    /// Every GetByIdAsync returns this entity, whatever id is asked for. Tests change its Status
    /// and AdvancePaymentMethod, and xUnit builds a new instance for each test, so those changes
    /// stay within one test.
    /// </summary>
    private readonly Jobsheet _stored = new()
    {
        Id = 9, ClientTenantId = 1, OutletId = 3, JobsheetNumber = "JOB0001", PublicToken = Guid.NewGuid(),
        CustomerName = "ASHA", Mobile = "9876543210", Status = "Repairing", AdvanceAmount = 500m,
        AdvancePaymentMethod = "Cash", ReceivedBy = "Original Clerk"
    };
    /// <summary>
    /// Set only by the AddAsync handler. It stays null in tests that never create a jobsheet.
    /// </summary>
    private Jobsheet? _added;

    public JobsheetServiceTests()
    {
        _repository.On["GetOutletAsync"] = _ => _outlet;
        _repository.On["GetByIdAsync"] = _ => _stored;
        _repository.On["AddAsync"] = args => { _added = (Jobsheet)args[0]!; _added.Id = 5; return Task.CompletedTask; };
        // The first argument picks the job: 0 gives none, 5 the entity just added, any other id
        // the stored one. After a create, the captured state therefore shows the new jobsheet.
        _repository.On["CaptureSyncStateAsync"] = args => new OutletJobsheetStateDto
        {
            Job = (int)args[0]! switch { 0 => null, 5 => _added, _ => _stored }
        };
    }

    private JobsheetService Service(TestUser user) =>
        new(_repository.Object, _accounts.Object, user, _work.UnitOfWork.Object, _work.Recorder.Object, _work.Guard.Object);

    /// <summary>
    /// Lists no outlets or permissions. The tests that use it rely on the OWNER role alone.
    /// </summary>
    private static TestUser Owner() => new() { RoleCode = "OWNER", DisplayName = "Ravi", ClientTenantId = 1 };

    /// <summary>
    /// Limited to outlet 3, the outlet of both the stored jobsheet and the intake.
    /// </summary>
    private static TestUser Staff(params string[] permissions) =>
        new() { RoleCode = "TECHNICIAN", DisplayName = "Tech", ClientTenantId = 1, Outlets = [3], Permissions = [.. permissions] };

    /// <summary>
    /// Uses lower-case, padded values so the tests can see normalization: the name is trimmed and
    /// upper-cased, and "upi" is stored as "Online".
    /// </summary>
    private static JobsheetUpsertDto Intake() => new()
    {
        OperationId = Guid.NewGuid(), OutletId = 3, CustomerName = " ravi kumar ", Mobile = "9876543210",
        DeviceType = "phone", Brand = "samsung", ModelName = "a52", ReportedFault = "screen broken",
        EstimatedAmount = 1000m, AdvancePaymentMethod = "upi", Status = "Received"
    };

    [Fact]
    public async Task Save_new_jobsheet_numbers_it_from_the_outlet_series_and_records_the_command()
    {
        // Prefix JS, a four-digit yyMM date part and padding 4 turn NextNumber 7 into
        // "JS-<date>-0007", and the counter moves on to 8.
        var series = new JobsheetSeriesSettings { OutletId = 3, ClientTenantId = 1, Prefix = "JS", DateToken = "yyMM", NextNumber = 7, NumberPadding = 4 };
        _repository.On["GetSeriesForUpdateAsync"] = _ => series;
        var request = Intake();

        var dto = await Service(Owner()).SaveAsync(request, BaseUrl);

        Assert.Matches(@"^JS-\d{4}-0007$", dto.JobsheetNumber);
        Assert.Equal(8, series.NextNumber);
        Assert.Equal("RAVI KUMAR", _added!.CustomerName);
        Assert.Equal("Online", _added.AdvancePaymentMethod);
        Assert.Equal("Ravi", _added.ReceivedBy);
        Assert.Equal($"https://pos.test/repair-status/{_added.PublicToken:D}", dto.StatusUrl);
        Assert.StartsWith("data:image/png;base64,", dto.QrCodeDataUri);
        // Recorded arguments: tenant 1, outlet 3, the request's operation id, a 64-character
        // upper-case hex string, and the new public token.
        var command = _repository.CallsTo("RecordSaveCommandAsync").Single();
        Assert.Equal((1, 3, request.OperationId, _added.PublicToken), ((int)command[0]!, (int)command[1]!, (Guid)command[2]!, (Guid)command[4]!));
        Assert.Matches("^[0-9A-F]{64}$", (string)command[3]!);
        Assert.Single(_work.UnitOfWork.CallsTo("CommitTransactionAsync"));
    }

    [Fact]
    public async Task Save_with_an_accepted_operation_returns_the_stored_jobsheet_instead_of_creating_one()
    {
        // A save command already recorded for this operation returns the stored token. The service
        // then reloads that jobsheet and does not consume a number, add an entity or record a
        // second command.
        _repository.On["FindSaveCommandAsync"] = _ => (Guid?)_stored.PublicToken;
        _repository.On["GetPublicAsync"] = _ => _stored;

        var dto = await Service(Owner()).SaveAsync(Intake(), BaseUrl);

        Assert.Equal(9, dto.Id);
        Assert.Empty(_repository.CallsTo("AddAsync"));
        Assert.Empty(_repository.CallsTo("GetSeriesForUpdateAsync"));
        Assert.Empty(_repository.CallsTo("RecordSaveCommandAsync"));
    }

    /// <summary>
    /// Each row changes one field of a valid intake: a mobile number with a space, an advance of
    /// 1200 against an estimate of 1000, an unknown status, and brand "LG".
    /// </summary>
    [Theory]
    [InlineData("98765 43210", 0, "Received", "samsung", "exactly 10 digits")]
    [InlineData("9876543210", 1200, "Received", "samsung", "advance cannot exceed")]
    [InlineData("9876543210", 0, "Shipped", "samsung", "valid repair status")]
    [InlineData("9876543210", 0, "Received", "LG", "complete values")]
    public async Task Save_rejects_invalid_intake(string mobile, int advance, string status, string brand, string message)
    {
        // A series is supplied so that each failure comes from validation, not from a missing
        // series.
        _repository.On["GetSeriesForUpdateAsync"] = _ => new JobsheetSeriesSettings { Prefix = "JOB" };
        var request = Intake();
        request.Mobile = mobile; request.AdvanceAmount = advance; request.Status = status; request.Brand = brand;

        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service(Owner()).SaveAsync(request, BaseUrl));

        Assert.Contains(message, error.Message);
        Assert.Empty(_repository.CallsTo("AddAsync"));
        // Each rejection rolls back once, so validation runs inside the opened transaction.
        Assert.Single(_work.UnitOfWork.CallsTo("RollbackTransactionAsync"));
    }

    [Fact]
    public async Task Edit_keeps_the_recorded_advance_and_the_original_receiver()
    {
        var edit = Intake();
        // The stored advance is 500 in Cash, so an edit that sends 400 must be refused.
        edit.Id = 9; edit.AdvanceAmount = 400m; edit.AdvancePaymentMethod = "Cash";

        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service(Owner()).SaveAsync(edit, BaseUrl));
        Assert.Contains("advance cannot be edited", error.Message);

        // 500.004 against 500 and "cash" against "Cash" both pass. The amount check tolerates this
        // small difference, and the method check ignores case.
        edit.AdvanceAmount = 500.004m; edit.AdvancePaymentMethod = "cash"; edit.Status = "Repairing";
        await Service(Owner()).SaveAsync(edit, BaseUrl);

        // The tracked entity itself is updated, not a copy.
        Assert.Same(_stored, _repository.CallsTo("Update").Single()[0]);
        Assert.Equal("Original Clerk", _stored.ReceivedBy);
        Assert.Equal("RAVI KUMAR", _stored.CustomerName);

        // A non-cash method sent again matches the advance stored as "Online".
        _stored.AdvancePaymentMethod = "Online"; edit.AdvancePaymentMethod = "upi";
        await Service(Owner()).SaveAsync(edit, BaseUrl);
        // The second edit is accepted too, giving two updates.
        Assert.Equal(2, _repository.CallsTo("Update").Count());
    }

    [Fact]
    public async Task Deliver_requires_repaired_items_and_one_way_of_settling_the_remainder_unless_cancelled()
    {
        var request = new JobsheetDeliveryRequestDto { OperationId = Guid.NewGuid(), JobsheetId = 9, CashAmount = 300m };
        var items = new List<JobsheetRepairItemDto>();
        _repository.On["GetRepairItemsAsync"] = _ => items;
        // The staff member has the deliver and view permissions at outlet 3.
        var service = Service(Staff("jobsheet.deliver", "jobsheet.view"));

        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => service.DeliverAsync(request, BaseUrl));
        Assert.Contains("at least one repaired item", error.Message);

        // With one 800 line, asking for both an outstanding remainder and a 100 bargain is
        // refused, because only one way of settling is allowed.
        items.Add(new JobsheetRepairItemDto { Quantity = 1, UnitPrice = 800m, LineTotal = 800m });
        request.IsOutstanding = true; request.BargainAmount = 100m;
        error = await Assert.ThrowsAsync<BusinessRuleException>(() => service.DeliverAsync(request, BaseUrl));
        Assert.Contains("either bargain discount or borrow", error.Message);
        Assert.Empty(_repository.CallsTo("DeliverAsync"));

        // A cancelled jobsheet passes with no repaired items, and the request goes to the
        // repository unchanged as its second argument.
        items.Clear();
        _stored.Status = "Cancelled";
        await service.DeliverAsync(request, BaseUrl);
        Assert.Same(request, _repository.CallsTo("DeliverAsync").Single()[1]);
    }

    [Fact]
    public async Task Finalize_rejects_repeated_lines_before_capturing_state_and_needs_ready_for_delivery()
    {
        var service = Service(Staff("jobsheet.track"));
        // Two lines for product 4 make a repeated line.
        var repeated = new JobsheetRepairFinalizeDto
        {
            OperationId = Guid.NewGuid(), JobsheetId = 9, Status = "Ready for Delivery",
            Items = [new() { ProductId = 4, Quantity = 1, UnitPrice = 10m }, new() { ProductId = 4, Quantity = 2, UnitPrice = 10m }]
        };

        await Assert.ThrowsAsync<BusinessRuleException>(() => service.FinalizeRepairAsync(repeated, BaseUrl));
        // The duplicate check runs before any sync state is captured.
        Assert.Empty(_repository.CallsTo("CaptureSyncStateAsync"));

        repeated.Items.RemoveAt(1);
        // Lower-case "ready for delivery" is refused with a message naming the exact status, so
        // this comparison, unlike the advance method, is case-sensitive.
        repeated.Status = "ready for delivery";
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => service.FinalizeRepairAsync(repeated, BaseUrl));
        Assert.Contains("Ready for Delivery", error.Message);
        Assert.Empty(_repository.CallsTo("FinalizeRepairAsync"));
    }

    [Fact]
    public async Task Collecting_a_receivable_validates_the_method_and_applies_a_recorded_collection_once()
    {
        var service = Service(Staff("jobsheet.deliver"));
        var payment = new JobsheetReceivablePaymentDto { OperationId = Guid.NewGuid(), JobsheetId = 9, Amount = 200m, Method = "Cheque" };

        // Cheque is not an accepted collection method.
        await Assert.ThrowsAsync<BusinessRuleException>(() => service.CollectReceivableAsync(payment));

        payment.Method = "upi";
        await service.CollectReceivableAsync(payment);
        // The first argument is 1, the caller's tenant id.
        Assert.Equal(1, (int)_repository.CallsTo("CollectReceivableAsync").Single()[0]!);
        Assert.Same(payment, _repository.CallsTo("RecordCollectionAsync").Single()[1]);

        // Once the operation is reported as recorded, sending the same payment again changes
        // nothing, so the counts stay at one.
        _repository.On["IsCollectionRecordedAsync"] = _ => true;
        await service.CollectReceivableAsync(payment);
        Assert.Single(_repository.CallsTo("CollectReceivableAsync"));
        Assert.Single(_repository.CallsTo("RecordCollectionAsync"));
    }

    [Fact]
    public async Task Workflow_steps_need_their_permission_and_the_callers_outlet()
    {
        var update = new JobsheetStatusUpdateDto { OperationId = Guid.NewGuid(), JobsheetId = 9, Status = "Repairing" };

        // The view permission alone cannot change status.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Service(Staff("jobsheet.view")).UpdateStatusAsync(update, BaseUrl));
        var otherOutlet = Staff("jobsheet.track");
        // The track permission at outlet 4 is still refused, because the jobsheet belongs to
        // outlet 3.
        otherOutlet.Outlets = [4];
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Service(otherOutlet).UpdateStatusAsync(update, BaseUrl));
        Assert.Empty(_repository.CallsTo("UpdateStatusAsync"));

        var workflow = await Service(Staff("jobsheet.track", "jobsheet.view")).UpdateStatusAsync(update, BaseUrl);
        // The third argument carries the caller's display name as the actor.
        Assert.Equal("Tech", _repository.CallsTo("UpdateStatusAsync").Single()[2]);
        Assert.Equal(9, workflow!.Jobsheet.Id);
    }
}

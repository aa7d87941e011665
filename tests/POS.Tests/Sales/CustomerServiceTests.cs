using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Tests.Admin;

namespace POS.Tests.Sales;

public class CustomerServiceTests
{
    private readonly Fake<ICustomerRepository> _customers = Fake<ICustomerRepository>.Create();
    private readonly TestWork _work = new();

    /// <summary>
    /// A fresh service on every call over the shared fakes; the OWNER user supplies tenant 7.
    /// </summary>
    private CustomerService Service() => new(_customers.Object,
        new TestUser { RoleCode = "OWNER", ClientTenantId = 7 }, _work.UnitOfWork.Object, _work.Recorder.Object);

    [Fact]
    public async Task New_customer_is_stored_in_normalised_form_and_recorded_as_created()
    {
        Customer? added = null;
        // Captures the entity handed to AddAsync so its stored fields can be checked directly.
        _customers.On["AddAsync"] = args => { added = (Customer)args[0]!; return null; };

        var saved = await Service().SaveAsync(new CustomerUpsertDto
        {
            Name = " Ravi Traders ", PhoneNumber = "98765-43210", Gstin = " 29abcde1234f1z5 ", PlaceOfSupply = "Karnataka",
            GstRegistrationType = "Registered", VehicleNumber = "ka-01 ab 1234", UpiId = "Ravi@OKBANK"
        });

        // Name and GSTIN are trimmed, the GSTIN upper-cased, and the phone cut down to its ten
        // digits.
        Assert.Equal(("Ravi Traders", "9876543210", "29ABCDE1234F1Z5"), (saved.Name, saved.PhoneNumber, saved.Gstin));
        // The vehicle number is upper-cased with spaces and dashes removed, the UPI id
        // lower-cased, and the tenant taken from the user.
        Assert.Equal(("KA01AB1234", "ravi@okbank", 7), (added!.VehicleNumber, added.UpiId, added.ClientTenantId));
        // Exactly one RecordAsync call is made. Its fourth argument is the customer snapshot,
        // which has no Before for a new customer.
        var snapshot = Assert.IsType<OutletCustomerSnapshotDto>(Assert.Single(_work.Recorder.CallsTo("RecordAsync"))[3]);
        Assert.Null(snapshot.Before);
        Assert.Equal("Ravi Traders", snapshot.After!.Name);
    }

    [Theory]
    [InlineData("29ABCDE1234F1Z5", "Maharashtra", null, "does not match")]
    [InlineData(null, null, "SBIN0001234", "Account holder name")]
    [InlineData(null, null, null, "10 digits")]
    public async Task Inconsistent_tax_bank_or_phone_details_are_refused(string? gstin, string? placeOfSupply, string? ifsc, string message)
    {
        var request = new CustomerUpsertDto { Name = "Ravi", Gstin = gstin, PlaceOfSupply = placeOfSupply, BankIfscCode = ifsc };
        // Only the third case gets a phone. "+91 98765 43210" holds twelve digits, so the
        // ten-digit rule refuses it.
        if (gstin is null && ifsc is null) request.PhoneNumber = "+91 98765 43210";

        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveAsync(request));

        Assert.Contains(message, error.Message);
        // The refusal comes before the repository is written.
        Assert.Empty(_customers.CallsTo("AddAsync"));
    }
}

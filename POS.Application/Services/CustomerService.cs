/*
 * Validates, normalizes and saves customer records for the current user's client tenant. It
 * records a before/after snapshot of every create, update or delete through the offline operation
 * recorder. Save and delete wrap private core methods in OutletOperationTransaction.RunAsync with
 * the shared unit of work, while reads map repository entities straight to DTOs. Saving cleans the
 * request in place, applies rules that throw BusinessRuleException, resolves the tenant, loads or
 * creates the entity, copies fields, saves and then records the snapshot.
 */
using System.Text.RegularExpressions;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Shared.Utilities;

namespace POS.Application.Services;

/// <summary>
/// Dependencies come through the primary constructor; the unit of work is used both by the
/// transaction wrapper and by the explicit SaveChangesAsync calls.
/// </summary>
public class CustomerService(
    ICustomerRepository repository,
    ICurrentUserContext currentUser,
    IUnitOfWork unitOfWork,
    IOfflineOperationRecorder recorder) : ICustomerService
{
    public async Task<List<CustomerDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var customers = await repository.GetAllAsync(cancellationToken);
        return customers.Select(x => x.ToDto()).ToList();
    }

    public async Task<CustomerDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var customer = await repository.GetByIdAsync(id, cancellationToken);
        return customer?.ToDto();
    }

    /// <summary>
    /// Runs SaveCoreAsync through OutletOperationTransaction.RunAsync with the same unit of work,
    /// so saving and snapshot recording happen inside that one wrapper call.
    /// </summary>
    public Task<CustomerDto> SaveAsync(CustomerUpsertDto request, CancellationToken cancellationToken = default) =>
        OutletOperationTransaction.RunAsync(unitOfWork, () => SaveCoreAsync(request, cancellationToken), cancellationToken);

    private async Task<CustomerDto> SaveCoreAsync(CustomerUpsertDto request, CancellationToken cancellationToken)
    {
        // Normalization rewrites the request before any check, so every rule below sees cleaned
        // values; for example a phone of "(98) 765-43210" becomes "9876543210" and passes the
        // 10-digit check. A null name becomes empty so the required-name check catches it.
        request.Name = request.Name?.Trim() ?? string.Empty;
        request.Gstin = request.Gstin?.Trim().ToUpperInvariant();
        request.LegalName = request.LegalName?.Trim();
        request.PlaceOfSupply = request.PlaceOfSupply?.Trim();
        request.Pan = request.Pan?.Trim().ToUpperInvariant();
        request.BankIfscCode = request.BankIfscCode?.Trim().ToUpperInvariant();
        request.BankAccountNumber = DigitsOnly(request.BankAccountNumber);
        request.UpiId = request.UpiId?.Trim().ToLowerInvariant();
        request.PhoneNumber = DigitsOnly(request.PhoneNumber);
        request.AlternatePhoneNumber = DigitsOnly(request.AlternatePhoneNumber);
        request.VehicleNumber = NormalizeVehicleNumber(request.VehicleNumber);
        request.GstRegistrationType = request.GstRegistrationType?.Trim();

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new BusinessRuleException("Customer name is required.");
        }

        if (!string.IsNullOrWhiteSpace(request.PhoneNumber) && request.PhoneNumber.Length != 10)
        {
            throw new BusinessRuleException("Customer mobile number must contain exactly 10 digits.");
        }

        if (!string.IsNullOrWhiteSpace(request.AlternatePhoneNumber) && request.AlternatePhoneNumber.Length != 10)
        {
            throw new BusinessRuleException("Customer alternate phone number must contain exactly 10 digits.");
        }

        // Only these three registration types require a GSTIN; any other type, or none, lets the
        // GSTIN stay blank.
        if (request.GstRegistrationType is "Registered" or "Composition" or "SEZ" &&
            string.IsNullOrWhiteSpace(request.Gstin))
        {
            throw new BusinessRuleException("GSTIN is required for this customer registration status.");
        }

        // The GSTIN was upper-cased above, so lower-case input still matches: two digits, five
        // letters, four digits, a letter, one of 1-9 or A-Z, a literal Z and a final alphanumeric,
        // fifteen characters.
        if (!string.IsNullOrWhiteSpace(request.Gstin) && !Regex.IsMatch(
            request.Gstin,
            "^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$"))
        {
            throw new BusinessRuleException("Customer GSTIN must be a valid 15-character GST registration number.");
        }

        var gstinStateCode = GstStateResolver.FromGstin(request.Gstin);
        // The state-code check applies only when a GSTIN was given.
        if (!string.IsNullOrWhiteSpace(request.Gstin) && gstinStateCode is null)
        {
            throw new BusinessRuleException("Customer GSTIN contains an unsupported state/UT code.");
        }

        // Place of supply falls back to the billing state when blank; if both are blank, no state
        // validation happens.
        var supplyValue = !string.IsNullOrWhiteSpace(request.PlaceOfSupply)
            ? request.PlaceOfSupply
            : request.BillingState;
        var supplyStateCode = GstStateResolver.ResolveCode(supplyValue);
        if (!string.IsNullOrWhiteSpace(supplyValue) && supplyStateCode is null)
        {
            throw new BusinessRuleException("Customer place of supply must be a valid Indian state/UT.");
        }

        // The cross-check runs only when both codes resolved, so a customer with only a GSTIN or
        // only a place of supply skips it.
        if (gstinStateCode is not null && supplyStateCode is not null && gstinStateCode != supplyStateCode)
        {
            throw new BusinessRuleException("Customer GSTIN state code does not match the configured place of supply.");
        }

        if (!string.IsNullOrWhiteSpace(request.Pan) && request.Pan.Length != 10)
        {
            throw new BusinessRuleException("Customer PAN must be 10 characters.");
        }

        // Any one non-blank bank field turns on every bank rule below; BankBranch counts toward
        // this but is never required itself.
        var hasBankDetails = !string.IsNullOrWhiteSpace(request.BankAccountHolderName)
                             || !string.IsNullOrWhiteSpace(request.BankName)
                             || !string.IsNullOrWhiteSpace(request.BankBranch)
                             || !string.IsNullOrWhiteSpace(request.BankAccountNumber)
                             || !string.IsNullOrWhiteSpace(request.BankAccountType)
                             || !string.IsNullOrWhiteSpace(request.BankIfscCode);
        if (hasBankDetails && string.IsNullOrWhiteSpace(request.BankAccountHolderName))
        {
            throw new BusinessRuleException("Account holder name is required when customer bank details are provided.");
        }

        if (hasBankDetails && string.IsNullOrWhiteSpace(request.BankName))
        {
            throw new BusinessRuleException("Bank name is required when customer bank details are provided.");
        }

        // The account number is already digits-only here, so the 6-to-18 range counts digits; "12
        // 34 56" becomes "123456" and passes.
        if (hasBankDetails
            && (string.IsNullOrWhiteSpace(request.BankAccountNumber)
                || request.BankAccountNumber.Length is < 6 or > 18))
        {
            throw new BusinessRuleException("Customer bank account number must contain 6 to 18 digits.");
        }

        if (hasBankDetails && string.IsNullOrWhiteSpace(request.BankAccountType))
        {
            throw new BusinessRuleException("Customer bank account type is required when bank details are provided.");
        }

        // Requires four letters, a literal 0 and six alphanumerics, eleven characters; the code
        // was upper-cased earlier.
        if (hasBankDetails && (string.IsNullOrWhiteSpace(request.BankIfscCode)
                               || !Regex.IsMatch(request.BankIfscCode, "^[A-Z]{4}0[A-Z0-9]{6}$")))
        {
            throw new BusinessRuleException("Customer IFSC code must use the valid 11-character Indian bank format.");
        }

        // The UPI ID was lower-cased first; the part before @ allows 2 to 256 characters, and the
        // part after @ must start with a letter and be 2 to 64 characters long.
        if (!string.IsNullOrWhiteSpace(request.UpiId) && !Regex.IsMatch(
            request.UpiId,
            @"^[A-Za-z0-9._-]{2,256}@[A-Za-z][A-Za-z0-9.-]{1,63}$"))
        {
            throw new BusinessRuleException("Customer UPI ID is not valid.");
        }

        // Super admins save with a null tenant; any other user must carry a client tenant id, or
        // the save stops here.
        var tenantId = currentUser.IsSuperAdmin ? null : currentUser.ClientTenantId;

        if (!currentUser.IsSuperAdmin && tenantId is null)
        {
            throw new BusinessRuleException(
                "This login is not fully linked to a client yet. Ask Super Admin to finish client onboarding or sign in again.");
        }

        Customer? customer;

        // An Id of 0 means a new customer, created with tenant and UTC creation time and added to
        // the repository before its fields are filled.
        if (request.Id == 0)
        {
            customer = new Customer
            {
                ClientTenantId = tenantId,
                CreatedAt = DateTime.UtcNow
            };

            await repository.AddAsync(customer, cancellationToken);
        }
        else
        {
            // Any other Id must already exist, otherwise the save fails with "Customer not found."
            customer = await repository.GetByIdAsync(request.Id, cancellationToken)
                       ?? throw new BusinessRuleException("Customer not found.");
        }

        // The before copy is taken ahead of the field assignments so the snapshot keeps the stored
        // values; it stays null for a new customer.
        var before = request.Id == 0 ? null : customer.Copy();

        customer.Name = request.Name;
        // Keeps an existing tenant and only fills it when unset, so editing never overwrites the
        // customer's stored tenant.
        customer.ClientTenantId ??= tenantId;
        customer.PhoneNumber = request.PhoneNumber?.Trim();
        customer.Email = request.Email?.Trim();
        customer.Address = request.Address?.Trim();
        customer.Gstin = request.Gstin;
        customer.LegalName = request.LegalName;
        customer.PlaceOfSupply = request.PlaceOfSupply;
        customer.CustomerCode = request.CustomerCode?.Trim();
        customer.CustomerType = request.CustomerType?.Trim();
        customer.ContactPerson = request.ContactPerson?.Trim();
        customer.AlternatePhoneNumber = request.AlternatePhoneNumber?.Trim();
        customer.VehicleNumber = request.VehicleNumber;
        customer.Pan = request.Pan;
        customer.GstRegistrationType = request.GstRegistrationType?.Trim();
        customer.BillingAddressLine2 = request.BillingAddressLine2?.Trim();
        customer.BillingCity = request.BillingCity?.Trim();
        customer.BillingState = request.BillingState?.Trim();
        customer.BillingPostalCode = request.BillingPostalCode?.Trim();
        customer.BillingCountry = request.BillingCountry?.Trim();
        customer.ShippingAddress = request.ShippingAddress?.Trim();
        customer.ShippingCity = request.ShippingCity?.Trim();
        customer.ShippingState = request.ShippingState?.Trim();
        customer.ShippingPostalCode = request.ShippingPostalCode?.Trim();
        customer.ShippingCountry = request.ShippingCountry?.Trim();
        customer.CreditDays = request.CreditDays;
        customer.CreditLimit = request.CreditLimit;
        customer.BankAccountHolderName = request.BankAccountHolderName?.Trim();
        customer.BankName = request.BankName?.Trim();
        customer.BankBranch = request.BankBranch?.Trim();
        customer.BankAccountNumber = request.BankAccountNumber?.Trim();
        customer.BankAccountType = request.BankAccountType?.Trim();
        customer.BankIfscCode = request.BankIfscCode;
        customer.UpiId = request.UpiId?.Trim();
        customer.Notes = request.Notes?.Trim();
        // Only the date part of birth and anniversary dates is stored, dropping any time of day.
        customer.DateOfBirth = request.DateOfBirth?.Date;
        customer.AnniversaryDate = request.AnniversaryDate?.Date;
        customer.IsActive = request.IsActive;

        // Update is called only for loaded customers; new ones were already passed to AddAsync.
        if (request.Id != 0)
        {
            repository.Update(customer);
        }

        // Changes are saved before the snapshot is recorded, and the after-state is a fresh copy
        // of the saved entity keyed by its SyncId.
        await unitOfWork.SaveChangesAsync(cancellationToken);
        await recorder.RecordAsync(
            "Customer",
            "Snapshot",
            customer.SyncId.ToString(),
            new OutletCustomerSnapshotDto(before, customer.Copy()),
            cancellationToken);
        return customer.ToDto();
    }

    /// <summary>
    /// Trims, upper-cases and keeps only letters and digits, so "mh 12-ab 1234" becomes
    /// "MH12AB1234"; blank input yields null.
    /// </summary>
    private static string? NormalizeVehicleNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return new string(value.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    private static string? DigitsOnly(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : new string(value.Where(char.IsDigit).ToArray());

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default) =>
        OutletOperationTransaction.RunAsync(unitOfWork, () => DeleteCoreAsync(id, cancellationToken), cancellationToken);

    private async Task DeleteCoreAsync(int id, CancellationToken cancellationToken)
    {
        var customer = await repository.GetByIdAsync(id, cancellationToken)
                       ?? throw new BusinessRuleException("Customer not found.");

        repository.Remove(customer);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        // A delete snapshot carries the removed customer as the before-state and null as the
        // after-state.
        await recorder.RecordAsync(
            "Customer",
            "Snapshot",
            customer.SyncId.ToString(),
            new OutletCustomerSnapshotDto(customer.Copy(), null),
            cancellationToken);
    }
}

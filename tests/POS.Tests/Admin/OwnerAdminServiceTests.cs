/*
 * Tests OwnerAdminService against fake repositories. Each test arranges handler results, calls one
 * service method, and checks either the exception or the DTO the repository received. The shared
 * fakes keep recording across the several Service() instances one test creates, so Argument fails
 * if a save method was reached more than once. Most cases check normalisation: input is trimmed,
 * recased, clamped or defaulted before it is saved.
 */
using System.Security.Cryptography;
using System.Text;
using POS.Application.Interfaces.Repositories;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Tests.Admin;

public class OwnerAdminServiceTests
{
    private readonly Fake<IOwnerAdminRepository> _repository = Fake<IOwnerAdminRepository>.Create();
    private readonly Fake<ITenantFeatureRepository> _features = Fake<ITenantFeatureRepository>.Create();
    /// <summary>
    /// Tenant 4 is the one that outlets are expected to be stamped with, whatever tenant the
    /// request names.
    /// </summary>
    private readonly TestUser _user = new() { UserId = 2, RoleCode = "OWNER", ClientTenantId = 4 };

    /// <summary>
    /// Builds a new service on each call, but over the same fakes and user, so changes to _user or
    /// to the handlers apply to later calls.
    /// </summary>
    private OwnerAdminService Service() => new(_repository.Object, _user, _features.Object);

    /// <summary>
    /// Returns the first argument of the single recorded call to the named method. It fails if the
    /// method was called zero times or more than once.
    /// </summary>
    private static T Argument<T>(Fake<IOwnerAdminRepository> fake, string method) => (T)fake.CallsTo(method).Single()[0]!;

    [Fact]
    public async Task New_outlet_is_stamped_with_the_callers_tenant_and_limited_to_one_without_multi_outlet()
    {
        _user.Permissions = ["masters.outlets.manage"];
        // One active outlet already exists, so a second outlet needs the multi-outlet feature.
        _repository.On["GetOutletsAsync"] = _ => new List<OutletDto> { new() { Id = 1, ClientTenantId = 4, IsActive = true } };
        var request = new OutletUpsertDto { ClientTenantId = 99, Code = "BR2", Name = "Branch", Country = "India", State = "Kerala", City = "Kochi" };

        // No feature handler is set yet, so IsEnabledAsync resolves to false and the save is
        // refused.
        var refused = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveOutletAsync(request));
        Assert.Equal("Multi-outlet capacity is not enabled", refused.Title);
        // The refused request already carries tenant 4, so the tenant stamp is applied before the
        // capacity check.
        Assert.Equal(4, request.ClientTenantId);

        // The feature is reported enabled only for tenant 4 and the MULTI_OUTLET code. The second
        // save therefore passes and reaches the repository.
        _features.On["IsEnabledAsync"] = args => (int?)args[0] == 4 && (string)args[1]! == "MULTI_OUTLET";
        await Service().SaveOutletAsync(request);
        Assert.Equal(4, Argument<OutletUpsertDto>(_repository, "SaveOutletAsync").ClientTenantId);
    }

    [Fact]
    public async Task Discount_coupon_is_normalised_before_it_is_saved_and_percent_is_capped()
    {
        _user.Permissions = ["configuration.manage"];
        var request = new DiscountCouponUpsertDto
        {
            Code = " summer 10! ", DiscountType = "percent", Value = 12.346m, SingleUsePerCustomer = true,
            CustomerPhone = "+91 98-76", ActiveDaysCsv = "mon, FRI,xyz,Mon", ActiveStartTime = " 09:30 ", StartsAt = DateTime.Today
        };

        await Service().SaveDiscountCouponAsync(request);

        var saved = Argument<DiscountCouponUpsertDto>(_repository, "SaveDiscountCouponAsync");
        // Worked example: " summer 10! " becomes "SUMMER10", with space and punctuation removed
        // and letters upper-cased. The name defaults to the code, "percent" becomes "Percent", and
        // 12.346 rounds to 12.35.
        Assert.Equal(("SUMMER10", "SUMMER10", "Percent", 12.35m), (saved.Code, saved.Name, saved.DiscountType, saved.Value));
        // SingleUsePerCustomer maps to one redemption. The phone keeps its digits only, giving
        // "919876". "mon, FRI,xyz,Mon" becomes "Mon,Fri": unknown days and repeats are dropped.
        // The start time is trimmed.
        Assert.Equal((1, "919876", "Mon,Fri", "09:30"), (saved.MaxRedemptionsPerCustomer, saved.CustomerPhone, saved.ActiveDaysCsv, saved.ActiveStartTime));

        request.Value = 150m;
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveDiscountCouponAsync(request));
        Assert.Contains("more than 100%", error.Message);
        // An end time of 25:99 is not a valid time of day, so this coupon is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveDiscountCouponAsync(new DiscountCouponUpsertDto { Code = "X", Value = 5m, ActiveEndTime = "25:99" }));
    }

    [Fact]
    public async Task Subscription_change_is_super_admin_only_and_checks_status_dates()
    {
        var request = new SubscriptionChangeDto { ClientTenantId = 4, PlanCode = " growth ", Status = "active", BillingCycle = "Annual", Currency = "" };
        // A non-super-admin caller is refused before any of the subscription's content is checked.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Service().ChangeSubscriptionAsync(request));

        _user.IsSuperAdmin = true;
        // An active subscription with no EndsAt is refused.
        var noEnd = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().ChangeSubscriptionAsync(request));
        Assert.Contains("renewal/end date", noEnd.Message);

        var expired = new SubscriptionChangeDto { ClientTenantId = 4, PlanCode = "GROWTH", Status = "Expired", BillingCycle = "Annual", EndsAt = DateTime.Today.AddDays(3) };
        // The Expired status with an end date three days ahead is refused, so status and dates
        // have to agree.
        await Assert.ThrowsAsync<BusinessRuleException>(() => Service().ChangeSubscriptionAsync(expired));

        request.EndsAt = DateTime.Today.AddMonths(12);
        await Service().ChangeSubscriptionAsync(request);
        var saved = Argument<SubscriptionChangeDto>(_repository, "ChangeSubscriptionAsync");
        // " growth " is trimmed and upper-cased, "active" becomes "Active", and the blank currency
        // defaults to INR.
        Assert.Equal(("GROWTH", "Active", "INR"), (saved.PlanCode, saved.Status, saved.Currency));
    }

    [Fact]
    public async Task Print_route_resolution_prefers_the_exact_type_and_skips_disabled_template_families()
    {
        // Professional invoices are turned off for the outlet's receipt templates.
        _repository.On["GetReceiptTemplateSettingsAsync"] = _ => new ReceiptTemplateSettingsDto { EnableProfessionalInvoice = false };
        _repository.On["GetPrintRoutesAsync"] = _ => new List<PrintRouteDto>
        {
            new() { Id = 1, RouteName = "A4 invoice", PrintType = "Invoice", OutletId = 3, PaperProfile = "A4", IsDefault = true },
            new() { Id = 2, RouteName = "Shared counter", PrintType = "Invoice", OutletId = null, PaperProfile = "Thermal80" },
            new() { Id = 3, RouteName = "Outlet receipt", PrintType = "Receipt", OutletId = 3, PaperProfile = "Thermal80", IsDefault = true },
            new() { Id = 4, RouteName = "Old kitchen", PrintType = "KOT", OutletId = 3, IsActive = false }
        };

        // Route 1 matches the outlet and is the default, yet the test expects it to be skipped
        // while professional invoices are disabled. The shared route 2 wins, and the lower-case
        // "invoice" still matches the print type.
        Assert.Equal(2, (await Service().ResolvePrintRouteAsync(3, "invoice"))!.Id);
        Assert.Equal(3, (await Service().ResolvePrintRouteAsync(3, "Receipt"))!.Id);
        // The only KOT route is inactive, so no route resolves.
        Assert.Null(await Service().ResolvePrintRouteAsync(3, "KOT"));
    }

    [Fact]
    public async Task Login_stores_only_the_hash_of_the_session_token_it_returns()
    {
        var failed = await Service().LoginAsync(new LoginRequestDto { UserName = "owner", Password = " " });
        Assert.False(failed.IsSuccess);
        // A blank password fails before the repository is called.
        Assert.Empty(_repository.Calls);

        _repository.On["LoginAsync"] = _ => new LoginResultDto { IsSuccess = true };
        var result = await Service().LoginAsync(new LoginRequestDto { UserName = "owner", Password = "secret-123" });

        var storedHash = (string)_repository.CallsTo("LoginAsync").Single()[1]!;
        // The repository's second argument must be the upper-case hex SHA-256 of the UTF-8 bytes
        // of the token returned to the caller.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(result.SessionToken))), storedHash);
        Assert.NotEqual(result.SessionToken, storedHash);
        // The session must last more than 11 hours from now.
        Assert.True(result.ExpiresAt > DateTime.UtcNow.AddHours(11));
    }

    [Fact]
    public async Task Invoice_series_prefixes_are_cleaned_and_numbers_must_fit_the_padding()
    {
        var request = new InvoiceSeriesSettingsUpsertDto { OutletId = 3, InvoicePrefix = "inv/ 24", KotPrefix = " ", NextInvoiceNumber = 12345, InvoicePadding = 4 };
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Service().SaveInvoiceSeriesSettingsAsync(request));
        // 12345 has five digits, which cannot fit a padding of 4.
        Assert.Contains("exceeds the configured invoice padding of 4", error.Message);

        request.InvoicePadding = 40;
        request.ResetFrequency = "Weekly";
        await Service().SaveInvoiceSeriesSettingsAsync(request);
        var saved = Argument<InvoiceSeriesSettingsUpsertDto>(_repository, "SaveInvoiceSeriesSettingsAsync");
        // "inv/ 24" becomes "INV24", and the blank KOT prefix defaults to "KOT". A padding of 40
        // is clamped to 18, and the unknown "Weekly" frequency falls back to "Never".
        Assert.Equal(("INV24", "KOT", 18, "Never"), (saved.InvoicePrefix, saved.KotPrefix, saved.InvoicePadding, saved.ResetFrequency));
    }
}

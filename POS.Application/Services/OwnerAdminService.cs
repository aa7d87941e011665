/*
 * Manages the back-office administration of a multi-tenant point of sale: outlets, tables, menus,
 * coupons, numbering series, GST rules and amendments, receipt and print-route settings, clients,
 * subscriptions, roles, staff, approval OTPs and login sessions. Most public methods follow one
 * path. They check the caller through the shared current-user context, then trim, clamp or
 * whitelist the incoming DTO in place. They reject whatever is still invalid and pass the DTO to
 * the admin repository. Several methods take tenant scope from that context, which pins callers
 * who are not Super Admin to their own tenant. Per-tenant feature flags gate creating extra
 * outlets and decide which permissions are listed.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using System.Security.Cryptography;
using System.Text;
using AppException = POS.Shared.Exceptions.BusinessRuleException;

namespace POS.Application.Services;

/// <summary>
/// Save methods change their request DTOs in place before the repository call. A caller that reuses
/// the same object afterwards sees the trimmed, clamped and defaulted values, not what it sent.
/// </summary>
public class OwnerAdminService : IOwnerAdminService
{
    /// <summary>
    /// Backing store for all admin reads and writes. Each save method here reaches it only after
    /// its own checks have passed.
    /// </summary>
    private readonly IOwnerAdminRepository _repository;
    /// <summary>
    /// Supplies IsSuperAdmin, ClientTenantId, RoleCode and HasPermission. These drive the
    /// permission checks and tenant scoping below.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;
    /// <summary>
    /// Per-tenant feature-flag lookups. It is queried for MULTI_OUTLET in SaveOutletAsync and for
    /// the serial, batch and variant flags in GetPermissionsAsync.
    /// </summary>
    private readonly ITenantFeatureRepository _tenantFeatureRepository;

    public OwnerAdminService(IOwnerAdminRepository repository, ICurrentUserContext currentUser, ITenantFeatureRepository tenantFeatureRepository)
    {
        _repository = repository;
        _currentUser = currentUser;
        _tenantFeatureRepository = tenantFeatureRepository;
    }

    /// <summary>
    /// Forwards straight to the repository; no local check runs first.
    /// </summary>
    public Task<OwnerDashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default)
        => _repository.GetDashboardAsync(cancellationToken);

    public Task<List<OutletDto>> GetOutletsAsync(CancellationToken cancellationToken = default)
        => _repository.GetOutletsAsync(cancellationToken);

    /// <summary>
    /// Validates and scopes an outlet before saving it. The tenant is resolved first, because the
    /// single-outlet rule for new outlets needs that tenant id.
    /// </summary>
    public async Task<OutletDto> SaveOutletAsync(OutletUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.outlets.manage", "You do not have permission to manage outlets.");

        // A Super Admin acts across tenants and so must name the target tenant in the request.
        // Anyone else is forced onto the tenant from their own login.
        if (_currentUser.IsSuperAdmin)
        {
            if (request.ClientTenantId is null or <= 0)
                throw new AppException("Choose a client before saving the outlet.");
        }
        else
        {
            if (_currentUser.ClientTenantId is null or <= 0)
                throw new AppException("Your login is not linked to a tenant.");
            // Overwrites whatever tenant the caller sent. A non-Super-Admin cannot save an outlet
            // into another tenant by editing ClientTenantId in the request.
            request.ClientTenantId = _currentUser.ClientTenantId;
        }

        // Checks run in a fixed order, so the caller sees only the first missing field. A request
        // missing both code and country reports only the code and name message.
        if (string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
            throw new AppException("Outlet code and name are required.");
        if (string.IsNullOrWhiteSpace(request.Country))
            throw new AppException("Choose a country for this outlet.");
        if (string.IsNullOrWhiteSpace(request.State))
            throw new AppException("Choose a state for this outlet.");
        if (string.IsNullOrWhiteSpace(request.City))
            throw new AppException("Choose a city for this outlet.");

        // Only creation (Id 0) is limited. Editing an existing outlet skips the capacity check
        // even when MULTI_OUTLET is off.
        if (request.Id == 0)
        {
            var tenantId = request.ClientTenantId;
            var multiOutletEnabled = await _tenantFeatureRepository.IsEnabledAsync(tenantId, "MULTI_OUTLET", cancellationToken);
            if (!multiOutletEnabled)
            {
                // Loads the full outlet list and filters it in memory by tenant and IsActive. A
                // tenant whose only outlet is inactive can still create a new one with the flag
                // off.
                var existingOutlets = await _repository.GetOutletsAsync(cancellationToken);
                if (existingOutlets.Any(outlet => outlet.ClientTenantId == tenantId && outlet.IsActive))
                {
                    throw new AppException(
                        "This tenant is configured for one outlet only. Enable Multi-outlet capacity in Client Setup → Modules before creating another outlet.",
                        "Multi-outlet capacity is not enabled");
                }
            }
        }

        // Reached only after the tenant, the required fields and, for new outlets, the capacity
        // rule have all passed.
        return await _repository.SaveOutletAsync(request, cancellationToken);
    }

    public Task<OutletDto> RegenerateCaptainSyncCodeAsync(int outletId, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.outlets.manage", "You do not have permission to regenerate outlet sync codes.");

        // Ids of zero or below are rejected here and never reach the repository.
        if (outletId <= 0)
            throw new AppException("Choose an outlet before regenerating the captain sync code.");

        return _repository.RegenerateCaptainSyncCodeAsync(outletId, cancellationToken);
    }

    public Task DeleteOutletAsync(int outletId, bool forceArchive, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.outlets.manage", "You do not have permission to delete outlets.");

        if (outletId <= 0)
            throw new AppException("Choose an outlet to delete.");

        // Ordinary deletes need only the outlet permission. Forcing the archive of an outlet with
        // data also needs Super Admin, and failing that throws UnauthorizedAccessException rather
        // than the business-rule exception.
        if (forceArchive && !_currentUser.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only Super Admin can force-delete an outlet that contains operational data.");

        return _repository.DeleteOutletAsync(outletId, forceArchive, cancellationToken);
    }

    public Task<List<LocationCountryDto>> GetCountriesAsync(CancellationToken cancellationToken = default)
        => _repository.GetCountriesAsync(cancellationToken);

    /// <summary>
    /// The state list is keyed by country code, so a blank code is rejected before any lookup.
    /// GetCitiesAsync applies the same rule to state codes.
    /// </summary>
    public Task<List<LocationStateDto>> GetStatesAsync(string countryCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(countryCode))
            throw new AppException("Country is required.");

        return _repository.GetStatesAsync(countryCode, cancellationToken);
    }

    public Task<List<LocationCityDto>> GetCitiesAsync(string stateCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(stateCode))
            throw new AppException("State is required.");

        return _repository.GetCitiesAsync(stateCode, cancellationToken);
    }

    public Task<List<AdminDiningTableDto>> GetTablesAsync(int outletId, CancellationToken cancellationToken = default)
        => _repository.GetTablesAsync(outletId, cancellationToken);

    /// <summary>
    /// Creates tables in bulk from an outlet, an area (Section) and a count. All three must be
    /// present and the count must be positive.
    /// </summary>
    public Task<AdminDiningTableDto> SaveTableAsync(DiningTableUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.tables.manage", "You do not have permission to manage tables.");

        if (request.OutletId <= 0 || string.IsNullOrWhiteSpace(request.Section) || request.TableCount <= 0)
            throw new AppException("Outlet, area, and table count are required.");

        // The limit applies to the trimmed area name. "  Rooftop Garden Area  " trims to 19
        // characters and is rejected, while a name of exactly 16 characters passes.
        if (request.Section.Trim().Length > 16)
            throw new AppException("Area name must be 16 characters or fewer so table codes can be generated.");

        return _repository.SaveTableAsync(request, cancellationToken);
    }

    public Task DeleteTableAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.tables.manage", "You do not have permission to delete tables.");

        if (id <= 0)
            throw new AppException("Table is required.");

        return _repository.DeleteTableAsync(id, cancellationToken);
    }

    public Task<List<AdminMenuDto>> GetMenusAsync(int outletId, CancellationToken cancellationToken = default)
        => _repository.GetMenusAsync(outletId, cancellationToken);

    /// <summary>
    /// The time window is optional. Each bound is checked only when non-blank, so a menu may have a
    /// start time, an end time, both or neither.
    /// </summary>
    public Task<AdminMenuDto> SaveMenuAsync(MenuUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.menus.manage", "You do not have permission to manage menus.");

        if (request.OutletId <= 0 || string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.ServiceMode))
            throw new AppException("Outlet, menu name, and service mode are required.");

        if (!string.IsNullOrWhiteSpace(request.ActiveStartTime) && !IsValidMenuTime(request.ActiveStartTime))
            throw new AppException("Enter a valid menu start time in HH:mm format.");

        if (!string.IsNullOrWhiteSpace(request.ActiveEndTime) && !IsValidMenuTime(request.ActiveEndTime))
            throw new AppException("Enter a valid menu end time in HH:mm format.");

        // Priority must be at least 1, so zero, which is the default for an unset int, is rejected
        // rather than saved.
        if (request.Priority <= 0)
            throw new AppException("Menu priority must be 1 or greater.");

        return _repository.SaveMenuAsync(request, cancellationToken);
    }

    public Task DeleteMenuAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.menus.manage", "You do not have permission to delete menus.");

        if (id <= 0)
            throw new AppException("Catalog is required.");

        return _repository.DeleteMenuAsync(id, cancellationToken);
    }

    /// <summary>
    /// Trims, then requires an exact hours-colon-minutes match; the parsed value is discarded. A
    /// null format provider makes TimeSpan use the current culture.
    /// </summary>
    private static bool IsValidMenuTime(string value)
        => TimeSpan.TryParseExact(value.Trim(), @"hh\:mm", null, out _);

    /// <summary>
    /// Trims and upper-cases the code, then keeps only letters, digits, hyphen and underscore. "
    /// save 10%! " becomes "SAVE10", and null becomes an empty string.
    /// </summary>
    private static string NormalizeCouponCode(string? value)
    {
        return new string((value ?? string.Empty).Trim().ToUpperInvariant()
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .ToArray());
    }

    /// <summary>
    /// Returns "Percent" only for a trimmed, case-insensitive match. Null, blank or any other word,
    /// such as "flat", becomes "Amount".
    /// </summary>
    private static string NormalizeDiscountType(string? value)
        => string.Equals(value?.Trim(), "Percent", StringComparison.OrdinalIgnoreCase) ? "Percent" : "Amount";

    /// <summary>
    /// Keeps digit characters only. "(022) 555-01" becomes "02255501", and null becomes an empty
    /// string.
    /// </summary>
    private static string OnlyDigits(string? value)
        => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Trims and splits the list, drops unknown entries, maps each match to its canonical spelling
    /// and removes repeats while keeping first-seen order. " mon,TUE,Mon,xyz" becomes "Mon,Tue".
    /// </summary>
    private static string NormalizeDaysCsv(string? value)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"
        };
        return string.Join(',', (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(day => allowed.Contains(day))
            .Select(day => allowed.First(allowedDay => allowedDay.Equals(day, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank or null yields an empty string, never null, so an unset offer time is stored as "". A
    /// non-blank value must match HH:mm and is returned trimmed.
    /// </summary>
    private static string? NormalizeOptionalTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        if (!TimeSpan.TryParseExact(value.Trim(), @"hh\:mm", null, out _))
        {
            throw new AppException("Enter offer time in HH:mm format.");
        }

        return value.Trim();
    }

    public Task<MenuAssignmentsDto> GetMenuAssignmentsAsync(int menuId, CancellationToken cancellationToken = default)
        => _repository.GetMenuAssignmentsAsync(menuId, cancellationToken);

    /// <summary>
    /// Only the menu id is checked here; the assignment contents go to the repository unchanged.
    /// </summary>
    public Task<MenuAssignmentsDto> SaveMenuAssignmentsAsync(MenuAssignmentUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.menus.manage", "You do not have permission to assign menu products.");

        if (request.MenuId <= 0)
            throw new AppException("Menu is required.");

        return _repository.SaveMenuAssignmentsAsync(request, cancellationToken);
    }

    /// <summary>
    /// Whatever code is stored, the result always comes from ToCurrencySettings, so an unknown or
    /// missing stored code is shown as INR.
    /// </summary>
    public async Task<CurrencySettingsDto> GetCurrencySettingsAsync(CancellationToken cancellationToken = default)
    {
        var currencyCode = await _repository.GetCurrencyCodeAsync(cancellationToken);
        return ToCurrencySettings(currencyCode);
    }

    public async Task<CurrencySettingsDto> SaveCurrencySettingsAsync(CurrencySettingsUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to manage currency settings.");

        // Normalizes before saving, so only one of the five supported codes is ever written. "
        // usd" saves "USD", and "JPY" saves "INR".
        var settings = ToCurrencySettings(request.CurrencyCode);
        var savedCode = await _repository.SaveCurrencyCodeAsync(settings.CurrencyCode, cancellationToken);
        // Maps the code the repository reports back, not the requested one, so the response
        // reflects what was actually stored.
        return ToCurrencySettings(savedCode);
    }

    public Task<CreditPolicySettingsDto> GetCreditPolicySettingsAsync(CancellationToken cancellationToken = default)
        => _repository.GetCreditPolicySettingsAsync(cancellationToken);

    public Task<CreditPolicySettingsDto> SaveCreditPolicySettingsAsync(CreditPolicySettingsDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to manage credit policy.");
        // Negative credit limits are raised to zero; there is no upper bound here.
        request.MaxCreditAmount = Math.Max(0m, request.MaxCreditAmount);
        return _repository.SaveCreditPolicySettingsAsync(request, cancellationToken);
    }

    public Task<List<DiscountCouponDto>> GetDiscountCouponsAsync(bool activeOnly = false, int? outletId = null, CancellationToken cancellationToken = default)
        => _repository.GetDiscountCouponsAsync(activeOnly, outletId, cancellationToken);

    /// <summary>
    /// Normalizes every coupon field first and validates afterwards. Some invalid input is
    /// therefore first clamped into range and then rejected. A Value of -5 becomes 0 and then fails
    /// the greater-than-zero check.
    /// </summary>
    public Task<DiscountCouponDto> SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to manage discount offers.");
        request.Code = NormalizeCouponCode(request.Code);
        // Runs after the code has been normalized, so a blank name falls back to the cleaned code.
        // A code " save10 " with no name gives the name "SAVE10".
        request.Name = string.IsNullOrWhiteSpace(request.Name) ? request.Code : request.Name.Trim();
        request.DiscountType = NormalizeDiscountType(request.DiscountType);
        // decimal.Round uses banker's rounding by default. 12.345 becomes 12.34, while 12.355
        // becomes 12.36.
        request.Value = decimal.Round(Math.Max(0m, request.Value), 2);
        request.MaximumDiscount = request.MaximumDiscount.HasValue ? decimal.Round(Math.Max(0m, request.MaximumDiscount.Value), 2) : null;
        request.MinimumSubtotal = decimal.Round(Math.Max(0m, request.MinimumSubtotal), 2);
        // Limits stay optional, with null meaning unset, but a supplied limit of zero or less is
        // raised to 1.
        request.MaxRedemptions = request.MaxRedemptions.HasValue ? Math.Max(1, request.MaxRedemptions.Value) : null;
        request.MaxRedemptionsPerCustomer = request.MaxRedemptionsPerCustomer.HasValue ? Math.Max(1, request.MaxRedemptionsPerCustomer.Value) : null;
        // SingleUsePerCustomer fills in a per-customer limit of 1 only when none was given. An
        // explicit per-customer limit of 3 is kept even with the flag on.
        if (request.SingleUsePerCustomer && !request.MaxRedemptionsPerCustomer.HasValue)
        {
            request.MaxRedemptionsPerCustomer = 1;
        }
        request.CustomerPhone = OnlyDigits(request.CustomerPhone);
        request.ActiveDaysCsv = NormalizeDaysCsv(request.ActiveDaysCsv);
        request.ActiveStartTime = NormalizeOptionalTime(request.ActiveStartTime);
        request.ActiveEndTime = NormalizeOptionalTime(request.ActiveEndTime);
        request.ApprovalThresholdAmount = request.ApprovalThresholdAmount.HasValue
            ? decimal.Round(Math.Max(0m, request.ApprovalThresholdAmount.Value), 2)
            : null;
        request.ApprovalThresholdPercent = request.ApprovalThresholdPercent.HasValue
            ? Math.Clamp(request.ApprovalThresholdPercent.Value, 0m, 100m)
            : null;

        // Checked after normalization. A code made only of stripped characters, such as "%%", ends
        // up empty and is rejected here.
        if (string.IsNullOrWhiteSpace(request.Code))
            throw new AppException("Coupon code is required.");
        if (request.Value <= 0)
            throw new AppException("Coupon discount value must be greater than zero.");
        // Because Value is already rounded, 100.004 rounds to 100.00 and passes, while 100.01 is
        // rejected for a Percent coupon.
        if (request.DiscountType == "Percent" && request.Value > 100)
            throw new AppException("Percent coupon cannot be more than 100%.");
        // With no expiry the coupon is open-ended. An expiry equal to the start is allowed; only
        // an expiry strictly earlier is rejected.
        if (request.ExpiresAt.HasValue && request.ExpiresAt.Value < request.StartsAt)
            throw new AppException("Coupon expiry must be after the start date.");

        return _repository.SaveDiscountCouponAsync(request, cancellationToken);
    }

    public Task DeleteDiscountCouponAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to delete discount offers.");
        if (id <= 0)
            throw new AppException("Coupon is required.");

        return _repository.DeleteDiscountCouponAsync(id, cancellationToken);
    }

    /// <summary>
    /// Normalizes the code, phone and subtotal the same way the coupon editor does, so an entered
    /// code matches a stored one. When bestOffer is true, the repository is asked to choose an
    /// offer and the code may be blank.
    /// </summary>
    public async Task<DiscountCouponDto?> QuoteCouponRedemptionAsync(
        CouponRedemptionQuoteDto request,
        bool bestOffer = false,
        CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "pos.coupon.redeem" }, "You do not have permission to redeem customer coupons.");
        request.Code = NormalizeCouponCode(request.Code);
        request.CustomerPhone = OnlyDigits(request.CustomerPhone);
        // Negative subtotals are treated as zero and the amount is rounded to two places before
        // quoting.
        request.SubTotal = decimal.Round(Math.Max(0m, request.SubTotal), 2);

        if (!bestOffer && string.IsNullOrWhiteSpace(request.Code))
            throw new AppException("Coupon code is required.");
        if (request.OutletId <= 0)
            throw new AppException("Outlet is required for coupon redemption.");

        return await _repository.QuoteCouponRedemptionAsync(request, bestOffer, cancellationToken);
    }

    public Task<List<InvoiceSeriesSettingsDto>> GetInvoiceSeriesSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Viewing and saving series settings use the same gate: Super Admin, role OWNER, or the
        // finance.series.manage permission.
        EnsureFinanceSeriesAccess("You do not have permission to view invoice and KOT series settings.");
        return _repository.GetInvoiceSeriesSettingsAsync(cancellationToken);
    }

    public Task<InvoiceSeriesSettingsDto> SaveInvoiceSeriesSettingsAsync(InvoiceSeriesSettingsUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureFinanceSeriesAccess("Only Super Admin, Owner Admin, or a finance series manager can configure invoice and KOT numbering.");
        if (request.OutletId <= 0)
            throw new AppException("Select an outlet for this invoice series.");

        // Prefixes are upper-cased and reduced to letters, digits, hyphen and underscore, falling
        // back to INV or KOT. Date tokens outside the fixed list become empty.
        request.InvoicePrefix = CleanPrefix(request.InvoicePrefix, "INV");
        request.KotPrefix = CleanPrefix(request.KotPrefix, "KOT");
        request.InvoiceDateToken = NormalizeSeriesDateToken(request.InvoiceDateToken);
        request.KotDateToken = NormalizeSeriesDateToken(request.KotDateToken);
        // Counters start at 1 at minimum, and padding is clamped to 1–18 digits before the
        // overflow check below uses it.
        request.NextInvoiceNumber = Math.Max(1, request.NextInvoiceNumber);
        request.NextKotNumber = Math.Max(1, request.NextKotNumber);
        request.InvoicePadding = Math.Clamp(request.InvoicePadding, 1, 18);
        request.KotPadding = Math.Clamp(request.KotPadding, 1, 18);
        request.ResetFrequency = NormalizeResetFrequency(request.ResetFrequency);

        // Example: a next invoice number of 12345 with padding 4 has five digits, which exceeds 4,
        // so the save is refused. The same number with padding 5 passes.
        if (ExceedsConfiguredPadding(request.NextInvoiceNumber, request.InvoicePadding))
            throw new AppException($"Next invoice number {request.NextInvoiceNumber} exceeds the configured invoice padding of {request.InvoicePadding}. Increase invoice padding or reset the next invoice number before saving.");
        if (ExceedsConfiguredPadding(request.NextKotNumber, request.KotPadding))
            throw new AppException($"Next KOT number {request.NextKotNumber} exceeds the configured KOT padding of {request.KotPadding}. Increase KOT padding or reset the next KOT number before saving.");

        return _repository.SaveInvoiceSeriesSettingsAsync(request, cancellationToken);
    }

    /// <summary>
    /// Wide read access lets roles that use tax rules, such as goods receipt or product masters,
    /// see them without being able to edit them.
    /// </summary>
    public Task<List<TaxRuleDto>> GetTaxRulesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[]
        {
            "gst.config.manage",
            "finance.tax_rules.manage",
            "gst.hsn.manage",
            "grn.receive",
            "masters.products.manage",
            "masters.manage"
        }, "You do not have permission to view GST tax rules.");
        // Only a Super Admin may choose the tenant. Anyone else gets their own tenant and the
        // parameter is ignored.
        var tenantId = _currentUser.IsSuperAdmin ? clientTenantId : _currentUser.ClientTenantId;
        return _repository.GetTaxRulesAsync(tenantId, cancellationToken);
    }

    /// <summary>
    /// Clamps both percentages to 0–100, defaults the start to today and strips time parts, so that
    /// comparisons are by whole day.
    /// </summary>
    public Task<TaxRuleDto> SaveTaxRuleAsync(TaxRuleUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage" }, "You do not have permission to manage GST tax rules.");
        if (string.IsNullOrWhiteSpace(request.Name)) throw new AppException("Tax rule name is required.");
        request.Name = request.Name.Trim();
        request.GstType = NormalizeGstType(request.GstType);
        request.GstPercent = Math.Clamp(request.GstPercent, 0m, 100m);
        request.CessPercent = Math.Clamp(request.CessPercent, 0m, 100m);
        request.EffectiveFrom = (request.EffectiveFrom ?? DateTime.Today).Date;
        request.EffectiveTo = request.EffectiveTo?.Date;
        // Compared after both dates are truncated, so a rule can start and end on the same day.
        if (request.EffectiveTo is not null && request.EffectiveTo < request.EffectiveFrom)
            throw new AppException("Tax rule end date cannot be before its effective date.");
        // Saving over an existing rule (Id above 0) needs a change reason. New rules may omit it
        // and store an empty string.
        if (request.Id > 0 && string.IsNullOrWhiteSpace(request.ChangeReason))
            throw new AppException("Enter a change reason when creating a new tax-rule version.");
        request.ChangeReason = request.ChangeReason?.Trim() ?? string.Empty;
        return _repository.SaveTaxRuleAsync(request, cancellationToken);
    }

    public Task DeleteTaxRuleAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage" }, "You do not have permission to delete GST tax rules.");
        if (id <= 0) throw new AppException("Tax rule is required.");
        return _repository.DeleteTaxRuleAsync(id, cancellationToken);
    }

    public Task<List<GstAmendmentDto>> GetGstAmendmentsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage" }, "You do not have permission to view GST amendments.");
        // Same tenant scoping as GetTaxRulesAsync: the parameter counts only for a Super Admin.
        return _repository.GetGstAmendmentsAsync(_currentUser.IsSuperAdmin ? clientTenantId : _currentUser.ClientTenantId, cancellationToken);
    }

    /// <summary>
    /// Prepares a GST amendment draft. Text fields are trimmed and defaulted to empty, the rate
    /// fields get the same clamping as tax rules, and then required fields, source URL, evidence
    /// and dates are checked.
    /// </summary>
    public Task<GstAmendmentDto> SaveGstAmendmentAsync(GstAmendmentUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage" }, "You do not have permission to prepare GST amendments.");
        request.RuleName = request.RuleName?.Trim() ?? string.Empty;
        request.NotificationNumber = request.NotificationNumber?.Trim() ?? string.Empty;
        request.SourceUrl = request.SourceUrl?.Trim() ?? string.Empty;
        request.EvidenceReference = request.EvidenceReference?.Trim() ?? string.Empty;
        request.ChangeSummary = request.ChangeSummary?.Trim() ?? string.Empty;
        // Splits, trims, upper-cases and removes repeats from the HSN/SAC list, keeping first-seen
        // order. " 1006, 1006 ,ab12" becomes "1006,AB12".
        request.HsnSacScope = string.Join(',', (request.HsnSacScope ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToUpperInvariant()).Distinct());
        request.GstType = NormalizeGstType(request.GstType);
        request.GstPercent = Math.Clamp(request.GstPercent, 0m, 100m);
        request.CessPercent = Math.Clamp(request.CessPercent, 0m, 100m);
        request.EffectiveFrom = (request.EffectiveFrom ?? DateTime.Today).Date;
        request.EffectiveTo = request.EffectiveTo?.Date;
        // A missing notification date defaults to today, like EffectiveFrom, and both are reduced
        // to the date part.
        request.NotificationDate = (request.NotificationDate ?? DateTime.Today).Date;
        if (string.IsNullOrWhiteSpace(request.RuleName) || string.IsNullOrWhiteSpace(request.NotificationNumber) || string.IsNullOrWhiteSpace(request.ChangeSummary))
            throw new AppException("Rule name, legal notification number, and change summary are required.");
        // The source must parse as an absolute URI whose scheme is exactly https. An http link, a
        // relative path or an empty string is rejected.
        if (!Uri.TryCreate(request.SourceUrl, UriKind.Absolute, out var sourceUri) || sourceUri.Scheme != Uri.UriSchemeHttps)
            throw new AppException("Enter the official HTTPS source URL for this amendment.");
        if (!string.IsNullOrWhiteSpace(request.EvidenceBase64))
        {
            if (string.IsNullOrWhiteSpace(request.EvidenceFileName) || string.IsNullOrWhiteSpace(request.EvidenceContentType))
                throw new AppException("Evidence file name and content type are required.");
            // The cap is on the encoded string. Four Base64 characters decode to three bytes, so
            // 10,000,000 characters hold at most 7,500,000 bytes.
            if (request.EvidenceBase64.Length > 10_000_000)
                throw new AppException("GST evidence files must be 7 MB or smaller.");
            // Decodes only to prove the text is valid Base64. The bytes are discarded, and the
            // encoded string is what goes to the repository.
            try { _ = Convert.FromBase64String(request.EvidenceBase64); }
            catch (FormatException) { throw new AppException("The GST evidence attachment is invalid."); }
        }
        if (request.EffectiveTo.HasValue && request.EffectiveTo < request.EffectiveFrom)
            throw new AppException("Amendment end date cannot precede its effective date.");
        return _repository.SaveGstAmendmentAsync(request, cancellationToken);
    }

    /// <summary>
    /// Submit, approve and reject all go through one repository transition call, told apart by the
    /// action word. A submission carries no note.
    /// </summary>
    public Task<GstAmendmentDto> SubmitGstAmendmentAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage" }, "You do not have permission to submit GST amendments.");
        return _repository.TransitionGstAmendmentAsync(id, "Submit", string.Empty, cancellationToken);
    }

    public Task<GstAmendmentDto> ApproveGstAmendmentAsync(GstAmendmentDecisionDto request, CancellationToken cancellationToken = default)
    {
        // Approval accepts the dedicated approve permissions and also gst.config.manage, so a
        // holder of that manage permission can both prepare and approve.
        EnsureAnyPermission(new[] { "gst.config.approve", "finance.tax_rules.approve", "gst.config.manage" }, "You do not have permission to approve GST amendments.");
        return _repository.TransitionGstAmendmentAsync(request.Id, "Approve", request.Note?.Trim() ?? string.Empty, cancellationToken);
    }

    public Task<GstAmendmentDto> RejectGstAmendmentAsync(GstAmendmentDecisionDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.approve", "finance.tax_rules.approve", "gst.config.manage" }, "You do not have permission to reject GST amendments.");
        // Approval notes are optional, but a rejection must carry a non-blank reason, which is
        // trimmed before it is stored.
        if (string.IsNullOrWhiteSpace(request.Note)) throw new AppException("A rejection reason is required.");
        return _repository.TransitionGstAmendmentAsync(request.Id, "Reject", request.Note.Trim(), cancellationToken);
    }

    public Task<GstAmendmentSimulationDto> SimulateGstAmendmentAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage" }, "You do not have permission to simulate GST amendments.");
        return _repository.SimulateGstAmendmentAsync(id, cancellationToken);
    }

    /// <summary>
    /// Uses the same permission set as approval, because it writes product GST masters rather than
    /// the amendment record.
    /// </summary>
    public Task<GstAmendmentApplyResultDto> ApplyGstAmendmentToProductsAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.approve", "finance.tax_rules.approve", "gst.config.manage" }, "You do not have permission to update product GST masters.");
        return _repository.ApplyGstAmendmentToProductsAsync(id, cancellationToken);
    }

    public Task<ReceiptTemplateSettingsDto> GetReceiptTemplateSettingsAsync(int? outletId = null, int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        // Reads are tenant-scoped the same way as tax rules. No permission check runs, so any
        // signed-in caller can load template settings.
        var tenantId = _currentUser.IsSuperAdmin ? clientTenantId : _currentUser.ClientTenantId;
        return _repository.GetReceiptTemplateSettingsAsync(outletId, tenantId, cancellationToken);
    }

    /// <summary>
    /// Normalizes every receipt-template field. Blank text gets defaults, style options are
    /// whitelisted, and printing numbers are clamped, all before the repository save.
    /// </summary>
    public Task<ReceiptTemplateSettingsDto> SaveReceiptTemplateSettingsAsync(ReceiptTemplateSettingsDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "configuration.manage", "printing.manage" }, "You do not have permission to manage invoice templates.");

        // A non-Super-Admin user without a tenant gets 0 from GetValueOrDefault and then fails the
        // check below.
        request.ClientTenantId = _currentUser.IsSuperAdmin ? request.ClientTenantId : _currentUser.ClientTenantId.GetValueOrDefault();
        if (request.ClientTenantId <= 0)
            throw new AppException("Select a client before saving the invoice template.");

        // Blank business, tax-label, footer and title fields get fixed defaults, while optional
        // contact and bank fields become empty strings.
        request.BusinessName = string.IsNullOrWhiteSpace(request.BusinessName) ? "GaldaNo" : request.BusinessName.Trim();
        request.AddressLine1 = request.AddressLine1?.Trim() ?? string.Empty;
        request.AddressLine2 = request.AddressLine2?.Trim() ?? string.Empty;
        request.PhoneNumber = request.PhoneNumber?.Trim() ?? string.Empty;
        request.TaxNumberLabel = string.IsNullOrWhiteSpace(request.TaxNumberLabel) ? "GSTIN" : request.TaxNumberLabel.Trim();
        request.TaxNumber = request.TaxNumber?.Trim() ?? string.Empty;
        request.FooterText = string.IsNullOrWhiteSpace(request.FooterText) ? "Thank you, visit again." : request.FooterText.Trim();
        request.LayoutMode = string.Equals(request.LayoutMode, "Professional", StringComparison.OrdinalIgnoreCase) ? "Professional" : "Thermal";
        // Exact-case whitelists. "compact" in lower case is not matched and falls back to
        // "Balanced"; an unknown QR mode becomes "Invoice verification".
        request.ContentStyle = request.ContentStyle is "Compact" or "Spacious" or "Tax Focus" or "Product Detail" or "Service Invoice" ? request.ContentStyle : "Balanced";
        request.QrCodeMode = request.QrCodeMode is "Payment link" or "Custom URL / text" ? request.QrCodeMode : "Invoice verification";
        request.QrCodeValue = (request.QrCodeValue ?? string.Empty).Trim();
        request.PaymentQrUpiId = (request.PaymentQrUpiId ?? string.Empty).Trim();
        // Runs after BusinessName has been set, so a blank payee name picks up the already
        // defaulted and trimmed business name.
        request.PaymentQrPayeeName = string.IsNullOrWhiteSpace(request.PaymentQrPayeeName) ? request.BusinessName : request.PaymentQrPayeeName.Trim();
        request.PaymentQrNote = string.IsNullOrWhiteSpace(request.PaymentQrNote) ? "Payment for {document}" : request.PaymentQrNote.Trim();
        // The payment QR is tied to an outlet and a merchant UPI ID, so both are required only
        // when the QR is switched on. Otherwise the UPI value is stored without checks.
        if (request.ShowPaymentQr)
        {
            if (!request.OutletId.HasValue || request.OutletId.Value <= 0)
                throw new AppException("Choose an outlet before enabling its payment QR.");
            if (!Shared.Helpers.UpiPaymentQr.IsValidUpiId(request.PaymentQrUpiId))
                throw new AppException("Enter a valid merchant UPI ID, for example payments@bank.");
        }
        request.PromotionFooter = (request.PromotionFooter ?? string.Empty).Trim();
        request.DocumentTitle = string.IsNullOrWhiteSpace(request.DocumentTitle) ? "TAX INVOICE" : request.DocumentTitle.Trim();
        request.BusinessSpecialization = request.BusinessSpecialization?.Trim() ?? string.Empty;
        request.EstimateDocumentTitle = string.IsNullOrWhiteSpace(request.EstimateDocumentTitle) ? "ESTIMATE / QUOTATION" : request.EstimateDocumentTitle.Trim();
        request.EstimateFooterText = request.EstimateFooterText?.Trim() ?? string.Empty;
        request.EstimateTermsAndConditions = request.EstimateTermsAndConditions?.Trim() ?? string.Empty;
        // Zero or negative validity becomes 7 days. Positive values are clamped to 1–365, so 400
        // becomes 365.
        request.EstimateValidityDays = Math.Clamp(request.EstimateValidityDays <= 0 ? 7 : request.EstimateValidityDays, 1, 365);
        request.Email = request.Email?.Trim() ?? string.Empty;
        request.Website = request.Website?.Trim() ?? string.Empty;
        request.BankName = request.BankName?.Trim() ?? string.Empty;
        request.BankAccountName = request.BankAccountName?.Trim() ?? string.Empty;
        request.BankAccountNumber = request.BankAccountNumber?.Trim() ?? string.Empty;
        request.BankIfsc = request.BankIfsc?.Trim().ToUpperInvariant() ?? string.Empty;
        request.TermsAndConditions = request.TermsAndConditions?.Trim() ?? string.Empty;
        request.DefaultPaperProfile = NormalizePaperProfile(request.DefaultPaperProfile);
        request.PrintTemplate = NormalizePrintTemplate(request.PrintTemplate);
        // Zero or negative printing values take defaults (density 3, font scale 100, line width
        // 32), and then all values are clamped. A font scale of 200 becomes 150.
        request.PrintDensity = Math.Clamp(request.PrintDensity <= 0 ? 3 : request.PrintDensity, 1, 5);
        request.FontScale = Math.Clamp(request.FontScale <= 0 ? 100 : request.FontScale, 75, 150);
        request.LineWidthChars = Math.Clamp(request.LineWidthChars <= 0 ? 32 : request.LineWidthChars, 24, 64);
        request.SafeWidthMm = Math.Clamp(request.SafeWidthMm, 0, 140);
        return _repository.SaveReceiptTemplateSettingsAsync(request, cancellationToken);
    }

    public Task<List<PrintRouteDto>> GetPrintRoutesAsync(int? outletId = null, CancellationToken cancellationToken = default)
        => _repository.GetPrintRoutesAsync(outletId, cancellationToken);

    /// <summary>
    /// Chooses the single best print route for a print type and optional outlet, or null when none
    /// qualifies. Routes whose template family is switched off are never chosen.
    /// </summary>
    public async Task<PrintRouteDto?> ResolvePrintRouteAsync(int? outletId, string printType, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(printType))
            throw new AppException("Print type is required.");

        var normalizedPrintType = printType.Trim();
        // Loads template availability with a null tenant, so the enable flags come from whatever
        // the repository resolves for the outlet alone.
        var availability = await _repository.GetReceiptTemplateSettingsAsync(outletId, null, cancellationToken);
        var routes = await _repository.GetPrintRoutesAsync(outletId, cancellationToken);
        // A route qualifies if it is active, its template family is enabled, it matches the type
        // (Invoice and Receipt count as one family), and it belongs to the requested outlet or to
        // no outlet.
        return routes
            .Where(route => route.IsActive
                            && IsTemplateFamilyEnabled(availability, route.PrintType, route.PaperProfile)
                            && (route.PrintType.Equals(normalizedPrintType, StringComparison.OrdinalIgnoreCase)
                                || (IsInvoicePrintType(normalizedPrintType) && IsInvoicePrintType(route.PrintType)))
                            && (!outletId.HasValue || route.OutletId == outletId.Value || route.OutletId is null))
            .OrderByDescending(route => route.PrintType.Equals(normalizedPrintType, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(route => outletId.HasValue && route.OutletId == outletId.Value)
            .ThenByDescending(route => route.IsDefault)
            .ThenBy(route => route.OutletId is null ? 1 : 0)
            .ThenBy(route => route.RouteName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Invoice and Receipt are treated as interchangeable when matching routes.
    /// </summary>
    private static bool IsInvoicePrintType(string printType)
        => string.Equals(printType, "Invoice", StringComparison.OrdinalIgnoreCase)
           || string.Equals(printType, "Receipt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validation and normalization run synchronously, so these exceptions are thrown at call time.
    /// Only the template-family check runs inside the returned task, in SaveEnabledPrintRouteAsync.
    /// </summary>
    public Task<PrintRouteDto> SavePrintRouteAsync(PrintRouteUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "printing.manage", "configuration.manage" }, "You do not have permission to manage print routes.");

        if (string.IsNullOrWhiteSpace(request.RouteName) || string.IsNullOrWhiteSpace(request.PrintType) || string.IsNullOrWhiteSpace(request.PrinterName))
            throw new AppException("Route name, print type, and printer name are required.");

        // Copies are clamped to 1–10, so 0 becomes 1 and 25 becomes 10.
        request.Copies = Math.Clamp(request.Copies, 1, 10);
        request.RouteName = request.RouteName.Trim();
        request.PrintType = request.PrintType.Trim();
        request.ServiceMode = string.IsNullOrWhiteSpace(request.ServiceMode) ? "All" : request.ServiceMode.Trim();
        request.StationName = request.StationName?.Trim() ?? string.Empty;
        request.CounterName = request.CounterName?.Trim() ?? string.Empty;
        request.CategoryIdsCsv = NormalizeIdCsv(request.CategoryIdsCsv);
        request.DeviceAlias = request.DeviceAlias?.Trim() ?? string.Empty;
        request.PrinterName = request.PrinterName.Trim();
        request.ConnectionType = string.IsNullOrWhiteSpace(request.ConnectionType) ? "Browser" : request.ConnectionType.Trim();
        // Any connection type containing TSPL or Native, in any case, is rewritten to the raster
        // bridge type. That rewritten value then faces the barcode-only rule below.
        if (request.ConnectionType.Contains("TSPL", StringComparison.OrdinalIgnoreCase)
            || request.ConnectionType.Contains("Native", StringComparison.OrdinalIgnoreCase))
        {
            request.ConnectionType = "Print Bridge (Raster)";
        }
        // Raster output is accepted only for Barcode Label routes. A Receipt route with a Native
        // connection type is rewritten to raster above and then rejected here.
        if (request.ConnectionType.Equals(
                "Print Bridge (Raster)",
                StringComparison.OrdinalIgnoreCase)
            && !request.PrintType.Equals("Barcode Label", StringComparison.OrdinalIgnoreCase))
        {
            throw new AppException("Exact raster output is available only for Barcode Label routes. Choose Print Bridge, Windows Direct, or Browser for documents and receipts.");
        }
        request.Address = request.Address?.Trim() ?? string.Empty;
        request.PaperProfile = NormalizePaperProfile(request.PaperProfile);
        request.PrintTemplate = NormalizePrintTemplate(request.PrintTemplate);
        request.PrintDensity = Math.Clamp(request.PrintDensity <= 0 ? 3 : request.PrintDensity, 1, 5);
        // Route-level clamps are narrower than the template-level ones: font scale 85–130, line
        // width 24–48 and safe width 0–120 mm.
        request.FontScale = Math.Clamp(request.FontScale <= 0 ? 100 : request.FontScale, 85, 130);
        request.LineWidthChars = Math.Clamp(request.LineWidthChars <= 0 ? 32 : request.LineWidthChars, 24, 48);
        request.SafeWidthMm = Math.Clamp(request.SafeWidthMm, 0, 120);
        // Trims and cuts the model name to at most 120 characters. Null becomes an empty string.
        request.PrinterModel = (request.PrinterModel ?? string.Empty).Trim()[..Math.Min((request.PrinterModel ?? string.Empty).Trim().Length, 120)];
        // Native language and media tracking are matched by exact lower-case value. Unknown values
        // become empty, and unknown DPI or rotation become null.
        request.NativePrinterLanguage = request.NativePrinterLanguage is "tspl" or "zpl" or "epl" or "cpcl" or "escpos" ? request.NativePrinterLanguage : string.Empty;
        request.NativePrinterDpi = request.NativePrinterDpi is 203 or 300 or 600 ? request.NativePrinterDpi : null;
        request.NativePrintRotation = request.NativePrintRotation is 0 or 90 or 180 or 270 ? request.NativePrintRotation : null;
        request.NativeMediaTracking = request.NativeMediaTracking is "gap" or "blackmark" or "continuous" ? request.NativeMediaTracking : string.Empty;
        // Gap, offsets, speed and darkness stay null when unset. Supplied values are clamped,
        // offsets to −100..100 tenths of a millimetre.
        request.NativeRollGapTenthsMm = request.NativeRollGapTenthsMm is null ? null : Math.Clamp(request.NativeRollGapTenthsMm.Value, 0, 100);
        request.NativeOffsetXTenthsMm = request.NativeOffsetXTenthsMm is null ? null : Math.Clamp(request.NativeOffsetXTenthsMm.Value, -100, 100);
        request.NativeOffsetYTenthsMm = request.NativeOffsetYTenthsMm is null ? null : Math.Clamp(request.NativeOffsetYTenthsMm.Value, -100, 100);
        request.NativePrintSpeed = request.NativePrintSpeed is null ? null : Math.Clamp(request.NativePrintSpeed.Value, 1, 14);
        request.NativePrintDarkness = request.NativePrintDarkness is null ? null : Math.Clamp(request.NativePrintDarkness.Value, 0, 30);
        // For raster routes, the native language, rotation, tracking, gap, speed and darkness are
        // cleared. DPI and the X/Y offsets are kept.
        if (request.ConnectionType.Equals("Print Bridge (Raster)", StringComparison.OrdinalIgnoreCase))
        {
            request.NativePrinterLanguage = string.Empty;
            request.NativePrintRotation = null;
            request.NativeMediaTracking = string.Empty;
            request.NativeRollGapTenthsMm = null;
            request.NativePrintSpeed = null;
            request.NativePrintDarkness = null;
        }
        return SaveEnabledPrintRouteAsync(request, cancellationToken);
    }

    /// <summary>
    /// Template availability is checked against the outlet's settings after all normalization, so
    /// the paper profile used is the canonical one.
    /// </summary>
    private async Task<PrintRouteDto> SaveEnabledPrintRouteAsync(PrintRouteUpsertDto request, CancellationToken cancellationToken)
    {
        var availability = await _repository.GetReceiptTemplateSettingsAsync(request.OutletId, null, cancellationToken);
        if (!IsTemplateFamilyEnabled(availability, request.PrintType, request.PaperProfile))
            throw new AppException($"Enable the {TemplateFamilyLabel(request.PrintType, request.PaperProfile)} template for this outlet before creating its print route.");

        return await _repository.SavePrintRouteAsync(request, cancellationToken);
    }

    /// <summary>
    /// Reports whether the template family behind a print type is switched on in the receipt
    /// settings. Print types that are not listed, such as Barcode Label, are always allowed.
    /// </summary>
    internal static bool IsTemplateFamilyEnabled(ReceiptTemplateSettingsDto settings, string printType, string paperProfile)
    {
        if (printType.Equals("KOT", StringComparison.OrdinalIgnoreCase)
            || printType.Equals("Kitchen", StringComparison.OrdinalIgnoreCase))
        {
            return settings.EnableKot;
        }

        if (printType.Equals("Jobsheet", StringComparison.OrdinalIgnoreCase))
            return settings.EnableJobsheet;
        if (printType.Equals("Invoice", StringComparison.OrdinalIgnoreCase)
            || printType.Equals("Receipt", StringComparison.OrdinalIgnoreCase))
        {
            // Invoice and Receipt are judged by paper profile. "Thermal80" checks the thermal
            // receipt flag, while "A4", and also "Label58" or "Kitchen80", check the professional
            // invoice flag.
            return paperProfile.StartsWith("Thermal", StringComparison.OrdinalIgnoreCase)
                ? settings.EnableThermalReceipt
                : settings.EnableProfessionalInvoice;
        }

        return true;
    }

    /// <summary>
    /// Gives the human label for the error message. It is used only after IsTemplateFamilyEnabled
    /// returned false, which happens only for KOT, Kitchen, Jobsheet, Invoice or Receipt, so the
    /// final branch covers Invoice and Receipt.
    /// </summary>
    private static string TemplateFamilyLabel(string printType, string paperProfile)
    {
        if (printType.Equals("Jobsheet", StringComparison.OrdinalIgnoreCase))
            return "Jobsheet";
        if (printType.Equals("KOT", StringComparison.OrdinalIgnoreCase)
            || printType.Equals("Kitchen", StringComparison.OrdinalIgnoreCase))
        {
            return "KOT";
        }

        return paperProfile.StartsWith("Thermal", StringComparison.OrdinalIgnoreCase)
            ? "Thermal receipt"
            : "A4 / A5 invoice";
    }

    /// <summary>
    /// Matches the trimmed name case-insensitively against the fixed template list and returns its
    /// canonical spelling. "gst detailed" becomes "GST Detailed". Blank or unknown names become
    /// "Standard" rather than failing.
    /// </summary>
    private static string NormalizePrintTemplate(string? printTemplate)
    {
        var normalized = string.IsNullOrWhiteSpace(printTemplate) ? "Standard" : printTemplate.Trim();
        return new[]
        {
            "Standard", "Premium Emerald", "Corporate Navy", "Royal Violet", "Warm Gold", "Classic Ledger", "Modern Graphite", "Service Teal",
            "Modern", "Bold", "High Contrast", "Compact", "Detailed", "Itemized", "GST Detailed", "Tax Compact", "Minimal", "Large Text",
            "Kitchen Bold", "Kitchen Compact"
        }.FirstOrDefault(template => template.Equals(normalized, StringComparison.OrdinalIgnoreCase)) ?? "Standard";
    }

    /// <summary>
    /// Keeps only positive integer ids, removing repeats in first-seen order. "3, 5,x,-2,3,0"
    /// becomes "3,5", and null or empty input gives "".
    /// </summary>
    private static string NormalizeIdCsv(string? value)
        => string.Join(',', (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(part, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct());

    public Task DeletePrintRouteAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "printing.manage", "configuration.manage" }, "You do not have permission to delete print routes.");

        if (id <= 0)
            throw new AppException("Print route is required.");

        return _repository.DeletePrintRouteAsync(id, cancellationToken);
    }

    /// <summary>
    /// Case-insensitive set of the accepted paper profiles, shared by receipt templates and print
    /// routes.
    /// </summary>
    private static readonly HashSet<string> ReceiptPaperProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thermal58", "Thermal76", "Thermal80", "Thermal112", "Label58", "Kitchen80", "A5", "A5Landscape",
        "A4", "A4Landscape", "LegalPortrait", "LegalLandscape", "HalfA4", "Custom210x150"
    };

    /// <summary>
    /// Blank means "Thermal80". Unknown profiles throw instead of falling back, unlike
    /// NormalizePrintTemplate.
    /// </summary>
    private static string NormalizePaperProfile(string? paperProfile)
    {
        if (string.IsNullOrWhiteSpace(paperProfile))
            return "Thermal80";

        var normalized = paperProfile.Trim();
        if (!ReceiptPaperProfiles.Contains(normalized))
            throw new AppException("Choose a valid receipt paper format.");

        // Returns the set's own spelling, so "a4landscape" is stored as "A4Landscape".
        return ReceiptPaperProfiles.First(profile => profile.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    public Task<List<ClientTenantDto>> GetClientsAsync(CancellationToken cancellationToken = default)
        => _repository.GetClientsAsync(cancellationToken);

    public Task<PlatformFleetDashboardDto> GetPlatformFleetAsync(CancellationToken cancellationToken = default)
        => _repository.GetPlatformFleetAsync(cancellationToken);

    public Task<ClientTaxProfileDto> GetClientTaxProfileAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
        => _repository.GetClientTaxProfileAsync(clientTenantId, cancellationToken);

    /// <summary>
    /// Validates a client (tenant) record together with its Owner Admin login, then normalizes the
    /// GST and POS-experience fields before saving.
    /// </summary>
    public Task<ClientTenantDto> SaveClientAsync(ClientTenantUpsertDto request, CancellationToken cancellationToken = default)
    {
        // GST permission is needed only when the request touches GST registration, that is, when
        // the client is flagged as registered or a GSTIN is supplied.
        if (request.IsGstRegistered || !string.IsNullOrWhiteSpace(request.Gstin))
        {
            EnsurePermission("gst.config.manage", "You do not have permission to update client GST registration.");
        }
        if (string.IsNullOrWhiteSpace(request.Code))
            throw new AppException("Enter a client code.");
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new AppException("Enter the client or brand name.");
        if (string.IsNullOrWhiteSpace(request.Country))
            throw new AppException("Choose a country for this client.");
        if (string.IsNullOrWhiteSpace(request.State))
            throw new AppException("Choose a state for this client.");
        if (string.IsNullOrWhiteSpace(request.City))
            throw new AppException("Choose a city for this client.");
        if (string.IsNullOrWhiteSpace(request.OwnerUserName))
            throw new AppException("Enter the Owner Admin login username.");
        if (string.IsNullOrWhiteSpace(request.OwnerDisplayName))
            throw new AppException("Enter the Owner Admin display name.");
        // A password is mandatory only when creating (Id 0). On update a blank password passes
        // these checks, and a non-blank one must be at least 8 characters after trimming.
        if (request.Id == 0 && string.IsNullOrWhiteSpace(request.OwnerPassword))
            throw new AppException("Set an initial password for the Owner Admin.");
        if (!string.IsNullOrWhiteSpace(request.OwnerPassword) && request.OwnerPassword.Trim().Length < 8)
            throw new AppException("Owner Admin password must be at least 8 characters.");

        // A blank legal name defaults to the trimmed trading name.
        request.LegalName = string.IsNullOrWhiteSpace(request.LegalName) ? request.Name.Trim() : request.LegalName.Trim();
        request.Gstin = request.Gstin?.Trim().ToUpperInvariant() ?? string.Empty;
        request.BusinessProfileCode = NormalizeBusinessProfile(request.BusinessProfileCode);
        // Exact-case match after trimming. "food" or a null value throws rather than defaulting.
        request.PreferredPosExperience = request.PreferredPosExperience?.Trim() switch
        {
            "Food" => "Food",
            "Retail" => "Retail",
            "GstBilling" => "GstBilling",
            _ => throw new AppException("Choose Food POS, Retail POS, or GST Billing as the primary experience.")
        };
        // At least one of Food or Retail must be enabled even when the primary experience is
        // GstBilling.
        if (!request.CanUseFoodPos && !request.CanUseRetailPos)
            throw new AppException("Enable at least one POS experience for this client.");
        // GstBilling is valid as primary only when the normalized business profile is GST_BILLING.
        // An unknown profile has already become GENERAL_RETAIL and fails this check.
        if ((request.PreferredPosExperience == "Food" && !request.CanUseFoodPos) ||
            (request.PreferredPosExperience == "Retail" && !request.CanUseRetailPos) ||
            (request.PreferredPosExperience == "GstBilling" && request.BusinessProfileCode != "GST_BILLING"))
            throw new AppException("The primary POS experience must also be enabled.");
        // For registered clients an empty GSTIN is allowed, but a non-empty one must be exactly 15
        // characters after trimming and upper-casing.
        if (request.IsGstRegistered)
        {
            if (!string.IsNullOrWhiteSpace(request.Gstin) && request.Gstin.Length != 15)
                throw new AppException("GSTIN must be 15 characters.");
        }
        else
        {
            // Unregistered clients have their GSTIN cleared and the HSN requirement switched off,
            // whatever the request carried.
            request.Gstin = string.Empty;
            request.RequireHsnForGstBilling = false;
        }

        return _repository.SaveClientAsync(request, cancellationToken);
    }

    public Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken cancellationToken = default)
        => _repository.GetSubscriptionPlansAsync(cancellationToken);

    /// <summary>
    /// The plan catalog is limited to Super Admin, while the plain plan list above has no such
    /// check.
    /// </summary>
    public Task<SubscriptionPlanCatalogDto> GetSubscriptionPlanCatalogAsync(CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only Super Admin can manage the subscription plan catalog.");
        return _repository.GetSubscriptionPlanCatalogAsync(cancellationToken);
    }

    public Task<SubscriptionPlanDto> SaveSubscriptionPlanAsync(SubscriptionPlanDto request, CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only Super Admin can manage the subscription plan catalog.");

        // Code and currency are upper-cased, the theme is lower-cased and the text fields are
        // trimmed before any length checks. Length limits therefore apply to the trimmed values.
        request.Code = (request.Code ?? string.Empty).Trim().ToUpperInvariant();
        request.Name = (request.Name ?? string.Empty).Trim();
        request.Description = (request.Description ?? string.Empty).Trim();
        request.Currency = (request.Currency ?? string.Empty).Trim().ToUpperInvariant();
        request.BadgeText = (request.BadgeText ?? string.Empty).Trim();
        request.OfferText = (request.OfferText ?? string.Empty).Trim();
        request.CallToActionText = string.IsNullOrWhiteSpace(request.CallToActionText) ? "Select plan" : request.CallToActionText.Trim();
        request.AccentTheme = string.IsNullOrWhiteSpace(request.AccentTheme) ? "teal" : request.AccentTheme.Trim().ToLowerInvariant();

        // The code must be 2–40 characters of letters, digits, hyphen or underscore. "PRO PLAN"
        // fails on the space, and "P" fails on length.
        if (request.Code.Length is < 2 or > 40 || request.Code.Any(character => !char.IsLetterOrDigit(character) && character is not '-' and not '_'))
            throw new AppException("Plan code must be 2-40 characters using only letters, numbers, hyphen or underscore.");
        if (request.Name.Length is < 2 or > 120)
            throw new AppException("Plan title must be 2-120 characters.");
        if (request.Description.Length > 300)
            throw new AppException("Plan description cannot exceed 300 characters.");
        // Only the shape is checked: three letters. Any such triple passes, and the code is not
        // looked up in a currency list.
        if (request.Currency.Length != 3 || request.Currency.Any(character => !char.IsLetter(character)))
            throw new AppException("Currency must be a valid three-letter code such as INR or USD.");
        if (request.MonthlyPrice < 0 || request.QuarterlyPrice < 0 || request.AnnualPrice < 0)
            throw new AppException("Plan prices cannot be negative.");
        if (request.MaxOutlets < 1 || request.MaxUsers < 1 || request.MaxDevicesPerOutlet < 1)
            throw new AppException("Outlet, user and device capacities must each be at least one.");
        if (request.DisplayOrder < 0)
            throw new AppException("Display order cannot be negative.");
        if (request.BadgeText.Length > 40 || request.CallToActionText.Length > 40 || request.OfferText.Length > 160)
            throw new AppException("Badge, offer or action text is too long.");
        // The accent theme has already been lower-cased, so the comparison works for any input
        // casing among the four themes.
        if (!new[] { "teal", "slate", "violet", "gold" }.Contains(request.AccentTheme, StringComparer.OrdinalIgnoreCase))
            throw new AppException("Choose a supported plan colour theme.");

        // Drops blank entries, upper-cases the rest, removes repeats and sorts. ["pos", " POS ",
        // "", "crm"] becomes ["CRM", "POS"].
        request.IncludedFeatureCodes = (request.IncludedFeatureCodes ?? new List<string>())
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(code => code)
            .ToList();

        // Entitlements must be present, and each app code must be in SubscriptionAppCodes.All with
        // a count of 0–10000. Codes must be unique, compared case-sensitively by Distinct.
        if (request.AppEntitlements is null
            || request.AppEntitlements.Any(x => !SubscriptionAppCodes.All.Contains(x.AppCode)
                                                || x.AllowedCount is < 0 or > 10000)
            || request.AppEntitlements.Select(x => x.AppCode).Distinct().Count() != request.AppEntitlements.Count)
        {
            throw new AppException("Choose valid, unique application codes and installation limits from 0 to 10000.");
        }

        return _repository.SaveSubscriptionPlanAsync(request, cancellationToken);
    }

    public Task<TenantSubscriptionDto?> GetSubscriptionAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        // A non-Super-Admin may pass null or their own tenant id. Any other id is refused. Null is
        // forwarded to the repository as given.
        if (!_currentUser.IsSuperAdmin && clientTenantId.HasValue && clientTenantId != _currentUser.ClientTenantId)
            throw new UnauthorizedAccessException("You can view only your own tenant subscription.");
        return _repository.GetSubscriptionAsync(clientTenantId, cancellationToken);
    }

    public Task<List<SubscriptionEventDto>> GetSubscriptionEventsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin && clientTenantId.HasValue && clientTenantId != _currentUser.ClientTenantId)
            throw new UnauthorizedAccessException("You can view only your own tenant subscription history.");
        return _repository.GetSubscriptionEventsAsync(clientTenantId, cancellationToken);
    }

    public Task<List<SubscriptionAlertDto>> GetSubscriptionAlertsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin && clientTenantId.HasValue && clientTenantId != _currentUser.ClientTenantId)
            throw new UnauthorizedAccessException("You can view only your own tenant subscription alerts.");
        return _repository.GetSubscriptionAlertsAsync(clientTenantId, cancellationToken);
    }

    /// <summary>
    /// No local check runs; the alert id goes straight to the repository.
    /// </summary>
    public Task MarkSubscriptionAlertReadAsync(long alertId, CancellationToken cancellationToken = default)
        => _repository.MarkSubscriptionAlertReadAsync(alertId, cancellationToken);

    /// <summary>
    /// Applies a Super Admin change to a tenant subscription. The status and billing cycle are
    /// canonicalized, and then the dates and flags are checked against the chosen status.
    /// </summary>
    public Task<TenantSubscriptionDto> ChangeSubscriptionAsync(SubscriptionChangeDto request, CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only Super Admin can change a tenant subscription.");
        if (request.ClientTenantId <= 0)
            throw new AppException("Choose a client before updating its subscription.");

        request.PlanCode = request.PlanCode.Trim().ToUpperInvariant();
        // The status must match one of SubscriptionStatuses.All case-insensitively after trimming,
        // and the canonical spelling is stored. An unmatched value throws.
        request.Status = SubscriptionStatuses.All.FirstOrDefault(status =>
            status.Equals(request.Status?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new AppException("Choose a valid subscription status.");

        // The billing cycle uses an exact-case match after trimming. "monthly" in lower case
        // throws.
        request.BillingCycle = request.BillingCycle?.Trim() switch
        {
            "Monthly" => "Monthly",
            "Quarterly" => "Quarterly",
            "Annual" => "Annual",
            "Custom" => "Custom",
            "Trial" => "Trial",
            _ => throw new AppException("Choose Trial, Monthly, Quarterly, Annual, or Custom billing.")
        };
        // A blank currency defaults to INR; anything else must be three characters once trimmed.
        request.Currency = string.IsNullOrWhiteSpace(request.Currency) ? "INR" : request.Currency.Trim().ToUpperInvariant();
        if (request.Currency.Length != 3)
            throw new AppException("Currency must be a three-letter ISO code.");
        if (request.EndsAt.HasValue && request.StartsAt.HasValue && request.EndsAt <= request.StartsAt)
            throw new AppException("Subscription end must be after its start.");
        // All date rules compare the date part of each value against the local date today.
        var today = DateTime.Today;
        // Active or Trial requires an end date of today or later. An end date of yesterday is
        // rejected.
        if (request.Status is "Active" or "Trial")
        {
            if (!request.EndsAt.HasValue)
                throw new AppException("Set a renewal/end date before activating the subscription.");
            if (request.EndsAt.Value.Date < today)
                throw new AppException("An active or trial subscription cannot end in the past. Extend the renewal/end date before saving.");
        }
        // Expired is the mirror case: the end date must exist and fall strictly before today.
        if (request.Status == "Expired" && (!request.EndsAt.HasValue || request.EndsAt.Value.Date >= today))
            throw new AppException("An expired subscription must have an end date before today. To restore access, choose Active and set a current or future end date.");
        // Example: ended yesterday with grace ending in five days passes. Ended today with grace
        // also ending today fails the last check, because grace must fall strictly after the end
        // date.
        if (request.Status is "GracePeriod" or "PastDue")
        {
            if (!request.EndsAt.HasValue || request.EndsAt.Value.Date > today)
                throw new AppException("Past Due or Grace Period requires the original renewal/end date to be today or earlier.");
            if (!request.GraceEndsAt.HasValue || request.GraceEndsAt.Value.Date < today)
                throw new AppException("Set a current or future grace deadline for a past-due or grace-period subscription.");
            if (request.GraceEndsAt.Value.Date <= request.EndsAt.Value.Date)
                throw new AppException("The grace deadline must be after the original renewal/end date.");
        }
        // Amount is optional; null skips the check, and only a negative value is rejected.
        if (request.Amount is < 0)
            throw new AppException("Subscription amount cannot be negative.");
        if (request.AutoRenew && request.CancelAtPeriodEnd)
            throw new AppException("Auto renew and cancel at period end cannot both be enabled.");
        // Cancel-at-period-end needs an Active or Trial status with an end date of today or later.
        // It also cannot be combined with auto-renew, which is checked just above.
        if (request.CancelAtPeriodEnd && (request.Status is not ("Active" or "Trial") || !request.EndsAt.HasValue || request.EndsAt.Value.Date < today))
            throw new AppException("Cancel at period end is available only for an active or trial subscription with a valid end date.");
        // The pattern "is Suspended or Cancelled" binds before &&, so a reason is required for
        // either status.
        if (request.Status is "Suspended" or "Cancelled" && string.IsNullOrWhiteSpace(request.Reason))
            throw new AppException("Enter an audit reason for suspension or cancellation.");

        return _repository.ChangeSubscriptionAsync(request, cancellationToken);
    }

    /// <summary>
    /// Trims and upper-cases, then accepts only the listed profile codes. Null, blank or unknown
    /// values become GENERAL_RETAIL, and " bakery " becomes BAKERY.
    /// </summary>
    private static string NormalizeBusinessProfile(string? value)
        => (value?.Trim().ToUpperInvariant() ?? string.Empty) switch
        {
            "GENERAL_RETAIL" => "GENERAL_RETAIL",
            "RESTAURANT_CAFE" => "RESTAURANT_CAFE",
            "BAKERY" => "BAKERY",
            "CUSTOM" => "CUSTOM",
            "GARMENTS" => "GARMENTS",
            "MOBILE_ELECTRONICS" => "MOBILE_ELECTRONICS",
            "STATIONERY" => "STATIONERY",
            "GST_BILLING" => "GST_BILLING",
            _ => "GENERAL_RETAIL"
        };

    /// <summary>
    /// Lists permissions for role editing. A Super Admin sees the full list, while other users see
    /// it filtered by their tenant's traceability and variant features.
    /// </summary>
    public async Task<List<PermissionDto>> GetPermissionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureRoleAdministration();

        var permissions = await _repository.GetPermissionsAsync(cancellationToken);
        if (_currentUser.IsSuperAdmin)
        {
            return permissions;
        }

        // Three separate feature lookups run in sequence for the caller's tenant.
        var serialEnabled = await _tenantFeatureRepository.IsEnabledAsync(
            _currentUser.ClientTenantId,
            "SERIAL_IMEI",
            cancellationToken);
        var batchEnabled = await _tenantFeatureRepository.IsEnabledAsync(
            _currentUser.ClientTenantId,
            "BATCH_EXPIRY",
            cancellationToken);
        var variantsEnabled = await _tenantFeatureRepository.IsEnabledAsync(
            _currentUser.ClientTenantId,
            "PRODUCT_VARIANTS",
            cancellationToken);

        // The general traceability view needs either serial or batch tracking. The serial, batch
        // and variant permissions each need their own flag, and all other codes pass through.
        return permissions
            .Where(permission => permission.Code switch
            {
                "retail.traceability.view" => serialEnabled || batchEnabled,
                "retail.serial.receive" or "retail.serial.sell" or "retail.serial.return" or "retail.warranty.view" => serialEnabled,
                "retail.expiry.view" or "retail.batch.receive" or "retail.batch.sell" or "retail.batch.return" => batchEnabled,
                "retail.variants.manage" => variantsEnabled,
                _ => true
            })
            .ToList();
    }

    public Task<List<RoleDto>> GetRolesAsync(CancellationToken cancellationToken = default)
    {
        // Viewing roles also accepts users.staff.manage, which the role-editing gate in
        // EnsureRoleAdministration does not.
        if (!IsOwnerAdministrator()
            && !_currentUser.HasPermission("users.staff.manage")
            && !_currentUser.HasPermission("users.roles.manage")
            && !_currentUser.HasPermission("users.manage"))
        {
            throw new UnauthorizedAccessException("You do not have permission to view staff roles.");
        }

        return _repository.GetRolesAsync(cancellationToken);
    }

    public Task<RoleDto> SaveRoleAsync(RoleUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureRoleAdministration();

        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Code))
            throw new AppException("Role name and code are required.");

        // A delegated role manager who is not Super Admin or OWNER cannot grant "*", any "users."
        // permission, or any permission they do not hold themselves. The first offending code is
        // named in the error.
        if (!IsOwnerAdministrator())
        {
            var restricted = request.PermissionCodes.FirstOrDefault(code =>
                code == "*" ||
                code.StartsWith("users.", StringComparison.OrdinalIgnoreCase) ||
                !_currentUser.HasPermission(code));
            if (restricted is not null)
                throw new UnauthorizedAccessException($"You cannot assign the {restricted} permission.");
        }

        return _repository.SaveRoleAsync(request, cancellationToken);
    }

    public Task<List<StaffUserDto>> GetStaffUsersAsync(CancellationToken cancellationToken = default)
        => _repository.GetStaffUsersAsync(cancellationToken);

    public Task<StaffUserDto> SaveStaffUserAsync(StaffUserUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[]
        {
            "users.staff.manage", "users.manage"
        }, "You do not have permission to manage staff users.");

        if (string.IsNullOrWhiteSpace(request.FullName))
            throw new AppException("Enter the staff member's full name.");

        // The username is normalized before the blank check. "@@@" cleans to empty and is rejected
        // as missing.
        request.UserName = NormalizeStaffUserName(request.UserName);
        if (string.IsNullOrWhiteSpace(request.UserName))
            throw new AppException("Enter a login username for this staff member.");

        if (request.RoleId <= 0)
            throw new AppException("Choose a role for this staff member.");

        // Staff must be assigned at least one outlet; an empty OutletIds list is refused.
        if (request.OutletIds.Count == 0)
            throw new AppException("Select at least one outlet this staff member can access.");

        // The digit check runs on the untrimmed PIN, so " 1234" fails on its space before the
        // trimmed length check would have accepted it.
        if (!string.IsNullOrWhiteSpace(request.Pin) && !request.Pin.All(char.IsDigit))
            throw new AppException("PIN must contain numbers only.");

        if (!string.IsNullOrWhiteSpace(request.Pin) && (request.Pin.Trim().Length is < 4 or > 8))
            throw new AppException("PIN must be between 4 and 8 digits.");

        // A new user needs at least one credential, a PIN or a password. Updates may leave both
        // blank.
        if (request.Id == 0 && string.IsNullOrWhiteSpace(request.Pin) && string.IsNullOrWhiteSpace(request.Password))
            throw new AppException("Set a password or numeric PIN for new staff users.");

        // The password is checked for length and confirmation without trimming. It is compared
        // ordinally, so case and spaces must match exactly.
        if (!string.IsNullOrWhiteSpace(request.Password))
        {
            if (request.Password.Length < 8)
                throw new AppException("Password must be at least 8 characters.");
            if (!string.Equals(request.Password, request.ConfirmPassword, StringComparison.Ordinal))
                throw new AppException("Password and confirm password must match.");
            // Any staff manager can set a password on a new user. Changing the password of an
            // existing user needs Super Admin or the OWNER role.
            if (request.Id > 0 && !IsOwnerAdministrator())
                throw new UnauthorizedAccessException("Only Super Admin or Owner Admin can change a staff password.");
        }

        return _repository.SaveStaffUserAsync(request, cancellationToken);
    }

    /// <summary>
    /// True for Super Admin or for the role code OWNER in any casing.
    /// </summary>
    private bool IsOwnerAdministrator()
        => _currentUser.IsSuperAdmin
           || string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Role editing is allowed for owner administrators or for holders of users.roles.manage or
    /// users.manage. Failure throws UnauthorizedAccessException.
    /// </summary>
    private void EnsureRoleAdministration()
    {
        if (!IsOwnerAdministrator()
            && !_currentUser.HasPermission("users.roles.manage")
            && !_currentUser.HasPermission("users.manage"))
        {
            throw new UnauthorizedAccessException("You do not have permission to manage roles and permissions.");
        }
    }

    private static string NormalizeStaffUserName(string? userName)
        => new((userName ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
            .Take(80)
            .ToArray());

    public Task DeleteStaffUserAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[]
        {
            "users.staff.manage", "users.manage"
        }, "You do not have permission to delete staff users.");

        if (id <= 0)
            throw new AppException("Staff user is required.");

        return _repository.DeleteStaffUserAsync(id, cancellationToken);
    }

    public Task<List<ApprovalRuleDto>> GetApprovalRulesAsync(CancellationToken cancellationToken = default)
        => _repository.GetApprovalRulesAsync(cancellationToken);

    public Task<ApprovalRuleDto> SaveApprovalRuleAsync(ApprovalRuleUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[]
        {
            "users.approvals.manage", "users.manage"
        }, "You do not have permission to manage approval rules.");

        if (string.IsNullOrWhiteSpace(request.ActionCode))
            throw new AppException("Approval action is required.");
        // An approver role is required only when approval is required. Rules without approval may
        // leave it null.
        if (request.RequiresApproval && (request.ApproverRoleId is null or <= 0))
            throw new AppException("Choose an approver role when approval is required.");

        return _repository.SaveApprovalRuleAsync(request, cancellationToken);
    }

    /// <summary>
    /// Opens an OTP approval request for a credit action. It needs an action, an outlet and a
    /// positive amount, and the bill token is cut to 32 characters.
    /// </summary>
    public Task<ApprovalOtpRequestDto> CreateApprovalOtpAsync(ApprovalOtpCreateDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ActionCode))
            throw new AppException("Approval action is required.");
        if (request.OutletId <= 0)
            throw new AppException("Outlet is required for OTP approval.");
        if (request.Amount <= 0)
            throw new AppException("Credit amount is required for OTP approval.");
        // Create and validate both pass the bill token through the same normalization. A token
        // longer than 32 characters is therefore cut the same way on both sides.
        request.BillToken = NormalizeApprovalBillToken(request.BillToken);

        return _repository.CreateApprovalOtpAsync(request, cancellationToken);
    }

    public Task<ApprovalValidationResultDto> ValidateApprovalOtpAsync(ApprovalOtpValidateDto request, CancellationToken cancellationToken = default)
    {
        if (request.RequestId == Guid.Empty)
            throw new AppException("OTP request is required.");
        if (string.IsNullOrWhiteSpace(request.OtpCode))
            throw new AppException("Enter the approval OTP.");
        // After trimming, the code must be exactly six characters, all digits. "12345" and
        // "12a456" are both rejected.
        if (request.OtpCode.Trim().Length != 6 || request.OtpCode.Trim().Any(character => !char.IsDigit(character)))
            throw new AppException("Approval OTP must be 6 digits.");
        request.BillToken = NormalizeApprovalBillToken(request.BillToken);

        return _repository.ValidateApprovalOtpAsync(request, cancellationToken);
    }

    /// <summary>
    /// Trims, maps null to empty and keeps at most the first 32 characters.
    /// </summary>
    private static string NormalizeApprovalBillToken(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        return normalized.Length <= 32 ? normalized : normalized[..32];
    }

    public Task<List<ApprovalOtpRequestDto>> GetPendingApprovalOtpsAsync(CancellationToken cancellationToken = default)
        => _repository.GetPendingApprovalOtpsAsync(cancellationToken);

    public Task<ApprovalValidationResultDto> ValidateApprovalAsync(ApprovalValidationRequestDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ActionCode))
            throw new AppException("Approval action is required.");
        if (request.OutletId <= 0)
            throw new AppException("Outlet is required for approval.");

        return _repository.ValidateApprovalAsync(request, cancellationToken);
    }

    public Task<List<ApprovalAuditLogDto>> GetApprovalAuditLogsAsync(ApprovalAuditFilterDto filter, CancellationToken cancellationToken = default)
    {
        // The page size is forced into 25–500, so 0 becomes 25 and 1000 becomes 500.
        filter.Take = Math.Clamp(filter.Take, 25, 500);
        return _repository.GetApprovalAuditLogsAsync(filter, cancellationToken);
    }

    /// <summary>
    /// A blank user name or password returns a failed result rather than throwing, so the caller
    /// gets a message in the normal response shape.
    /// </summary>
    public async Task<LoginResultDto> LoginAsync(LoginRequestDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password))
        {
            return new LoginResultDto { IsSuccess = false, Message = "User name and password are required." };
        }

        // 48 random bytes encode to a 64-character Base64 token. The token expires 12 hours later,
        // in UTC.
        var sessionToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
        var expiresAt = DateTime.UtcNow.AddHours(12);
        // The repository receives only the SHA-256 hash of the token, never the raw token.
        var result = await _repository.LoginAsync(request, HashToken(sessionToken), expiresAt, cancellationToken);
        // The raw token and its expiry are attached only to a successful result. A failed login
        // carries neither.
        if (result.IsSuccess)
        {
            result.SessionToken = sessionToken;
            result.ExpiresAt = expiresAt;
        }
        return result;
    }

    /// <summary>
    /// A blank token returns null at once without a repository call. Otherwise the lookup uses the
    /// same hash that login stored.
    /// </summary>
    public Task<AuthUserDto?> GetSessionUserAsync(string sessionToken, CancellationToken cancellationToken = default)
        => string.IsNullOrWhiteSpace(sessionToken)
            ? Task.FromResult<AuthUserDto?>(null)
            : _repository.GetSessionUserAsync(HashToken(sessionToken), cancellationToken);

    /// <summary>
    /// Logging out with a blank token is a no-op that completes immediately.
    /// </summary>
    public Task LogoutAsync(string sessionToken, CancellationToken cancellationToken = default)
        => string.IsNullOrWhiteSpace(sessionToken)
            ? Task.CompletedTask
            : _repository.LogoutAsync(HashToken(sessionToken), cancellationToken);

    /// <summary>
    /// Hashes the UTF-8 bytes of the token with SHA-256 and returns 64 upper-case hex characters.
    /// Login, session lookup and logout all use this function, so their hashes match.
    /// </summary>
    private static string HashToken(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Maps a code, trimmed and upper-cased, to one of five fixed currency settings. Anything else,
    /// including null, falls back to Indian Rupee.
    /// </summary>
    private static CurrencySettingsDto ToCurrencySettings(string? currencyCode)
        => (currencyCode ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "USD" => new() { CurrencyCode = "USD", CurrencySymbol = "$", CurrencyName = "US Dollar" },
            "EUR" => new() { CurrencyCode = "EUR", CurrencySymbol = "€", CurrencyName = "Euro" },
            "GBP" => new() { CurrencyCode = "GBP", CurrencySymbol = "£", CurrencyName = "British Pound" },
            "AED" => new() { CurrencyCode = "AED", CurrencySymbol = "د.إ", CurrencyName = "UAE Dirham" },
            _ => new() { CurrencyCode = "INR", CurrencySymbol = "₹", CurrencyName = "Indian Rupee" }
        };

    /// <summary>
    /// A blank input takes the fallback. Otherwise the value is upper-cased and stripped to
    /// letters, digits, hyphen and underscore, then cut to 24 characters.
    /// </summary>
    private static string CleanPrefix(string? value, string fallback)
    {
        var cleaned = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
        // "inv/25" becomes "INV25". "///" strips to empty and returns the fallback instead.
        cleaned = new string(cleaned.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned[..Math.Min(cleaned.Length, 24)];
    }

    /// <summary>
    /// Exact-case whitelist of date tokens. Anything else, including "YYYYMMDD" or null, becomes an
    /// empty string.
    /// </summary>
    private static string NormalizeSeriesDateToken(string? value)
        => value?.Trim() switch
        {
            "yyyyMMdd" => "yyyyMMdd",
            "yyMMdd" => "yyMMdd",
            "yyyyMM" => "yyyyMM",
            "yyMM" => "yyMM",
            "yyyy" => "yyyy",
            "yy" => "yy",
            "MMdd" => "MMdd",
            "dd" => "dd",
            _ => string.Empty
        };

    /// <summary>
    /// Exact-case match. "daily" in lower case, a blank value or an unknown value all become
    /// "Never".
    /// </summary>
    private static string NormalizeResetFrequency(string? value)
        => value?.Trim() switch
        {
            "Daily" => "Daily",
            "Monthly" => "Monthly",
            "Yearly" => "Yearly",
            _ => "Never"
        };

    /// <summary>
    /// Compares the digit count of the number, at least 1, with the clamped padding. 12345 has 5
    /// digits, which exceeds a padding of 4 and fits a padding of 5.
    /// </summary>
    private static bool ExceedsConfiguredPadding(long nextNumber, int padding)
        => Math.Max(1, nextNumber).ToString().Length > Math.Clamp(padding, 1, 18);

    /// <summary>
    /// Matches the role code OWNER in any casing. Unlike IsOwnerAdministrator, it does not include
    /// Super Admin.
    /// </summary>
    private bool IsOwnerAdmin()
        => string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase)
           || string.Equals(_currentUser.RoleCode, "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lets Super Admin, the OWNER role or finance.series.manage through. A denial throws the
    /// business-rule exception rather than UnauthorizedAccessException.
    /// </summary>
    private void EnsureFinanceSeriesAccess(string message)
    {
        if (!_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !_currentUser.HasPermission("finance.series.manage"))
            throw new AppException(message);
    }

    /// <summary>
    /// Matches case-insensitively against five GST types and returns the canonical spelling. Null,
    /// blank or unknown values default to "CGST + SGST".
    /// </summary>
    private static string NormalizeGstType(string? value)
    {
        var type = value?.Trim() ?? string.Empty;
        return new[] { "CGST + SGST", "CGST + UGST/UTGST", "IGST", "Exempt", "Non-GST" }
            .FirstOrDefault(item => item.Equals(type, StringComparison.OrdinalIgnoreCase)) ?? "CGST + SGST";
    }

    /// <summary>
    /// A single required permission; a missing one throws the business-rule exception with the
    /// given message.
    /// </summary>
    private void EnsurePermission(string permissionCode, string message)
    {
        if (!_currentUser.HasPermission(permissionCode))
            throw new AppException(message);
    }

    /// <summary>
    /// Passes if the caller holds any one of the listed codes.
    /// </summary>
    private void EnsureAnyPermission(string[] permissionCodes, string message)
    {
        if (!permissionCodes.Any(_currentUser.HasPermission))
            throw new AppException(message);
    }
}

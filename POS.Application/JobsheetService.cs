/*
 * Manages repair jobsheets. It validates and stores device intake records and numbers new ones
 * from a per-outlet series. Each record is mapped to a DTO carrying a QR code for its public
 * repair-status page. The service also manages the numbering series, the print template and custom
 * fault names, and drives the status, repair-item, finalize, delivery and collection steps through
 * the repository. The jobsheet write entry points (save, unlock, delete, status, part, finalize,
 * deliver, collect) run through MutateAsync inside OutletOperationTransaction. MutateAsync checks
 * tenant and outlet access, replays earlier commands matched by operation id and SHA-256 request
 * hash, captures sync state before and after the write, and records a snapshot and the command.
 * Permission checks go through Require, which lets super admins and the OWNER role through.
 */
using QRCoder;
using POS.Shared.Entities;
using POS.Shared.Dtos;using POS.Shared.Exceptions;
using POS.Shared.Services;
using POS.Application.Interfaces.Repositories;using POS.Application.Interfaces.Services;using System.Security.Cryptography;
using System.Text;
using System.Text.Json;namespace POS.Application.Services;
/// <summary>
/// The recorder and operationalGuard are optional. When either is null, snapshot recording or the
/// cloud-write check is simply skipped wherever it appears.
/// </summary>
public class JobsheetService(IJobsheetRepository repository, IFinancialAccountRepository financialAccounts,
    ICurrentUserContext currentUser, IUnitOfWork unitOfWork, IOfflineOperationRecorder? recorder = null,
    IOutletOperationalModeGuard? operationalGuard = null) : IJobsheetService
{
    /// <summary>
    /// Unpaged list for the caller's filters. Every row goes through Map, so each returned jobsheet
    /// carries a freshly generated QR PNG.
    /// </summary>
    public async Task<List<JobsheetDto>> GetAsync(string? search, int? outletId, string baseUrl, CancellationToken cancellationToken = default)
    {
        Require("jobsheet.view");
        return (await repository.GetAsync(search, outletId, cancellationToken)).Select(x => Map(x, baseUrl)).ToList();
    }
    /// <summary>
    /// Paged list. Payment state is not on the jobsheet row, so it is merged in from a second
    /// repository call covering only the ids on this page.
    /// </summary>
    public async Task<JobsheetPageDto> GetPageAsync(string? search, int? outletId, string? paymentStatus, string? jobsheetStatus,
        int pageNumber, int pageSize, string baseUrl, CancellationToken cancellationToken = default)
    {
        Require("jobsheet.view");
        // Out-of-range paging is corrected rather than rejected. Page 0 becomes 1, a size of 0
        // becomes 1, and a size of 200 becomes 50.
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, 50);
        var result = await repository.GetPageAsync(search, outletId, paymentStatus, jobsheetStatus, pageNumber, pageSize, cancellationToken);
        var items = result.Items.Select(x => Map(x, baseUrl)).ToList();
        // One batched lookup for the page's ids. ToDictionary throws if the repository ever
        // returns two summaries for the same JobsheetId.
        var summaries = (await repository.GetPaymentSummariesAsync(items.Select(x => x.Id), cancellationToken)).ToDictionary(x => x.JobsheetId);
        // Items with no summary keep whatever OutstandingBalance and IsPaymentSettled the DTO
        // defaults to.
        foreach (var item in items.Where(x => summaries.ContainsKey(x.Id)))
        {
            var summary = summaries[item.Id];
            item.OutstandingBalance = summary.OutstandingBalance;
            item.IsPaymentSettled = summary.IsPaymentSettled;
        }
        // The corrected page number and size are returned, so the caller sees the values actually
        // used, not the ones it sent.
        return new JobsheetPageDto { Items = items, TotalCount = result.TotalCount, PageNumber = pageNumber, PageSize = pageSize, StatusCounts = result.StatusCounts };
    }
    /// <summary>
    /// A missing id yields null before any access check. An existing row owned by another tenant or
    /// outlet throws UnauthorizedAccessException instead.
    /// </summary>
    public async Task<JobsheetDto?> GetAsync(int id, string baseUrl, CancellationToken cancellationToken = default)
    {
        Require("jobsheet.view");
        var row = await repository.GetByIdAsync(id, cancellationToken);
        if (row is null) return null;
        EnsureRowAccess(row);
        return Map(row, baseUrl);
    }

    /// <summary>
    /// Access rule used throughout the service. Super admins pass. Anyone else needs a matching
    /// tenant, and an empty OutletIds list means every outlet of that tenant is allowed.
    /// </summary>
    void EnsureRowAccess(Jobsheet row)
    {
        if (!currentUser.IsSuperAdmin && (row.ClientTenantId != currentUser.ClientTenantId
            || (currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(row.OutletId)))) throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// Create when request.Id is 0, otherwise update. It runs inside MutateAsync's transaction,
    /// which has already set request.ReceivedBy and may have replayed an earlier identical save.
    /// </summary>
    async Task<JobsheetDto> SaveCoreAsync(JobsheetUpsertDto request, string baseUrl, CancellationToken cancellationToken = default)
    {
        Require(request.Id == 0 ? "jobsheet.create" : "jobsheet.update");
        if (request.OutletId <= 0 || string.IsNullOrWhiteSpace(request.CustomerName) || string.IsNullOrWhiteSpace(request.Mobile)
            || string.IsNullOrWhiteSpace(request.DeviceType) || string.IsNullOrWhiteSpace(request.Brand)
            || string.IsNullOrWhiteSpace(request.ModelName) || string.IsNullOrWhiteSpace(request.ReportedFault))
            throw new BusinessRuleException("Outlet, customer, mobile, device type, brand, model and reported fault are required.");
        // Only ASCII-style digit filtering is compared against the trimmed input. "9876543210"
        // passes. "98765 43210" yields ten digits but differs from the input and fails, and
        // "+919876543210" yields twelve digits and fails.
        var digits = new string(request.Mobile.Where(char.IsDigit).ToArray());
        if (digits.Length != 10 || digits != request.Mobile.Trim()) throw new BusinessRuleException("Mobile number must contain exactly 10 digits.");
        // Minimum lengths are measured after trimming, so a device type of "  TV " counts as 2
        // characters and is rejected.
        if (request.CustomerName.Trim().Length < 2 || request.DeviceType.Trim().Length < 3 || request.Brand.Trim().Length < 3
            || request.ModelName.Trim().Length < 2) throw new BusinessRuleException("Enter complete values: customer 2+, device type 3+, brand 3+, and model 2+ characters.");
        // Estimate 400 with advance 500 is rejected. Estimate 0 with advance 0 is allowed.
        if (request.AdvanceAmount < 0 || request.EstimatedAmount < 0 || request.AdvanceAmount > request.EstimatedAmount)
            throw new BusinessRuleException("Amounts are invalid; advance cannot exceed the estimate.");
        // Status matching ignores case, but Apply stores request.Status as sent. "repairing" is
        // therefore accepted and saved in lower case.
        if (!Statuses.Contains(request.Status, StringComparer.OrdinalIgnoreCase))
            throw new BusinessRuleException("Select a valid repair status.");
        var outlet = await repository.GetOutletAsync(request.OutletId, cancellationToken)
            ?? throw new BusinessRuleException("Outlet was not found.");
        // The outlet's tenant and outlet membership are checked here because, on create, there is
        // no existing row to check yet.
        if (!currentUser.IsSuperAdmin && outlet.ClientTenantId != currentUser.ClientTenantId) throw new UnauthorizedAccessException();
        if (!currentUser.IsSuperAdmin && currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(outlet.Id)) throw new UnauthorizedAccessException();
        if (operationalGuard is not null) await operationalGuard.EnsureCloudWriteAllowedAsync(outlet.Id, cancellationToken);
        // UTC time is used for CreatedAt, UpdatedAt and the ReceivedAt default. The jobsheet
        // number's date segment instead uses local DateTime.Now.
        var now = DateTime.UtcNow;
        Jobsheet row;
        if (request.Id == 0)
        {
            // Financial accounts for the tenant are ensured only when an advance is being taken.
            // This relies on the outlet having a ClientTenantId, since .Value is read.
            if (request.AdvanceAmount > 0) await financialAccounts.EnsureTenantAccountsAsync(outlet.ClientTenantId.Value, cancellationToken);
            // A missing series stops creation, because no number could be issued without one.
            var series = await repository.GetSeriesForUpdateAsync(outlet.Id, cancellationToken)
                ?? throw new BusinessRuleException("Configure an active jobsheet series for this outlet before creating a jobsheet.");
            if (!series.IsActive) throw new BusinessRuleException("The jobsheet series for this outlet is inactive.");
            // The pre-increment copy becomes the "before" half of the series snapshot recorded
            // after the save.
            var beforeSeries = OutletSnapshotScalars.Copy(series);
            // The number is built from the current NextNumber, and the counter is incremented
            // afterwards. With prefix "JS", no date token, NextNumber 42 and padding 4, the number
            // is "JS0042" and the series moves to 43.
            row = new Jobsheet { ClientTenantId = outlet.ClientTenantId.Value, OutletId = outlet.Id, JobsheetNumber = BuildJobsheetNumber(series, DateTime.Now), PublicToken = Guid.NewGuid(), CreatedAt = now };
            // checked makes the counter throw OverflowException at int.MaxValue instead of
            // wrapping to a negative number.
            series.NextNumber = checked(series.NextNumber + 1);
            // New jobsheets record the signed-in user as receiver. A user with a blank display
            // name cannot create one.
            await ApplyAndSave(row, request, now, CurrentReceiverName(), true, cancellationToken);
            await CaptureSeriesAsync(beforeSeries, series, cancellationToken);
        }
        else
        {
            // Apply overwrites almost every field on update. Only the advance is locked, by the
            // comparison below.
            row = await repository.GetByIdAsync(request.Id, cancellationToken) ?? throw new BusinessRuleException("Jobsheet was not found.");
            // Method normalisation matches Apply. Anything other than a case-insensitive "Cash",
            // including "Card" or null, compares as "Online".
            var requestedMethod = string.Equals(request.AdvancePaymentMethod, "Cash", StringComparison.OrdinalIgnoreCase) ? "Cash" : "Online";
            // The request amount is rounded the same way Apply stores it. A stored 200.00 Cash
            // advance matches a request of 200.004 with "cash", but not 250 or "Online".
            if (row.AdvanceAmount != Math.Round(request.AdvanceAmount, 2) || !string.Equals(row.AdvancePaymentMethod, requestedMethod, StringComparison.OrdinalIgnoreCase))
                throw new BusinessRuleException("A recorded advance cannot be edited. Cancel the jobsheet and refund it from Repair Delivery so the account audit remains complete.");
            // The original receiver is kept across edits. The current user is filled in only if
            // the stored value is blank.
            var preservedReceiver = string.IsNullOrWhiteSpace(row.ReceivedBy) ? CurrentReceiverName() : row.ReceivedBy;
            Apply(row, request, now, preservedReceiver); repository.Update(row); await unitOfWork.SaveChangesAsync(cancellationToken);
        }
        // Attaching the loaded outlet lets Map fill OutletName without reloading the row.
        row.Outlet = outlet;
        return Map(row, baseUrl);
    }

    /// <summary>
    /// Stores how to unlock the device for the sticker. Tenant and outlet access for this id are
    /// checked in MutateAsync from the captured "before" state, not here.
    /// </summary>
    async Task<JobsheetDto> SaveStickerUnlockCoreAsync(int id, JobsheetStickerUnlockDto request, string baseUrl, CancellationToken cancellationToken = default)
    {
        Require("jobsheet.sticker.print");
        var row = await repository.GetByIdAsync(id, cancellationToken) ?? throw new BusinessRuleException("Jobsheet was not found.");
        var type = (request.UnlockType ?? string.Empty).Trim();
        // The type check is case-sensitive, so "pin" or "PATTERN" is rejected.
        if (type is not ("Pattern" or "PIN" or "Passcode" or "None")) throw new BusinessRuleException("Select a valid device unlock method.");
        var value = (request.UnlockValue ?? string.Empty).Trim();
        // A pattern is 4 to 9 dot numbers from 1 to 9 joined by hyphens. "1-5-9-6" passes, while
        // "1-2-3" and "0-1-2-3" fail. Repeated dots are not rejected.
        if (type == "Pattern" && !System.Text.RegularExpressions.Regex.IsMatch(value, "^[1-9](?:-[1-9]){3,8}$"))
            throw new BusinessRuleException("Draw a valid pattern using at least four dots.");
        // PIN must be 4 to 12 characters, each accepted by char.IsDigit.
        if (type == "PIN" && (value.Any(character => !char.IsDigit(character)) || value.Length is < 4 or > 12))
            throw new BusinessRuleException("Enter a PIN containing 4 to 12 digits.");
        // Passcode length is checked after trimming, so a value of only spaces becomes empty and
        // fails.
        if (type == "Passcode" && value.Length is < 1 or > 64) throw new BusinessRuleException("Enter a passcode up to 64 characters.");
        // "None" discards any value sent. HasDeviceUnlock still becomes true, recording that the
        // question was answered.
        if (type == "None") value = string.Empty;
        row.HasDeviceUnlock = true;
        row.DeviceUnlockType = type;
        row.DeviceUnlockValue = value;
        row.UpdatedAt = DateTime.UtcNow;
        repository.Update(row);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Map(row, baseUrl);
    }

    /// <summary>
    /// Delete is refused outright when an advance exists, so money already taken always stays on
    /// record.
    /// </summary>
    async Task DeleteCoreAsync(int id, CancellationToken cancellationToken = default)
    {
        Require("jobsheet.update");
        var row = await repository.GetByIdAsync(id, cancellationToken) ?? throw new BusinessRuleException("Jobsheet was not found.");
        if (row.AdvanceAmount > 0) throw new BusinessRuleException("This jobsheet has a recorded advance. Cancel it and issue the refund from Repair Delivery instead of deleting it.");
        if (!currentUser.IsSuperAdmin && row.ClientTenantId != currentUser.ClientTenantId) throw new UnauthorizedAccessException();
        if (!currentUser.IsSuperAdmin && currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(row.OutletId)) throw new UnauthorizedAccessException();
        // The repository decides what "pristine" means. A zero count means it refused, and the
        // message explains the Cancelled-status alternative.
        var deleted = await repository.DeletePristineAsync(id, row.ClientTenantId, cancellationToken);
        if (deleted == 0) throw new BusinessRuleException("Only an untouched Received jobsheet can be deleted. Use Cancelled status when repair tracking, parts, or delivery activity already exists.");
    }
    /// <summary>
    /// Used only for creation (add is true). The update path calls Apply, Update and
    /// SaveChangesAsync directly.
    /// </summary>
    async Task ApplyAndSave(Jobsheet row, JobsheetUpsertDto request, DateTime now, string receivedBy, bool add, CancellationToken token)
    {
        Apply(row, request, now, receivedBy);
        if (add) await repository.AddAsync(row, token);
        await unitOfWork.SaveChangesAsync(token);
    }
    /// <summary>
    /// Text fields are trimmed and upper-cased invariantly. Mobile is only trimmed. Amounts are
    /// rounded to two places with Math.Round's default to-even rule at midpoints.
    /// </summary>
    static void Apply(Jobsheet x, JobsheetUpsertDto r, DateTime now, string receivedBy)
    { x.CustomerName = Upper(r.CustomerName); x.Mobile = Clean(r.Mobile); x.DeviceType = Upper(r.DeviceType); x.Brand = Upper(r.Brand); x.ModelName = Upper(r.ModelName);
      x.SerialOrImei = Upper(r.SerialOrImei); x.ReportedFault = Upper(r.ReportedFault); x.OtherFault = Upper(r.OtherFault); x.Accessories = Upper(r.Accessories);
      x.EstimatedAmount = Math.Round(r.EstimatedAmount, 2); x.AdvanceAmount = Math.Round(r.AdvanceAmount, 2);
      x.AdvancePaymentMethod = string.Equals(r.AdvancePaymentMethod, "Cash", StringComparison.OrdinalIgnoreCase) ? "Cash" : "Online";
      x.Status = r.Status;
      // A ReceivedAt left at its default value is replaced with the save time. ExpectedDeliveryAt
      // is copied as is, including null.
      x.ReceivedAt = r.ReceivedAt == default ? now : r.ReceivedAt; x.ExpectedDeliveryAt = r.ExpectedDeliveryAt; x.ReceivedBy = Clean(receivedBy);
      x.TechnicianNotes = Upper(r.TechnicianNotes); x.UpdatedAt = now; }
    /// <summary>
    /// Clean maps null to empty, so optional fields like SerialOrImei are stored as "" rather than
    /// null.
    /// </summary>
    static string Clean(string value) => value?.Trim() ?? string.Empty; static string Upper(string value) => Clean(value).ToUpperInvariant();

    /// <summary>
    /// Resolves the receiver from the signed-in user's display name, trimmed. It throws rather than
    /// returning an empty name.
    /// </summary>
    string CurrentReceiverName()
    {
        var resolvedBy = Clean(currentUser.DisplayName);
        if (resolvedBy.Length == 0) throw new BusinessRuleException("The signed-in user account has no display name. Update the account before receiving a device.");
        return resolvedBy;
    }
    /// <summary>
    /// No Require call. Anyone with the public token gets the number, outlet name, device, status
    /// and dates only. With an empty brand, Device is just the model after Trim.
    /// </summary>
    public async Task<JobsheetPublicStatusDto?> GetPublicStatusAsync(Guid token, CancellationToken cancellationToken = default)
    { var x = await repository.GetPublicAsync(token, cancellationToken); return x is null ? null : new JobsheetPublicStatusDto { JobsheetNumber = x.JobsheetNumber, OutletName = x.Outlet?.Name ?? "", Device = $"{x.Brand} {x.ModelName}".Trim(), Status = x.Status, ReceivedAt = x.ReceivedAt, ExpectedDeliveryAt = x.ExpectedDeliveryAt, LastUpdatedAt = x.UpdatedAt }; }
    /// <summary>
    /// Non-super-admins are pinned to their own tenant whatever they pass. A super admin's
    /// clientTenantId is forwarded as given, including null.
    /// </summary>
    public async Task<List<JobsheetSeriesSettingsDto>> GetSeriesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    { Require("finance.series.manage");
        if (!currentUser.IsSuperAdmin) clientTenantId = currentUser.ClientTenantId;
        return (await repository.GetSeriesAsync(clientTenantId, cancellationToken)).Select(MapSeries).ToList(); }
    /// <summary>
    /// Creates or edits the numbering series for one outlet inside its own transaction.
    /// </summary>
    public async Task<JobsheetSeriesSettingsDto> SaveSeriesAsync(JobsheetSeriesSettingsDto r, CancellationToken cancellationToken = default)
    {
        Require("finance.series.manage");
        // Limits: prefix 1 to 20 characters after trimming, next number at least 1, padding 1 to
        // 10.
        if (r.OutletId <= 0 || string.IsNullOrWhiteSpace(r.Prefix) || r.Prefix.Trim().Length > 20 || r.NextNumber <= 0 || r.NumberPadding is < 1 or > 10)
            throw new BusinessRuleException("Enter a valid outlet, prefix (up to 20 characters), next number and padding.");
        var outlet = await repository.GetOutletAsync(r.OutletId, cancellationToken) ?? throw new BusinessRuleException("Outlet was not found.");
        // An outlet with no tenant is refused even for super admins. Others must own the tenant
        // and, when they have an outlet list, the outlet.
        if (outlet.ClientTenantId is not { } tenantId || (!currentUser.IsSuperAdmin && (currentUser.ClientTenantId != tenantId || (currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(outlet.Id))))) throw new UnauthorizedAccessException();
        return await OutletOperationTransaction.RunAsync(unitOfWork, async () =>
        {
            if (operationalGuard is not null) await operationalGuard.EnsureCloudWriteAllowedAsync(outlet.Id, cancellationToken);
            var series = await repository.GetSeriesForUpdateAsync(outlet.Id, cancellationToken);
            // The copy is taken before any field changes. A brand-new series has no "before" and
            // is recorded with null.
            var before = series is null ? null : OutletSnapshotScalars.Copy(series);
            series ??= new JobsheetSeriesSettings { ClientTenantId = tenantId, OutletId = outlet.Id };
            // The counter may stay the same or go up, never down. Stored 120 with requested 100 is
            // rejected, while 120 or 150 is accepted.
            if (before is not null && r.NextNumber < before.NextNumber) throw new BusinessRuleException("The next jobsheet number cannot move backwards. Use a new prefix while retaining the counter.");
            // An unrecognised date token becomes empty, which produces numbers with no date
            // segment.
            series.Prefix = r.Prefix.Trim().ToUpperInvariant(); series.DateToken = NormalizeSeriesDateToken(r.DateToken); series.NextNumber = r.NextNumber;
            series.NumberPadding = r.NumberPadding; series.IsActive = r.IsActive;
            await repository.SaveSeriesAsync(series, cancellationToken); await unitOfWork.SaveChangesAsync(cancellationToken);
            await CaptureSeriesAsync(before, series, cancellationToken);
            series.Outlet = outlet;
            return MapSeries(series);
        }, cancellationToken);
    }

    /// <summary>
    /// Records the outlet's series change, keyed by outlet id, with the before and after copies.
    /// </summary>
    async Task CaptureSeriesAsync(JobsheetSeriesSettings? before, JobsheetSeriesSettings after, CancellationToken ct)
    {
        if (operationalGuard is not null) await operationalGuard.EnsureCloudWriteAllowedAsync(after.OutletId, ct);
        if (recorder is not null) await recorder.RecordAsync("JobsheetSeries", "Snapshot", after.OutletId.ToString(),
            new OutletJobsheetSeriesSnapshotDto(before, OutletSnapshotScalars.Copy(after)), ct);
    }

    /// <summary>
    /// Template lookup falls back in order: the outlet's own template, then the tenant-wide one
    /// (outletId null), then an unsaved default.
    /// </summary>
    public async Task<JobsheetTemplateSettingsDto> GetTemplateAsync(int? outletId, int? clientTenantId = null, CancellationToken cancellationToken = default)
    { Require("jobsheet.view");
        if (!currentUser.IsSuperAdmin) clientTenantId = currentUser.ClientTenantId;
        var row = await repository.GetTemplateAsync(outletId, clientTenantId, cancellationToken);
        // The tenant-wide fallback is only tried for a positive outletId. A null outletId has
        // already asked for the tenant-wide row.
        if (row is null && outletId is > 0) row = await repository.GetTemplateAsync(null, clientTenantId, cancellationToken);
        // The default object has Id 0 and tenant 0 when no tenant is known. It is returned but
        // never saved here.
        return MapTemplate(row ?? new JobsheetTemplateSettings { ClientTenantId = clientTenantId ?? 0, OutletId = outletId }); }
    public async Task<JobsheetTemplateSettingsDto> SaveTemplateAsync(JobsheetTemplateSettingsDto r, CancellationToken cancellationToken = default)
    {
        Require("jobsheet.template.manage");
        // The conditional binds last. Super admins use the request's tenant, and others use their
        // own or 0, which the next line rejects.
        var tenantId = currentUser.IsSuperAdmin ? r.ClientTenantId : currentUser.ClientTenantId ?? 0;
        if (tenantId <= 0) throw new BusinessRuleException("Select a client before saving the jobsheet template.");
        var row = await repository.GetTemplateAsync(r.OutletId, tenantId, cancellationToken) ?? new JobsheetTemplateSettings { ClientTenantId = tenantId, OutletId = r.OutletId };
        row.HeaderTitle = r.HeaderTitle.Trim(); row.BusinessName = r.BusinessName.Trim(); row.PhoneNumber = r.PhoneNumber.Trim(); row.WhatsAppNumber = r.WhatsAppNumber.Trim();
        row.Address = r.Address.Trim(); row.HeaderText = r.HeaderText.Trim(); row.FooterText = r.FooterText.Trim();
        // Terms are trimmed, blanks are dropped, and at most the first 12 are kept.
        var terms = (r.Terms ?? []).Select(v => v.Trim()).Where(v => v.Length > 0).Take(12).ToList();
        // TermsJson is always written, as "[]" when empty. The plain-text field then falls back to
        // the request's TermsAndConditions text.
        row.TermsJson = JsonSerializer.Serialize(terms); row.TermsAndConditions = terms.Count > 0 ? string.Join(Environment.NewLine, terms) : r.TermsAndConditions.Trim();
        // Unknown style, theme or layout names are stored as the defaults, not rejected.
        row.BulletStyle = NormalizeBulletStyle(r.BulletStyle); row.Theme = NormalizeTheme(r.Theme); row.ContentLayout = NormalizeContentLayout(r.ContentLayout); row.ShowQrCode = r.ShowQrCode;
        await repository.SaveTemplateAsync(row, cancellationToken); await unitOfWork.SaveChangesAsync(cancellationToken);
        return MapTemplate(row); }
    /// <summary>
    /// Super admins and the OWNER role (any case) skip the permission lookup entirely.
    /// </summary>
    void Require(string code) { if (!currentUser.IsSuperAdmin && !currentUser.RoleCode.Equals("OWNER", StringComparison.OrdinalIgnoreCase) && !currentUser.HasPermission(code)) throw new UnauthorizedAccessException("You do not have permission to perform this jobsheet action."); }
    static JobsheetSeriesSettingsDto MapSeries(JobsheetSeriesSettings x) => new() { Id = x.Id, ClientTenantId = x.ClientTenantId, OutletId = x.OutletId, OutletName = x.Outlet?.Name ?? "", Prefix = x.Prefix, DateToken = x.DateToken, NextNumber = x.NextNumber, NumberPadding = x.NumberPadding, IsActive = x.IsActive };
    /// <summary>
    /// Only these eight format strings are allowed. Anything else, including null, means no date
    /// segment.
    /// </summary>
    static string NormalizeSeriesDateToken(string? value) => value is "yyyyMMdd" or "yyMMdd" or "yyyyMM" or "yyMM" or "yyyy" or "MMdd" or "yy" or "dd" ? value : string.Empty;
    /// <summary>
    /// Padding only adds leading zeros. NextNumber 7 with padding 4 gives "0007", while 12345 with
    /// padding 4 stays "12345".
    /// </summary>
    static string BuildJobsheetNumber(JobsheetSeriesSettings series, DateTime date)
    {
        var number = series.NextNumber.ToString().PadLeft(series.NumberPadding, '0');
        var token = NormalizeSeriesDateToken(series.DateToken);
        // The date segment is formatted with the current culture's calendar.
        var datePart = token.Length > 0 ? date.ToString(token) : string.Empty;
        // With a date segment the parts are hyphen-joined ("JS-<date>-0007"). Without one, the
        // prefix and number are concatenated ("JS0007").
        return datePart.Length > 0 ? $"{series.Prefix}-{datePart}-{number}" : series.Prefix + number;
    }
    /// <summary>
    /// Style fields are normalised on read as well, so rows saved with unknown values still map to
    /// valid defaults.
    /// </summary>
    static JobsheetTemplateSettingsDto MapTemplate(JobsheetTemplateSettings x) => new() { Id = x.Id, ClientTenantId = x.ClientTenantId, OutletId = x.OutletId, HeaderTitle = x.HeaderTitle, BusinessName = x.BusinessName, PhoneNumber = x.PhoneNumber, WhatsAppNumber = x.WhatsAppNumber, Address = x.Address, HeaderText = x.HeaderText, FooterText = x.FooterText, TermsAndConditions = x.TermsAndConditions, Terms = ReadTerms(x), BulletStyle = NormalizeBulletStyle(x.BulletStyle), Theme = NormalizeTheme(x.Theme), ContentLayout = NormalizeContentLayout(x.ContentLayout), ShowQrCode = x.ShowQrCode };
    static string NormalizeBulletStyle(string? value) => value is "Disc" or "Square" or "Check" or "Dash" ? value : "Numbered";
    static string NormalizeTheme(string? value) => value is "Corporate Navy" or "Royal Violet" or "Warm Gold" or "Classic Ledger" or "Modern Graphite" or "Service Teal" ? value : "Premium Emerald";
    static string NormalizeContentLayout(string? value) => value is "Compact Intake" or "Workshop Grid" or "Signature Focus" ? value : "Service Classic";
    /// <summary>
    /// Prefers the JSON list. An empty list, null or unparseable JSON falls back to splitting the
    /// plain text on newlines and ". ".
    /// </summary>
    static List<string> ReadTerms(JobsheetTemplateSettings x)
    { try { var parsed = JsonSerializer.Deserialize<List<string>>(x.TermsJson); if (parsed?.Count > 0) return parsed; } catch { }
      // Each item ends with exactly one period. "Keep receipt. No warranty on water damage."
      // becomes "Keep receipt." and "No warranty on water damage.".
      return x.TermsAndConditions.Split([Environment.NewLine, ". "], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(v => v.Trim().TrimEnd('.') + ".").ToList(); }

    /// <summary>
    /// Loads the jobsheet plus its history, repair items, delivery and payment lists in sequential
    /// repository calls. The write commands use this as their return value.
    /// </summary>
    public async Task<JobsheetWorkflowDto?> GetWorkflowAsync(int id, string baseUrl, CancellationToken token = default)
    {
        Require("jobsheet.view");
        var row = await repository.GetByIdAsync(id, token);
        if (row is null) return null;
        EnsureRowAccess(row);
        return new JobsheetWorkflowDto { Jobsheet = Map(row, baseUrl), History = await repository.GetHistoryAsync(id, token), RepairItems = await repository.GetRepairItemsAsync(id, token), Delivery = await repository.GetDeliveryAsync(id, token), VerifiedGatewayPayments = await repository.GetVerifiedGatewayPaymentsAsync(id, token), OutstandingPaymentsCollected = await repository.GetReceivablePaymentsAsync(id, token) };
    }
    /// <summary>
    /// Product search for repair parts, gated on jobsheet.track.
    /// </summary>
    public async Task<List<JobsheetRepairProductDto>> SearchRepairProductsAsync(int outletId, string search, CancellationToken token = default) { Require("jobsheet.track"); return await repository.SearchRepairProductsAsync(outletId, search, token); }
    /// <summary>
    /// The stored row supplies the tenant passed to the repository. Access for this id was already
    /// checked in MutateAsync's "before" capture.
    /// </summary>
    async Task<JobsheetWorkflowDto?> UpdateStatusCoreAsync(JobsheetStatusUpdateDto request, string baseUrl, CancellationToken token = default)
    { Require("jobsheet.track"); var row = await repository.GetByIdAsync(request.JobsheetId, token) ?? throw new BusinessRuleException("Jobsheet was not found."); await repository.UpdateStatusAsync(row.ClientTenantId, request, currentUser.DisplayName, token); return await GetWorkflowAsync(request.JobsheetId, baseUrl, token); }
    async Task<JobsheetWorkflowDto?> AddRepairItemCoreAsync(JobsheetRepairItemAddDto request, string baseUrl, CancellationToken token = default)
    { Require("jobsheet.track"); var row = await repository.GetByIdAsync(request.JobsheetId, token) ?? throw new BusinessRuleException("Jobsheet was not found."); await repository.AddRepairItemAsync(row.ClientTenantId, request, currentUser.DisplayName, token); return await GetWorkflowAsync(request.JobsheetId, baseUrl, token); }
    /// <summary>
    /// Finalize needs the exact, case-sensitive status "Ready for Delivery" and at least one item.
    /// Duplicate products are rejected earlier in MutateAsync.
    /// </summary>
    async Task<JobsheetWorkflowDto?> FinalizeRepairCoreAsync(JobsheetRepairFinalizeDto request, string baseUrl, CancellationToken token = default)
    {
        Require("jobsheet.track");
        if (request.Status != "Ready for Delivery") throw new BusinessRuleException("Choose Ready for Delivery before final save.");
        if (request.Items.Count == 0) throw new BusinessRuleException("Add at least one repaired item before final save.");
        var row = await repository.GetByIdAsync(request.JobsheetId, token) ?? throw new BusinessRuleException("Jobsheet was not found.");
        await repository.FinalizeRepairAsync(row.ClientTenantId, request, currentUser.DisplayName, token);
        return await GetWorkflowAsync(request.JobsheetId, baseUrl, token);
    }
    async Task<JobsheetWorkflowDto?> DeliverCoreAsync(JobsheetDeliveryRequestDto request, string baseUrl, CancellationToken token = default)
    { Require("jobsheet.deliver"); var row = await repository.GetByIdAsync(request.JobsheetId, token) ?? throw new BusinessRuleException("Jobsheet was not found.");
        // A cancelled jobsheet skips all billing checks, so a device can be handed back with no
        // repair items.
        if (!string.Equals(row.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            var items = await repository.GetRepairItemsAsync(row.Id, token);
            if (items.Count == 0) throw new BusinessRuleException("Add at least one repaired item before delivering the device.");
            // Each line needs positive quantity, unit price and total. The sum check below then
            // requires a positive overall amount.
            if (items.Any(x => x.Quantity <= 0 || x.UnitPrice <= 0 || x.LineTotal <= 0)) throw new BusinessRuleException("Every repaired item must have quantity and amount greater than zero.");
            if (items.Sum(x => x.LineTotal) <= 0) throw new BusinessRuleException("The final repaired-items amount must be greater than zero before delivery.");
            if (request.IsOutstanding && (string.IsNullOrWhiteSpace(row.CustomerName) || string.IsNullOrWhiteSpace(row.Mobile))) throw new BusinessRuleException("Customer name and mobile number are required for a borrow / outstanding repair.");
            if (request.BargainAmount < 0) throw new BusinessRuleException("Bargain discount cannot be negative.");
            // Bargain discount and outstanding balance exclude each other. A delivery can write
            // off part of the amount or leave it owed, not both.
            if (request.IsOutstanding && request.BargainAmount > 0) throw new BusinessRuleException("Choose either bargain discount or borrow / outstanding for the unpaid amount.");
        }
        await repository.DeliverAsync(row.ClientTenantId, request, currentUser.DisplayName, token); return await GetWorkflowAsync(request.JobsheetId, baseUrl, token); }
    /// <summary>
    /// Collection amount must be positive. The method is matched case-insensitively against four
    /// names but passed on as sent.
    /// </summary>
    async Task CollectReceivableCoreAsync(JobsheetReceivablePaymentDto request, CancellationToken token = default)
    { Require("jobsheet.deliver"); if (request.Amount <= 0) throw new BusinessRuleException("Collection amount must be greater than zero.");
        if (!new[] { "Cash", "Card", "Upi", "Online" }.Contains(request.Method, StringComparer.OrdinalIgnoreCase)) throw new BusinessRuleException("Choose a valid collection method."); var row = await repository.GetByIdAsync(request.JobsheetId, token) ?? throw new BusinessRuleException("Jobsheet was not found."); await repository.CollectReceivableAsync(row.ClientTenantId, request, currentUser.DisplayName, token); }

    /// <summary>
    /// Faults are read for the current user's tenant, which may be null for a user without one.
    /// </summary>
    public Task<List<RepairFaultDefinitionDto>> GetFaultDefinitionsAsync(CancellationToken token = default)
    {
        Require("jobsheet.view");
        return repository.GetFaultDefinitionsAsync(currentUser.ClientTenantId, token);
    }

    /// <summary>
    /// Either create or track permission is enough, since faults are picked both at intake and
    /// during repair.
    /// </summary>
    public async Task<RepairFaultDefinitionDto> AddFaultDefinitionAsync(RepairFaultDefinitionCreateDto request, CancellationToken token = default)
    {
        if (!currentUser.IsSuperAdmin && !currentUser.RoleCode.Equals("OWNER", StringComparison.OrdinalIgnoreCase)
            && !currentUser.HasPermission("jobsheet.create") && !currentUser.HasPermission("jobsheet.track"))
            throw new UnauthorizedAccessException("You do not have permission to add a repair fault.");
        var tenantId = currentUser.ClientTenantId ?? 0;
        if (tenantId <= 0) throw new BusinessRuleException("A client is required to add a custom fault.");
        var name = (request.Name ?? "").Trim();
        if (name.Length < 2) throw new BusinessRuleException("Enter a valid fault name.");
        // Names are stored upper-cased. "screen" and "SCREEN" are therefore the same name from the
        // caller's point of view.
        return await repository.AddFaultDefinitionAsync(tenantId, name.ToUpperInvariant(), token);
    }

    /// <summary>
    /// The status URL is baseUrl with any trailing slashes removed, then "/repair-status/" and the
    /// token in hyphenated 36-character form. It is encoded as a PNG QR code.
    /// </summary>
    static JobsheetDto Map(Jobsheet x, string baseUrl)
    {
        var url = $"{baseUrl.TrimEnd('/')}/repair-status/{x.PublicToken:D}";
        using var generator = new QRCodeGenerator();
        // Error correction level Q, at 5 pixels per module. The generator and code data are
        // disposed when Map returns.
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data).GetGraphic(5);
        return new JobsheetDto { Id = x.Id, OutletId = x.OutletId, OutletName = x.Outlet?.Name ?? "",
            JobsheetNumber = x.JobsheetNumber, PublicToken = x.PublicToken, CustomerName = x.CustomerName, Mobile = x.Mobile,
            DeviceType = x.DeviceType, Brand = x.Brand, ModelName = x.ModelName, SerialOrImei = x.SerialOrImei, ReportedFault = x.ReportedFault,
            OtherFault = x.OtherFault, Accessories = x.Accessories, EstimatedAmount = x.EstimatedAmount, AdvanceAmount = x.AdvanceAmount,
            AdvancePaymentMethod = x.AdvancePaymentMethod, Status = x.Status, ReceivedAt = x.ReceivedAt, UpdatedAt = x.UpdatedAt, ExpectedDeliveryAt = x.ExpectedDeliveryAt,
            ReceivedBy = x.ReceivedBy, TechnicianNotes = x.TechnicianNotes, HasDeviceUnlock = x.HasDeviceUnlock,
            DeviceUnlockType = x.DeviceUnlockType, DeviceUnlockValue = x.DeviceUnlockValue, StatusUrl = url, QrCodeDataUri = "data:image/png;base64," + Convert.ToBase64String(png) }; }

    /// <summary>
    /// Using row.Id as the result id lets the "after" capture find a newly created row, whose
    /// request id was 0.
    /// </summary>
    public Task<JobsheetDto> SaveAsync(JobsheetUpsertDto r, string url, CancellationToken ct = default) => MutateAsync(r.Id, "Save", r, () => SaveCoreAsync(r, url, ct), row => row.Id, ct, url);

    /// <summary>
    /// Lookup only, with no write. If this exact save was already accepted under the same operation
    /// id, that jobsheet is returned; otherwise the result is null.
    /// </summary>
    public Task<JobsheetDto?> ConfirmSaveAsync(JobsheetUpsertDto r, string url, CancellationToken ct = default) =>
        OutletOperationTransaction.RunAsync(unitOfWork, async () =>
        {
            Require(r.Id == 0 ? "jobsheet.create" : "jobsheet.update");
            // ReceivedBy is set exactly as MutateAsync sets it before hashing. The same user
            // repeating the same create then yields the same hash, while a different user yields a
            // different one.
            r.ReceivedBy = r.Id == 0 ? CurrentReceiverName() : string.Empty;
            var outlet = await repository.GetOutletAsync(r.OutletId, ct) ?? throw new InvalidOperationException("Outlet was not found.");
            if (!currentUser.IsSuperAdmin && (outlet.ClientTenantId != currentUser.ClientTenantId
                || (currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(outlet.Id)))) throw new UnauthorizedAccessException();
            var commandHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                BillingRequestFingerprint.CanonicalJson(r))));
            var existing = await repository.FindSaveCommandAsync(outlet.ClientTenantId.Value, outlet.Id,
                r.OperationId, commandHash, ct);
            if (!existing.HasValue) return null;
            // The stored command maps to the jobsheet's public token. A token whose jobsheet is
            // gone raises an error rather than letting the save create it again.
            var row = await repository.GetPublicAsync(existing.Value, ct)
                ?? throw new InvalidOperationException("The accepted jobsheet has since been deleted. This command cannot create it again.");
            if (row.ClientTenantId != outlet.ClientTenantId || row.OutletId != outlet.Id) throw new UnauthorizedAccessException();
            return Map(row, url);
        }, ct);
    public Task<JobsheetDto> SaveStickerUnlockAsync(int id, JobsheetStickerUnlockDto r, string url, CancellationToken ct = default) => MutateAsync(id, "Unlock", r, () => SaveStickerUnlockCoreAsync(id, r, url, ct), row => row.Id, ct, url);
    /// <summary>
    /// Delete sends an empty object as its request, so no operation id or hash is recorded for it.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken ct = default) => MutateAsync<int>(id, "Delete", new { }, async () => { await DeleteCoreAsync(id, ct); return id; }, x => x, ct);
    public Task<JobsheetWorkflowDto?> UpdateStatusAsync(JobsheetStatusUpdateDto r, string url, CancellationToken ct = default) => MutateAsync(r.JobsheetId, "Status", r, () => UpdateStatusCoreAsync(r, url, ct), _ => r.JobsheetId, ct, url);
    public Task<JobsheetWorkflowDto?> AddRepairItemAsync(JobsheetRepairItemAddDto r, string url, CancellationToken ct = default) => MutateAsync(r.JobsheetId, "Part", r, () => AddRepairItemCoreAsync(r, url, ct), _ => r.JobsheetId, ct, url);
    public Task<JobsheetWorkflowDto?> FinalizeRepairAsync(JobsheetRepairFinalizeDto r, string url, CancellationToken ct = default) => MutateAsync(r.JobsheetId, "Finalize", r, () => FinalizeRepairCoreAsync(r, url, ct), _ => r.JobsheetId, ct, url);
    public Task<JobsheetWorkflowDto?> DeliverAsync(JobsheetDeliveryRequestDto r, string url, CancellationToken ct = default) => MutateAsync(r.JobsheetId, "Deliver", r, () => DeliverCoreAsync(r, url, ct), _ => r.JobsheetId, ct, url);
    public Task CollectReceivableAsync(JobsheetReceivablePaymentDto r, CancellationToken ct = default) => MutateAsync<int>(r.JobsheetId, "Collect", r, async () => { await CollectReceivableCoreAsync(r, ct); return r.JobsheetId; }, x => x, ct);

    /// <summary>
    /// Shared wrapper for jobsheet writes, run in one transaction. It performs access and guard
    /// checks, replays duplicate commands, captures state before and after, calls write, records
    /// the snapshot and command, and returns write's result.
    /// </summary>
    Task<T> MutateAsync<T>(int id, string action, object request, Func<Task<T>> write, Func<T, int> resultId, CancellationToken ct, string url = "") =>
        OutletOperationTransaction.RunAsync(unitOfWork, async () =>
        {
            string? commandHash = null;
            if (request is JobsheetUpsertDto save)
            {
                Require(save.Id == 0 ? "jobsheet.create" : "jobsheet.update");
                // On update ReceivedBy is emptied before hashing. SaveCoreAsync takes the receiver
                // from the stored row, not from the request.
                save.ReceivedBy = save.Id == 0 ? CurrentReceiverName() : string.Empty;
                var outlet = await repository.GetOutletAsync(save.OutletId, ct) ?? throw new InvalidOperationException("Outlet was not found.");
                if (!currentUser.IsSuperAdmin && (outlet.ClientTenantId != currentUser.ClientTenantId || (currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(outlet.Id)))) throw new UnauthorizedAccessException();
                if (operationalGuard is not null) await operationalGuard.EnsureCloudWriteAllowedAsync(outlet.Id, ct);
                commandHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    BillingRequestFingerprint.CanonicalJson(save))));
                // A match needs the same tenant, outlet, operation id and request hash, so a
                // reused operation id with different content is not treated as a replay.
                var accepted = await repository.FindSaveCommandAsync(outlet.ClientTenantId.Value, outlet.Id, save.OperationId, commandHash, ct);
                if (accepted is { } existingId)
                {
                    var row = await repository.GetPublicAsync(existingId, ct)
                        ?? throw new InvalidOperationException("The accepted jobsheet has since been deleted. This command cannot create it again.");
                    if (row.ClientTenantId != outlet.ClientTenantId || row.OutletId != outlet.Id) throw new UnauthorizedAccessException();
                    // The cast to T is valid here only because saves always return JobsheetDto.
                    return (T)(object)Map(row, url);
                }
            }
            // Repeated product and variant pairs are refused before any state is read or written.
            if (request is JobsheetRepairFinalizeDto finalize && finalize.Items.GroupBy(x => (x.ProductId, x.ProductVariantId)).Any(x => x.Count() > 1))
                throw new BusinessRuleException("Combine repeated repair products into one line before finalizing.");
            // For a create, id is 0 and the capture is used only as the empty "before" half of the
            // snapshot.
            var before = await repository.CaptureSyncStateAsync(id, ct);
            if (before.Job is not null)
            {
                if (!currentUser.IsSuperAdmin && (before.Job.ClientTenantId != currentUser.ClientTenantId
                    || (currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(before.Job.OutletId)))) throw new UnauthorizedAccessException();
                if (operationalGuard is not null) await operationalGuard.EnsureCloudWriteAllowedAsync(before.Job.OutletId, ct);
            }
            // The hash mixes in the action and the jobsheet's public token. The same operation id
            // and body sent to another jobsheet or action therefore hash differently.
            if (request is IJobsheetCommand replayable and not JobsheetUpsertDto)
            {
                // Unlock needs sticker.print, Deliver needs jobsheet.deliver, and any other
                // command action needs jobsheet.track. This is on top of the core method's own
                // check.
                Require(action == "Unlock" ? "jobsheet.sticker.print" : action == "Deliver" ? "jobsheet.deliver" : "jobsheet.track");
                var job = before.Job ?? throw new InvalidOperationException("Jobsheet was not found.");
                commandHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(BillingRequestFingerprint.CanonicalJson(new { action, token = job.PublicToken, request }))));
                var accepted = await repository.FindSaveCommandAsync(job.ClientTenantId, job.OutletId, replayable.OperationId, commandHash, ct);
                // A replay returns the current state instead of writing again. Unlock gets the
                // mapped jobsheet, and other actions get the refreshed workflow.
                if (accepted is { } existingToken) { if (existingToken != job.PublicToken) throw new InvalidOperationException("The command belongs to another jobsheet."); return action == "Unlock" ? (T)(object)Map(job, url) : (T)(object)(await GetWorkflowAsync(job.Id, url, ct))!; }
            }
            // Deleting a jobsheet that no longer exists is treated as already done. It still
            // requires jobsheet.update, and it returns the id so a retried delete succeeds without
            // error.
            if (action == "Delete" && before.Job is null)
            {
                Require("jobsheet.update");
                return (T)(object)id;
            }
            // A collection the repository already has on record returns the id without writing a
            // second payment.
            if (request is JobsheetReceivablePaymentDto idempotent && before.Job is not null
                && await repository.IsCollectionRecordedAsync(before.Job, idempotent, ct))
                return (T)(object)id;
            var result = await write();
            // The result id, not the input id, picks the row to capture, which matters for
            // creates.
            var after = await repository.CaptureSyncStateAsync(resultId(result), ct);
            // After-state identifies creates and edits. Before-state covers deletes, where the row
            // is gone after the write.
            var identity = after.Job ?? before.Job ?? throw new InvalidOperationException("Missing jobsheet identity.");
            // The write has already run when this fails, and the exception leaves the transaction
            // callback.
            if (before.Job is not null && after.Job is not null && (before.Job.ClientTenantId != after.Job.ClientTenantId || before.Job.OutletId != after.Job.OutletId))
                throw new InvalidOperationException("A jobsheet cannot move between outlets.");
            if (operationalGuard is not null) await operationalGuard.EnsureCloudWriteAllowedAsync(identity.OutletId, ct);
            // The snapshot carries the action, actor, operation id and hash, the serialized
            // request, and both captured states, keyed by public token.
            if (recorder is not null) await recorder.RecordAsync("Jobsheet", "Snapshot", identity.PublicToken.ToString(), new OutletJobsheetSnapshotDto
            {
                PublicToken = identity.PublicToken, Action = action, Actor = currentUser.DisplayName,
                CommandId = (request as IJobsheetCommand)?.OperationId, CommandHash = commandHash,
                Request = JsonSerializer.SerializeToElement(request), Before = before, After = after
            }, ct);
            // Storing the command with its hash and public token is what later lets MutateAsync
            // and ConfirmSaveAsync replay it.
            if (request is IJobsheetCommand command) await repository.RecordSaveCommandAsync(identity.ClientTenantId, identity.OutletId, command.OperationId, commandHash!, identity.PublicToken, ct);
            // Recorded so IsCollectionRecordedAsync can spot this same collection if it is sent
            // again.
            if (request is JobsheetReceivablePaymentDto collection) await repository.RecordCollectionAsync(identity, collection, ct);
            return result;
        }, ct);

    /// <summary>
    /// The seven statuses a save may set, matched ignoring case in SaveCoreAsync.
    /// </summary>
    static readonly string[] Statuses = ["Received", "Diagnosing", "Awaiting Approval", "Repairing", "Ready for Delivery", "Delivered", "Cancelled"];
}

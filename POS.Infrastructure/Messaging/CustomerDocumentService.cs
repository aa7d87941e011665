/*
 * Produces customer-facing views and short share links for invoices, repair jobsheets and custom
 * orders. Staff-side calls (ResolveTokenAsync, GetLinkByTokenAsync, GetInvoiceLinkAsync,
 * GetRepairLinkAsync) first check role or permission, then tenant and outlet scope, before
 * returning a public token or creating a short link through SmsShortLinks. The anonymous calls
 * (GetInvoiceAsync, GetRepairAsync) take only a public token and build a CustomerDocumentDto with
 * totals, payment state and a repair timeline. Short-link creation refuses to run when the host
 * application name contains "OutletHub". All methods share the injected database context and
 * current-user context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;

namespace POS.Infrastructure.Messaging;

public sealed class CustomerDocumentService : ICustomerDocumentService
{
    private readonly PosDbContext _db;
    private readonly IJobsheetRepository _jobsheets;
    private readonly ICurrentUserContext _currentUser;
    private readonly IOptions<SmsOptions> _options;
    /// <summary>
    /// Optional. When it is null, every outlet-runtime check evaluates to false and the link
    /// helpers receive null.
    /// </summary>
    private readonly IHostEnvironment? _environment;

    public CustomerDocumentService(PosDbContext db, IJobsheetRepository jobsheets,
        ICurrentUserContext currentUser, IOptions<SmsOptions> options,
        IHostEnvironment? environment = null)
    {
        _db = db; _jobsheets = jobsheets; _currentUser = currentUser; _options = options; _environment = environment;
    }

    /// <summary>
    /// Builds a direct repair-status address from the configured base URL and the token in
    /// hyphenated "D" format. It does no permission check and creates no short link.
    /// </summary>
    public string RepairLink(Guid token) => SmsShortLinks.PublicUrl(
        _options.Value.PublicBaseUrl, $"repair-status/{token:D}", _environment);
    public async Task<Guid> ResolveTokenAsync(string kind, int id, CancellationToken cancellationToken = default)
    {
        // The kind is matched case-insensitively, so "Repair" and "INVOICE" are accepted. Any
        // other kind throws before the permission check runs.
        var repair = kind.Equals("repair", StringComparison.OrdinalIgnoreCase);
        if (!repair && !kind.Equals("invoice", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unknown customer document.");
        // Super admins and the OWNER role always pass. Other users need one of two permissions,
        // and which pair applies depends on whether the document is a repair or an invoice.
        if (!_currentUser.IsSuperAdmin && _currentUser.RoleCode != "OWNER" && !(repair
            ? _currentUser.HasPermission("jobsheet.track") || _currentUser.HasPermission("jobsheet.create")
            : _currentUser.HasPermission("pos.bill.create") || _currentUser.HasPermission("reports.sales.view")))
            throw new UnauthorizedAccessException();
        // Only tenant, outlet and token are projected, not the whole entity. The jobsheet values
        // are cast to nullable so both branches of the conditional produce the same anonymous
        // shape.
        var scope = repair
            ? await _db.Jobsheets.AsNoTracking().Where(x => x.Id == id)
                .Select(x => new { Tenant = (int?)x.ClientTenantId, Outlet = (int?)x.OutletId, Token = x.PublicToken })
                .SingleOrDefaultAsync(cancellationToken)
            : await _db.Invoices.AsNoTracking().Where(x => x.Id == id)
                .Select(x => new { Tenant = x.ClientTenantId, Outlet = x.OutletId, Token = x.PublicToken })
                .SingleOrDefaultAsync(cancellationToken);
        if (scope is null) throw new InvalidOperationException("Customer document was not found.");
        // The tenant must match. The outlet test applies only when the user has a non-empty outlet
        // list; an empty list allows every outlet in the tenant.
        if (!_currentUser.IsSuperAdmin && (scope.Tenant != _currentUser.ClientTenantId
            || (_currentUser.OutletIds.Count > 0 && !_currentUser.OutletIds.Contains(scope.Outlet!.Value))))
            throw new UnauthorizedAccessException();
        return scope.Token;
    }

    public async Task<string> GetLinkByTokenAsync(string kind, Guid token,
        CancellationToken cancellationToken = default)
    {
        // "order" is compared case-sensitively here, unlike the kind handling in
        // ResolveTokenAsync.
        if (kind == "order")
        {
            // Offline-first: an order must reach Cloud before a customer link
            // is created for it.
            var isOutletRuntime = _environment?.ApplicationName.Contains(
                "OutletHub", StringComparison.OrdinalIgnoreCase) == true;
            if (isOutletRuntime)
                throw new InvalidOperationException("Wait for Cloud synchronization before sharing this order.");
            // Users other than super admins and owners need customorders.view to share an order
            // link.
            if (!_currentUser.IsSuperAdmin && _currentUser.RoleCode != "OWNER" &&
                !_currentUser.HasPermission("customorders.view"))
                throw new UnauthorizedAccessException();
            // The order is found by its CustomerToken. When no row exists, the order has not
            // synchronized yet, and the method throws instead of creating a link.
            var order = await _db.CustomOrders.AsNoTracking()
                .SingleOrDefaultAsync(x => x.CustomerToken == token, cancellationToken)
                ?? throw new InvalidOperationException("This order has not reached Cloud yet. Synchronize the outlet and try again.");
            if (!_currentUser.IsSuperAdmin && (order.ClientTenantId != _currentUser.ClientTenantId
                || (_currentUser.OutletIds.Count > 0 && !_currentUser.OutletIds.Contains(order.OutletId))))
                throw new UnauthorizedAccessException();
            var orderPath = SmsShortLinks.PublicUrl(
                _options.Value.PublicBaseUrl, "", _environment);
            // Stores a short-link record tagged "Order" for the order's tenant and outlet. The
            // returned key is then turned into a full URL.
            var orderKey = await SmsShortLinks.CreateAsync(_db, order.ClientTenantId, order.OutletId,
                "Order", token, cancellationToken);
            // Return the same short link form as invoice/repair share actions.
            return SmsShortLinks.Url(_options.Value.PublicBaseUrl, orderKey, _environment);
        }
        // Here "invoice" and "repair" are case-sensitive. An empty token is rejected before any
        // query runs.
        if (token == Guid.Empty || (kind != "invoice" && kind != "repair"))
            throw new InvalidOperationException("Invalid customer document.");
        // Translates the public token into a row id, so the id-based methods below apply their
        // runtime, permission and scope checks in one place.
        var id = kind == "repair"
            ? await _db.Jobsheets.AsNoTracking().Where(x => x.PublicToken == token).Select(x => (int?)x.Id).SingleOrDefaultAsync(cancellationToken)
            : await _db.Invoices.AsNoTracking().Where(x => x.PublicToken == token).Select(x => (int?)x.Id).SingleOrDefaultAsync(cancellationToken);
        if (id is null)
            throw new InvalidOperationException("This document has not reached Cloud yet. Wait for outlet synchronization, then share again.");
        return kind == "repair" ? await GetRepairLinkAsync(id.Value, cancellationToken)
            : await GetInvoiceLinkAsync(id.Value, cancellationToken);
    }

    public async Task<string> GetInvoiceLinkAsync(int id, CancellationToken cancellationToken = default)
    {
        // Link creation is blocked when the host application name contains "OutletHub", so short
        // links are created only outside that runtime.
        var isOutletRuntime = _environment?.ApplicationName.Contains(
            "OutletHub", StringComparison.OrdinalIgnoreCase) == true;
        if (isOutletRuntime)
            throw new InvalidOperationException("Open the synchronized invoice through the cloud connection before sharing its customer link.");
        if (!_currentUser.IsSuperAdmin && !_currentUser.HasPermission("pos.bill.create")
            && !_currentUser.HasPermission("reports.sales.view") && _currentUser.RoleCode != "OWNER")
            throw new UnauthorizedAccessException();
        var invoice = await _db.Invoices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvalidOperationException("Invoice was not found.");
        // A null invoice OutletId is compared as 0 against the user's outlet list.
        if (!_currentUser.IsSuperAdmin && (invoice.ClientTenantId != _currentUser.ClientTenantId
            || (_currentUser.OutletIds.Count > 0 && !_currentUser.OutletIds.Contains(invoice.OutletId.GetValueOrDefault()))))
            throw new UnauthorizedAccessException();
        var customerPath = SmsShortLinks.PublicUrl(
            _options.Value.PublicBaseUrl, "", _environment);
        // A null tenant or outlet is stored as 0 on the short-link record.
        var key = await SmsShortLinks.CreateAsync(_db, invoice.ClientTenantId.GetValueOrDefault(), invoice.OutletId.GetValueOrDefault(),
            "Invoice", invoice.PublicToken, cancellationToken);
        return SmsShortLinks.Url(_options.Value.PublicBaseUrl, key, _environment);
    }

    public async Task<string> GetRepairLinkAsync(int id, CancellationToken cancellationToken = default)
    {
        var isOutletRuntime = _environment?.ApplicationName.Contains(
            "OutletHub", StringComparison.OrdinalIgnoreCase) == true;
        if (isOutletRuntime)
            throw new InvalidOperationException("Open the synchronized jobsheet through the cloud connection before sharing.");
        // Users other than super admins and owners need jobsheet.track or jobsheet.create.
        if (!_currentUser.IsSuperAdmin && _currentUser.RoleCode != "OWNER"
            && !_currentUser.HasPermission("jobsheet.track") && !_currentUser.HasPermission("jobsheet.create"))
            throw new UnauthorizedAccessException();
        var jobsheet = await _db.Jobsheets.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvalidOperationException("Jobsheet not found.");
        if (!_currentUser.IsSuperAdmin && (jobsheet.ClientTenantId != _currentUser.ClientTenantId ||
            (_currentUser.OutletIds.Count > 0 && !_currentUser.OutletIds.Contains(jobsheet.OutletId))))
            throw new UnauthorizedAccessException();
        var repairPath = SmsShortLinks.PublicUrl(
            _options.Value.PublicBaseUrl, "", _environment);
        // The record is tagged "Repair" and keyed by the jobsheet's public token. The URL returned
        // is built from the stored short key.
        var key = await SmsShortLinks.CreateAsync(_db, jobsheet.ClientTenantId, jobsheet.OutletId,
            "Repair", jobsheet.PublicToken, cancellationToken);
        return SmsShortLinks.Url(_options.Value.PublicBaseUrl, key, _environment);
    }

    public async Task<CustomerDocumentDto?> GetInvoiceAsync(Guid token, CancellationToken cancellationToken = default)
    {
        // An empty token returns null without querying, so it can never match a row.
        if (token == Guid.Empty) return null;
        // The public endpoint is anonymous. Do not allow this entity graph to bypass the
        // normal outlet/user/role soft-delete filters, or a retired outlet could keep
        // exposing customer bills through an API route that is outside [Authorize].
        var invoice = await _db.Invoices.IgnoreQueryFilters().AsNoTracking()
            .Include(x => x.Items).ThenInclude(x => x.Product).Include(x => x.Payments)
            .Include(x => x.ReceivableAllocations).Include(x => x.Outlet)
            .FirstOrDefaultAsync(x => x.PublicToken == token, cancellationToken);
        // These checks replace the ignored filters. The method returns null when the invoice or
        // its outlet is missing, when the outlet belongs to another tenant, or when the outlet is
        // soft-deleted.
        if (invoice?.Outlet is null || invoice.Outlet.ClientTenantId != invoice.ClientTenantId
            || invoice.Outlet.IsDeleted)
            return null;
        // Example: payments of 300 plus receivable allocations of 200 give paid = 500. With a
        // GrandTotal of 800, the status is "PartiallyPaid" and the balance is 300.
        var paid = invoice.Payments.Sum(p => p.Amount) + invoice.ReceivableAllocations.Sum(p => p.Amount);
        // For a sales return, the refunded amount stands in as the paid figure, and the displayed
        // status is RefundStatus rather than the computed one.
        if (invoice.IsSalesReturn) paid = invoice.RefundAmount;
        // A Reversed payment status overrides the computed status. Otherwise paid ≥ total gives
        // "Paid", paid > 0 gives "PartiallyPaid", and 0 gives "Pending".
        var status = invoice.PaymentStatus == PaymentStatus.Reversed ? invoice.PaymentStatus.ToString() :
            paid >= invoice.GrandTotal ? "Paid" : paid > 0 ? "PartiallyPaid" : "Pending";
        return new CustomerDocumentDto
        {
            Title = invoice.IsSalesReturn ? "Sales return" : "Sales invoice", Number = invoice.InvoiceNumber,
            ShopName = invoice.Outlet.Name, Status = invoice.IsSalesReturn ? invoice.RefundStatus : status,
            Date = invoice.InvoiceDate, IsFinal = true, IsRefund = invoice.IsSalesReturn,
            Subtotal = invoice.SubTotal, Discount = invoice.Discount, Tax = invoice.Tax, Total = invoice.GrandTotal,
            Paid = paid, Balance = Math.Max(0, invoice.GrandTotal - paid),
            Lines = invoice.Items.Select(i => new CustomerDocumentLineDto
            { Description = i.Product?.Name ?? "Item", Quantity = i.Quantity, UnitPrice = i.UnitPrice, Total = i.LineTotal }).ToList()
        };
    }

    public async Task<CustomerDocumentDto?> GetRepairAsync(Guid token, CancellationToken cancellationToken = default)
    {
        // An empty token short-circuits to null, matching GetInvoiceAsync.
        if (token == Guid.Empty) return null;
        var jobsheet = await _jobsheets.GetPublicAsync(token, cancellationToken);
        // The same outlet guard as the invoice view applies: a missing outlet, a tenant mismatch
        // or a soft-deleted outlet returns null.
        if (jobsheet?.Outlet is null || jobsheet.Outlet.ClientTenantId != jobsheet.ClientTenantId
            || jobsheet.Outlet.IsDeleted)
            return null;
        var history = await _jobsheets.GetHistoryAsync(jobsheet.Id, cancellationToken);
        var result = new CustomerDocumentDto
        {
            Title = "Repair jobsheet", Number = jobsheet.JobsheetNumber, ShopName = jobsheet.Outlet.Name,
            ReportedIssue = jobsheet.ReportedFault, Advance = jobsheet.AdvanceAmount,
            Status = jobsheet.Status, Date = jobsheet.ReceivedAt, Device = $"{jobsheet.Brand} {jobsheet.ModelName}".Trim(),
            ExpectedDeliveryAt = jobsheet.ExpectedDeliveryAt,
            IsFinal = jobsheet.Status is "Ready for Delivery" or "Delivered"
        };
        // Only history rows that actually change status are kept, sorted oldest first, to form the
        // customer timeline.
        result.RepairEvents = history
            .Where(h => h.FromStatus != h.ToStatus).OrderBy(h => h.CreatedAt)
            .Select(h => new CustomerRepairEventDto { Status = h.ToStatus, Date = h.CreatedAt })
            .ToList();
        // Jobsheets saved directly from the repair counter are valid records but
        // may not have a workflow-history row yet. Represent intake explicitly so
        // customers never see a confusing gap between request and handover stages.
        if (!result.RepairEvents.Any(h => h.Status == "Received"))
            result.RepairEvents.Insert(0, new CustomerRepairEventDto
            { Status = "Received", Date = jobsheet.ReceivedAt });
        // Until the jobsheet is "Ready for Delivery" or "Delivered", customers see only the status
        // timeline. Lines, totals and balance stay unset.
        if (!result.IsFinal) return result;
        var items = await _jobsheets.GetRepairItemsAsync(jobsheet.Id, cancellationToken);
        var delivery = await _jobsheets.GetDeliveryAsync(jobsheet.Id, cancellationToken);
        var gatewayPaid = await _jobsheets.GetVerifiedGatewayPaymentsAsync(jobsheet.Id, cancellationToken);
        var receivablePaid = await _jobsheets.GetReceivablePaymentsAsync(jobsheet.Id, cancellationToken);
        result.Lines = items.Select(i => new CustomerDocumentLineDto
        { Description = $"{i.ProductName} {i.VariantName}".Trim(), Quantity = i.Quantity, UnitPrice = i.UnitPrice, Total = i.LineTotal }).ToList();
        // Example: items totalling 1000 with a bargain of 100 give Total = 900. The Total is
        // clamped at 0 if the bargain exceeds the subtotal.
        result.Subtotal = items.Sum(i => i.LineTotal);
        result.Discount = delivery?.BargainAmount ?? 0;
        result.Total = Math.Max(0, result.Subtotal - result.Discount);
        // With no delivery record, the advance and verified gateway payments count: 900 − 200 −
        // 300 = 400. For an outstanding delivery, the balance is 600 − 250 receivable = 350. A
        // settled delivery has a balance of 0.
        result.Balance = delivery is null ? Math.Max(0, result.Total - jobsheet.AdvanceAmount - gatewayPaid)
            : delivery.IsOutstanding ? Math.Max(0, delivery.BalanceAmount - receivablePaid) : 0;
        // Paid is derived from the total minus the balance rather than summed directly. In the
        // no-delivery example, this gives 900 − 400 = 500.
        result.Paid = Math.Max(0, result.Total - result.Balance);
        return result;
    }
}

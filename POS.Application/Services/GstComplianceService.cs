/*
 * Manages GST compliance for the current user's client tenant: it moves return periods between
 * Open, Locked and Filed, records e-invoice and e-way bill details on an invoice, and imports
 * GSTR-2B supplier invoice lists to reconcile against goods receipt notes. Every public method
 * resolves the tenant through RequireTenant, which throws when the user has none. Changes are
 * staged through the repositories and committed by one SaveChangesAsync call on the unit of work.
 * A GSTR-2B import is keyed by tenant, return period and source-file hash, so submitting the same
 * file again returns the earlier batch instead of creating a second one.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public sealed class GstComplianceService : IGstComplianceService
{
    private IGstComplianceRepository repository; private IInvoiceRepository invoices; private ICurrentUserContext currentUser; private IUnitOfWork unitOfWork;

    public GstComplianceService(IGstComplianceRepository repository, IInvoiceRepository invoices, ICurrentUserContext currentUser, IUnitOfWork unitOfWork)
    {
        this.repository = repository; this.invoices = invoices; this.currentUser = currentUser; this.unitOfWork = unitOfWork;
    }

    public async Task<List<GstCompliancePeriodDto>> GetPeriodsAsync(CancellationToken cancellationToken = default)
    {
        var tenant = RequireTenant();
        return (await repository.GetPeriodsAsync(tenant, cancellationToken)).Select(ToDto).ToList();
    }

    public async Task<GstCompliancePeriodDto> TransitionPeriodAsync(GstPeriodTransitionDto request, CancellationToken cancellationToken = default)
    {
        // Both dates are cut to midnight, so a time of day never affects the period lookup or the
        // end-before-start check.
        var tenant = RequireTenant(); var from = request.FromDate.Date; var to = request.ToDate.Date;
        if (to < from) throw new BusinessRuleException("GST period end date cannot be before its start date.");
        var status = request.Status.Trim();
        // The status is trimmed but compared case-sensitively, so "open" is rejected.
        if (status is not ("Open" or "Locked" or "Filed")) throw new BusinessRuleException("GST period status must be Open, Locked or Filed.");
        if (status == "Filed" && (string.IsNullOrWhiteSpace(request.FilingReference) || string.IsNullOrWhiteSpace(request.AcknowledgementNumber)))
            throw new BusinessRuleException("Filing reference and acknowledgement number are required before marking a GST return filed.");
        // A period is identified by tenant, trimmed return type and exact date range. When no
        // period matches, a new one is created and added before the reopen check runs.
        var period = await repository.GetPeriodAsync(tenant, request.ReturnType.Trim(), from, to, cancellationToken);
        var now = DateTime.UtcNow;
        if (period == null) { period = new GstCompliancePeriod { ClientTenantId = tenant, FromDate = from, ToDate = to, ReturnType = request.ReturnType.Trim(), CreatedAt = now }; await repository.AddPeriodAsync(period, cancellationToken); }
        // A Filed period may be submitted as Filed again, but no other transition away from Filed
        // is allowed.
        if (period.Status == "Filed" && status != "Filed") throw new BusinessRuleException("A filed GST period cannot be reopened. Record a controlled adjustment in a later period.");
        // Both references are overwritten on every transition, including Open and Locked.
        period.Status = status; period.UpdatedAt = now; period.FilingReference = request.FilingReference.Trim(); period.AcknowledgementNumber = request.AcknowledgementNumber.Trim();
        // LockedAt keeps the first lock time, while LockedBy always takes the latest user. If user
        // A locks the period and user B later files it, LockedAt keeps A's lock time and LockedBy
        // becomes B.
        if (status is "Locked" or "Filed") { period.LockedAt ??= now; period.LockedBy = currentUser.DisplayName; }
        // FiledAt moves forward each time the period is filed again.
        if (status == "Filed") period.FiledAt = now;
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return ToDto(period);
    }

    public async Task<InvoiceDetailDto> SaveDocumentComplianceAsync(GstDocumentComplianceDto request, CancellationToken cancellationToken = default)
    {
        var invoice = await invoices.GetByIdAsync(request.InvoiceId, cancellationToken) ?? throw new BusinessRuleException("Invoice was not found.");
        // The invoice is loaded before the tenant check, and an invoice from another tenant raises
        // UnauthorizedAccessException rather than a business-rule error.
        if (invoice.ClientTenantId != RequireTenant()) throw new UnauthorizedAccessException("Invoice does not belong to this business.");
        // Each compliance field is replaced outright by the request value, so blank values clear
        // earlier data.
        invoice.Irn = request.Irn.Trim(); invoice.GstAcknowledgementNumber = request.AcknowledgementNumber.Trim(); invoice.GstAcknowledgementDate = request.AcknowledgementDate;
        invoice.SignedQrPayload = request.SignedQrPayload.Trim(); invoice.EWayBillNumber = request.EWayBillNumber.Trim(); invoice.EWayBillValidUntil = request.EWayBillValidUntil;
        invoice.TransporterId = request.TransporterId.Trim(); invoices.Update(invoice); await unitOfWork.SaveChangesAsync(cancellationToken);
        return invoice.ToDetailDto();
    }

    public async Task<Gstr2bImportResultDto> ImportGstr2bAsync(Gstr2bImportDto request, CancellationToken cancellationToken = default)
    {
        var tenant = RequireTenant();
        // Non-digits are stripped, so "MM/YYYY" or "MM-YYYY" become six digits. Only the length is
        // checked afterwards, not the month range.
        request.ReturnPeriod = new string(request.ReturnPeriod.Where(char.IsDigit).ToArray());
        // Lowercasing the hash lets the same file match its earlier import whatever the letter
        // case was.
        request.SourceSha256 = request.SourceSha256.Trim().ToLowerInvariant();
        if (request.ReturnPeriod.Length != 6) throw new BusinessRuleException("GSTR-2B return period must use MMYYYY.");
        if (request.SourceSha256.Length != 64 || request.SourceSha256.Any(ch => !Uri.IsHexDigit(ch))) throw new BusinessRuleException("A valid source-file SHA-256 is required.");
        if (request.Lines.Count == 0) throw new BusinessRuleException("The GSTR-2B import contains no supplier invoices.");
        var existing = await repository.GetBatchByHashAsync(tenant, request.ReturnPeriod, request.SourceSha256, cancellationToken);
        // For a duplicate, nothing is saved and the earlier batch's counts are returned with
        // WasAlreadyImported set to true.
        if (existing != null) return Result(existing, true);
        // Path.GetFileName drops any directory part of the uploaded name. PortalItcAmount is the
        // tax total of every portal line, whatever its match status.
        var batch = new GstReconciliationBatch { ClientTenantId = tenant, ReturnPeriod = request.ReturnPeriod, SourceFileName = Path.GetFileName(request.SourceFileName), SourceSha256 = request.SourceSha256, PortalDocumentCount = request.Lines.Count, PortalItcAmount = request.Lines.Sum(x => x.TaxAmount), Status = "Imported", ImportedBy = currentUser.DisplayName, ImportedAt = DateTime.UtcNow };
        foreach (var line in request.Lines)
        {
            var supplierGstin = line.SupplierGstin.Trim().ToUpperInvariant();
            var supplierInvoiceNumber = line.SupplierInvoiceNumber.Trim().ToUpperInvariant();
            // GSTIN and invoice number are upper-cased before matching and stored in that form.
            var grn = await repository.MatchGrnAsync(tenant, supplierGstin, supplierInvoiceNumber, cancellationToken);
            // The books amounts are zero when no goods receipt note matches.
            var booksTaxable = grn?.Lines.Sum(x => x.TaxableAmount) ?? 0m;
            var booksTax = grn?.TaxTotal ?? 0m;
            // Both differences must be at most 1 to match, and the limit is inclusive. With books
            // tax 180.50, a portal tax of 181.40 (a difference of 0.90) matches, but 181.60 (a
            // difference of 1.10) is a Difference.
            var status = grn == null ? "Missing" : Math.Abs(booksTax - line.TaxAmount) <= 1m && Math.Abs(booksTaxable - line.TaxableAmount) <= 1m ? "Matched" : "Difference";
            // Only matched lines start as Resolved; Difference and Missing lines stay Open for
            // follow-up.
            batch.Lines.Add(new GstReconciliationLine { GoodsReceiptNoteId = grn?.Id, SupplierGstin = supplierGstin, SupplierInvoiceNumber = supplierInvoiceNumber, SupplierInvoiceDate = line.SupplierInvoiceDate, PortalTaxableAmount = line.TaxableAmount, PortalTaxAmount = line.TaxAmount, BooksTaxableAmount = booksTaxable, BooksTaxAmount = booksTax, MatchStatus = status, ResolutionStatus = status == "Matched" ? "Resolved" : "Open" });
        }
        batch.MatchedCount = batch.Lines.Count(x => x.MatchStatus == "Matched"); batch.DifferenceCount = batch.Lines.Count(x => x.MatchStatus == "Difference"); batch.MissingCount = batch.Lines.Count(x => x.MatchStatus == "Missing");
        // Matched ITC is summed from the portal tax amounts, not the books amounts.
        batch.MatchedItcAmount = batch.Lines.Where(x => x.MatchStatus == "Matched").Sum(x => x.PortalTaxAmount);
        await repository.AddBatchAsync(batch, cancellationToken); await unitOfWork.SaveChangesAsync(cancellationToken);
        return Result(batch, false);
    }

    private int RequireTenant() => currentUser.ClientTenantId ?? throw new BusinessRuleException("A client tenant is required.");
    /// <summary>
    /// Builds the same result shape for both new and duplicate imports.
    /// </summary>
    private static Gstr2bImportResultDto Result(GstReconciliationBatch x, bool duplicate) => new() { BatchId = x.Id, WasAlreadyImported = duplicate, MatchedCount = x.MatchedCount, DifferenceCount = x.DifferenceCount, MissingCount = x.MissingCount };
    private static GstCompliancePeriodDto ToDto(GstCompliancePeriod x) => new() { Id = x.Id, FromDate = x.FromDate, ToDate = x.ToDate, ReturnType = x.ReturnType, Status = x.Status, LockedAt = x.LockedAt, LockedBy = x.LockedBy, FiledAt = x.FiledAt, FilingReference = x.FilingReference, AcknowledgementNumber = x.AcknowledgementNumber };
}

/*
 * Reads and stages GST compliance data for one tenant on a shared PosDbContext. Every query
 * filters on ClientTenantId. The lookups cover filing periods, reconciliation batches matched by
 * source hash, and completed goods receipt notes matched by supplier GSTIN and invoice number. The
 * two Add methods only start EF Core tracking, so nothing is written until SaveChanges runs on the
 * same context.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public sealed class GstComplianceRepository : IGstComplianceRepository
{
  private POS.Infrastructure.Data.PosDbContext _db;

  public GstComplianceRepository(POS.Infrastructure.Data.PosDbContext db)
  {
    this._db = db;
  }

  public Task<bool> IsLockedAsync(int tenantId, DateTime documentDate, CancellationToken cancellationToken = default)
  {
    // Both bounds are inclusive and the document's time is dropped, so a document timed late on a
    // period's last day still counts; a period in either Locked or Filed status blocks it.
    return this._db.GstCompliancePeriods.AnyAsync(x => x.ClientTenantId == tenantId && x.FromDate <= documentDate.Date && x.ToDate >= documentDate.Date && (x.Status == "Locked" || x.Status == "Filed"), cancellationToken);
  }

  public Task<List<GstCompliancePeriod>> GetPeriodsAsync(int tenantId, CancellationToken cancellationToken = default)
  {
    // Newest periods come first.
    return this._db.GstCompliancePeriods.Where(x => x.ClientTenantId == tenantId).OrderByDescending(x => x.FromDate).ToListAsync(cancellationToken);
  }

  public Task<GstCompliancePeriod?> GetPeriodAsync(int tenantId, string returnType, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default)
  {
    // Needs an exact match on return type and both date-only bounds.
    return this._db.GstCompliancePeriods.FirstOrDefaultAsync(x => x.ClientTenantId == tenantId && x.ReturnType == returnType && x.FromDate == fromDate.Date && x.ToDate == toDate.Date, cancellationToken);
  }

  public Task AddPeriodAsync(GstCompliancePeriod period, CancellationToken cancellationToken = default) => this._db.GstCompliancePeriods.AddAsync(period, cancellationToken).AsTask();

  public Task<GstReconciliationBatch?> GetBatchByHashAsync(int tenantId, string returnPeriod, string sha256, CancellationToken cancellationToken = default)
  {
    // Finding a batch means one with the same source hash was already recorded for this tenant and
    // period.
    return this._db.GstReconciliationBatches.FirstOrDefaultAsync(x => x.ClientTenantId == tenantId && x.ReturnPeriod == returnPeriod && x.SourceSha256 == sha256, cancellationToken);
  }

  public Task<GoodsReceiptNote?> MatchGrnAsync(int tenantId, string gstin, string invoiceNumber, CancellationToken cancellationToken = default)
  {
    // Supplier and lines are loaded eagerly for use by the caller; with no ordering, which of
    // several matching notes comes back is not fixed.
    return this._db.GoodsReceiptNotes
      .Include(x => x.Supplier)
      .Include(x => x.Lines)
      .FirstOrDefaultAsync(x => x.ClientTenantId == tenantId && x.Status == "Completed" && x.Supplier != null && x.Supplier.Gstin == gstin && x.SupplierInvoiceNumber == invoiceNumber, cancellationToken);
  }

  public Task AddBatchAsync(GstReconciliationBatch batch, CancellationToken cancellationToken = default) => this._db.GstReconciliationBatches.AddAsync(batch, cancellationToken).AsTask();
}

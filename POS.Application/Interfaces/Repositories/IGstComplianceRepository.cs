/*
 * Declares GST compliance data access: a lock check for a tenant and document date, and compliance
 * periods listed or found by return type and date range. It also finds reconciliation batches by
 * hash and matches a goods receipt note by GSTIN and invoice number.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IGstComplianceRepository
{
    Task<bool> IsLockedAsync(int tenantId, DateTime documentDate, CancellationToken cancellationToken = default);
    Task<List<GstCompliancePeriod>> GetPeriodsAsync(int tenantId, CancellationToken cancellationToken = default);
    Task<GstCompliancePeriod?> GetPeriodAsync(int tenantId, string returnType, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    Task AddPeriodAsync(GstCompliancePeriod period, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks a batch up by tenant, return period and SHA-256 hash, so a caller can test for an
    /// existing batch before AddBatchAsync.
    /// </summary>
    Task<GstReconciliationBatch?> GetBatchByHashAsync(int tenantId, string returnPeriod, string sha256, CancellationToken cancellationToken = default);
    Task<GoodsReceiptNote?> MatchGrnAsync(int tenantId, string gstin, string invoiceNumber, CancellationToken cancellationToken = default);
    Task AddBatchAsync(GstReconciliationBatch batch, CancellationToken cancellationToken = default);
}

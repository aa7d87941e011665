/*
 * Provides inventory reads and changes. The reads are an overview, valuation, ageing and reorder
 * reports, a filtered ledger, per-outlet item search and the audit log. The changes are stock
 * adjustment, transfer, tax mapping and availability.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IInventoryService
{
    Task<InventoryOverviewDto> GetOverviewAsync(CancellationToken cancellationToken = default);
    Task<InventoryValuationDto> GetValuationAsync(CancellationToken cancellationToken = default);
    Task<InventoryAgeingReportDto> GetAgeingAsync(CancellationToken cancellationToken = default);
    Task<InventoryReorderReportDto> GetReorderSuggestionsAsync(CancellationToken cancellationToken = default);
    Task<List<StockLedgerLineDto>> GetLedgerAsync(StockLedgerFilterDto filter, CancellationToken cancellationToken = default);
    /// <summary>
    /// The search text is nullable.
    /// </summary>
    Task<List<InventoryProductDto>> SearchItemsAsync(int outletId, string? search, CancellationToken cancellationToken = default);
    /// <summary>
    /// take defaults to 100 when omitted.
    /// </summary>
    Task<List<InventoryAuditLogDto>> GetAuditAsync(int take = 100, CancellationToken cancellationToken = default);
    Task AdjustStockAsync(InventoryAdjustmentDto request, CancellationToken cancellationToken = default);
    Task TransferStockAsync(InventoryTransferDto request, CancellationToken cancellationToken = default);
    Task MapTaxAsync(InventoryTaxMappingDto request, CancellationToken cancellationToken = default);
    Task SetAvailabilityAsync(InventoryAvailabilityDto request, CancellationToken cancellationToken = default);
}

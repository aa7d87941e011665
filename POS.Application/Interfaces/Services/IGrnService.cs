/*
 * Handles suppliers, GRNs and purchase returns. It lists suppliers, optionally per outlet, and
 * upserts or deletes them. It lists GRNs through a filter and moves them through draft, submit for
 * approval, approve and complete. Purchase returns can be created and read.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IGrnService
{
    Task<List<SupplierDto>> GetSuppliersAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<SupplierDto> SaveSupplierAsync(SupplierUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteSupplierAsync(int id, CancellationToken cancellationToken = default);
    Task<List<GrnListDto>> GetGrnsAsync(GrnFilterDto filter, CancellationToken cancellationToken = default);
    Task<GrnDetailDto?> GetGrnAsync(int id, CancellationToken cancellationToken = default);
    Task<List<PurchaseReturnDto>> GetPurchaseReturnsAsync(PurchaseReturnFilterDto filter, CancellationToken cancellationToken = default);
    Task<PurchaseReturnDto?> GetPurchaseReturnAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Draft, submit and complete all take the same upsert DTO and return the GRN detail DTO.
    /// </summary>
    Task<GrnDetailDto> SaveDraftAsync(GrnUpsertDto request, CancellationToken cancellationToken = default);
    Task<GrnDetailDto> SubmitForApprovalAsync(GrnUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// expectedUpdatedAt is optional and comes after the cancellation token, so callers that set it
    /// usually pass it by name.
    /// </summary>
    Task<GrnDetailDto> ApproveAsync(int id, CancellationToken cancellationToken = default, DateTime? expectedUpdatedAt = null);
    Task<GrnDetailDto> CompleteAsync(GrnUpsertDto request, CancellationToken cancellationToken = default);
    Task<PurchaseReturnDto> CreatePurchaseReturnAsync(PurchaseReturnCreateDto request, CancellationToken cancellationToken = default);
}

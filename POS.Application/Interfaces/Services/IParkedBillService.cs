/*
 * Manages parked bills keyed by Guid: listing per outlet, creating and updating from one upsert
 * DTO, recalling into a returned ParkedBillDto, and deleting.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IParkedBillService
{
    Task<List<ParkedBillDto>> GetAllAsync(int outletId, CancellationToken cancellationToken = default);
    Task<ParkedBillDto> CreateAsync(UpsertParkedBillDto request, CancellationToken cancellationToken = default);
    Task<ParkedBillDto> UpdateAsync(Guid id, UpsertParkedBillDto request, CancellationToken cancellationToken = default);
    Task<ParkedBillDto> RecallAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

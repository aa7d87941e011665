/*
 * Provides basic customer operations: listing, reading by id with a nullable result, one
 * upsert-based save for new and existing customers, and delete.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface ICustomerService
{
    Task<List<CustomerDto>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<CustomerDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<CustomerDto> SaveAsync(CustomerUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}

/*
 * Declares the category data access the application layer relies on: a catalogue write lock taken
 * by id, listing with optional tenant and outlet filters, lookups by id, a separate photo lookup,
 * an outlet's tenant id, and add, update and remove.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface ICategoryRepository
{
    Task LockCatalogueWriteAsync(int id, CancellationToken cancellationToken = default);
    Task<List<Category>> GetAllAsync(int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default);
    Task<Category?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Category?> GetPhotoByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<int?> GetOutletClientTenantIdAsync(int outletId, CancellationToken cancellationToken = default);
    Task AddAsync(Category category, CancellationToken cancellationToken = default);
    void Update(Category category);
    void Remove(Category category);
}

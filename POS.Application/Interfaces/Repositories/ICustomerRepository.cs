/*
 * Declares customer data access: listing all customers, a lookup by id that can yield null, an
 * awaited add, and a synchronous update and remove.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface ICustomerRepository
{
    Task<List<Customer>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<Customer?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task AddAsync(Customer customer, CancellationToken cancellationToken = default);
    void Update(Customer customer);
    void Remove(Customer customer);
}

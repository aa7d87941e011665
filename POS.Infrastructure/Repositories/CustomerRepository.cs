/*
 * Gives tenant-scoped access to customers through the EF Core context. Every read goes through
 * ScopedCustomers and loads each customer's invoices together with their payments and receivable
 * allocations. AddAsync, Update and Remove only stage changes on the context and nothing here
 * calls SaveChanges, so the caller must save through the same context afterwards.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class CustomerRepository : ICustomerRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public CustomerRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    private IQueryable<Customer> ScopedCustomers()
    {
        // Super admins see customers of every tenant; everyone else
        // sees only rows whose ClientTenantId matches their own.
        return _currentUser.IsSuperAdmin
            ? _dbContext.Customers
            : _dbContext.Customers.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
    }

    /// <summary>
    /// Both Invoices includes fill the one invoice collection, each adding its own nested
    /// navigation, so the invoices carry payments and allocations together; results are sorted by
    /// Name.
    /// </summary>
    public Task<List<Customer>> GetAllAsync(CancellationToken cancellationToken = default) =>
        ScopedCustomers()
            .Include(x => x.Invoices).ThenInclude(x => x.Payments)
            .Include(x => x.Invoices).ThenInclude(x => x.ReceivableAllocations)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// A non-super-admin asking for another tenant's id gets null, the same as for an id that does
    /// not exist.
    /// </summary>
    public Task<Customer?> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
        ScopedCustomers()
            .Include(x => x.Invoices).ThenInclude(x => x.Payments)
            .Include(x => x.Invoices).ThenInclude(x => x.ReceivableAllocations)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// These write methods work on the Customers set directly rather than through ScopedCustomers.
    /// </summary>
    public Task AddAsync(Customer customer, CancellationToken cancellationToken = default) =>
        _dbContext.Customers.AddAsync(customer, cancellationToken).AsTask();

    public void Update(Customer customer) => _dbContext.Customers.Update(customer);

    public void Remove(Customer customer) => _dbContext.Customers.Remove(customer);
}

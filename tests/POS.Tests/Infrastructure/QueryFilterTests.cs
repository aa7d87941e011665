/*
 * Each test gets a fresh schema on its own open connection, seeds rows that belong to two tenants
 * or are flagged as deleted, and reads them back through a repository built on the same context
 * and user.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Entities;
using POS.Tests.Admin;

namespace POS.Tests.Infrastructure;

/// <summary>
/// The context's query filters for a tenant user, on the project's model in an in-memory SQLite database.
/// </summary>
public sealed class QueryFilterTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lasts only while this connection stays open, so the connection
    /// is opened before EnsureCreated and disposed after the context.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly PosDbContext _db;
    private readonly TestUser _user = new() { UserId = 1, ClientTenantId = 1 };

    public QueryFilterTests()
    {
        _connection.Open();
        // The context is given the tenant-1 user, which its filters use to scope queries.
        _db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(_connection).Options, _user);
        _db.Database.EnsureCreated();
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    [Fact]
    public async Task A_tenant_user_sees_the_shared_units_and_its_own_but_not_another_tenants()
    {
        _db.ProductUoms.AddRange(new ProductUom { ClientTenantId = 1, Name = "Crate", Code = "Crt" },
            new ProductUom { ClientTenantId = 2, Name = "Bundle", Code = "Bdl" });
        _db.SaveChanges();

        var names = (await new ProductRepository(_db, _user).GetUomsAsync()).Select(x => x.Name).ToList();

        // Nine names are expected: tenant 1's Crate plus eight units not added here, Piece among
        // them; tenant 2's Bundle is excluded.
        Assert.Equal(9, names.Count);
        Assert.Contains("Piece", names);
        Assert.Contains("Crate", names);
        Assert.DoesNotContain("Bundle", names);
    }

    [Fact]
    public async Task An_archived_outlet_is_hidden_from_a_save()
    {
        var live = new Outlet { Name = "Main", ClientTenantId = 1 };
        var archived = new Outlet { Name = "Old", ClientTenantId = 1, IsDeleted = true };
        _db.Outlets.AddRange(live, archived);
        _db.SaveChanges();
        var repository = new GrnRepository(_db, _user);

        Assert.NotNull(await repository.GetOutletAsync(live.Id));
        // The outlet with IsDeleted set is not returned, even when it is looked up by its own id.
        Assert.Null(await repository.GetOutletAsync(archived.Id));
    }
}

using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Tests.Infrastructure;

/// <summary>
/// Reads the migrations EF Core finds for the context; no connection is opened.
/// </summary>
public class BaseSchemaMigrationTests
{
    [Fact]
    public void EveryMigrationRunsAfterTheBaseSchema()
    {
        using var context = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlServer("Server=unused.invalid;Database=none").Options);
        var declared = typeof(PosDbContext).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(Migration)) && !type.IsAbstract)
            .Select(type => type.GetCustomAttribute<MigrationAttribute>()!.Id)
            .Order(StringComparer.Ordinal);

        var applied = context.Database.GetMigrations().ToList();

        // A migration without the context's DbContext attribute is skipped by EF Core, and a fresh
        // database never gets its tables or procedures.
        Assert.Equal(declared, applied);
        Assert.Equal(["20260430080000_CreateBaseSchema", "20260430090000_AddOwnerAdminPermissions"], applied.Take(2));
    }
}

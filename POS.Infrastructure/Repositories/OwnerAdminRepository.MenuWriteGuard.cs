/*
 * Runs a caller-supplied menu write for one outlet inside an access check and a serializable
 * transaction, and compares that outlet's menus before and after it. It resolves the outlet's
 * tenant, rejects users outside that tenant or outlet, and locks the outlet's menu rows. Then it
 * runs the write, reloads the menus and, when an outbox is present, records a snapshot for each
 * menu whose serialized state changed, before committing.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    async Task<T> GuardedOutletCatalogWrite<T>(int outlet, Func<Task<T>> write, CancellationToken ct)
    {
        // SingleAsync throws if no outlet has this id.
        var tenant = await context.Outlets
            .Where(x => x.Id == outlet)
            .Select(x => x.ClientTenantId)
            .SingleAsync(ct);

        if (tenant is null)
            throw new InvalidOperationException("The menu outlet needs a tenant.");

        // Non-super-admins must belong to the outlet's tenant. An empty OutletIds list allows
        // every outlet of that tenant; otherwise this outlet must be listed.
        if (!currentUser.IsSuperAdmin && (currentUser.ClientTenantId != tenant ||
                                       currentUser.OutletIds.Count > 0 && !currentUser.OutletIds.Contains(outlet)))
            throw new UnauthorizedAccessException();

        // Serializable isolation plus UPDLOCK,HOLDLOCK on the menu read keeps other writers from
        // changing these rows between the before-snapshot and the commit.
        await using var tx = await context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);

        if (guard is not null)
            await guard.EnsureCloudWriteAllowedAsync(outlet, ct);

        // Keyed by menu Id so before and after states can be paired.
        var before = await context.Menus
            .FromSqlInterpolated($"SELECT * FROM dbo.Menus WITH(UPDLOCK,HOLDLOCK) WHERE OutletId={outlet}")
            .AsNoTracking()
            .Include(x => x.Categories)
            .Include(x => x.Products)
            .ToDictionaryAsync(x => x.Id, ct);

        var result = await write();

        var after = await context.Menus
            .AsNoTracking()
            .Include(x => x.Categories)
            .Include(x => x.Products)
            .Where(x => x.OutletId == outlet)
            .ToDictionaryAsync(x => x.Id, ct);

        // Checked again after the write; if it throws, the transaction is disposed without commit
        // and the write is rolled back.
        if (guard is not null)
            await guard.EnsureCloudWriteAllowedAsync(outlet, ct);

        // The key union covers created menus (only in after) and deleted menus (only in before).
        // The record's key is the new menu's SyncId, or the old one's when the menu was deleted.
        if (outbox is not null)
            foreach (var id in before.Keys.Union(after.Keys))
            {
                before.TryGetValue(id, out var oldMenu);
                after.TryGetValue(id, out var newMenu);
                var snapshot = new OutletCatalogSnapshotDto
                {
                    Kind = "Menu",
                    ClientTenantId = tenant.Value,
                    OutletId = outlet,
                    MenuBefore = oldMenu is null ? null : OutletSnapshotScalars.Copy(oldMenu),
                    MenuAfter = newMenu is null ? null : OutletSnapshotScalars.Copy(newMenu),
                    MenuCategoriesBefore = oldMenu?.Categories.OrderBy(x => x.CategoryId).Select(OutletSnapshotScalars.Copy).ToList() ?? [],
                    MenuCategoriesAfter = newMenu?.Categories.OrderBy(x => x.CategoryId).Select(OutletSnapshotScalars.Copy).ToList() ?? [],
                    MenuProductsBefore = oldMenu?.Products.OrderBy(x => x.ProductId).Select(OutletSnapshotScalars.Copy).ToList() ?? [],
                    MenuProductsAfter = newMenu?.Products.OrderBy(x => x.ProductId).Select(OutletSnapshotScalars.Copy).ToList() ?? []
                };

                // Copies are sorted by CategoryId and ProductId so row order alone never counts as
                // a change. A menu whose JSON is identical before and after records nothing.
                if (JsonSerializer.Serialize(new { Menu = snapshot.MenuBefore, Categories = snapshot.MenuCategoriesBefore, Products = snapshot.MenuProductsBefore })
                    != JsonSerializer.Serialize(new { Menu = snapshot.MenuAfter, Categories = snapshot.MenuCategoriesAfter, Products = snapshot.MenuProductsAfter }))
                    await outbox.RecordAsync("Catalog", "Snapshot", (newMenu ?? oldMenu)!.SyncId.ToString(), snapshot, ct);
            }

        await tx.CommitAsync(ct);
        return result;
    }
}

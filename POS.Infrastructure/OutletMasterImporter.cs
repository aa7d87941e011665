using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using System.Text.Json;

namespace POS.Infrastructure;

internal static partial class OutletMasterImporter
{
    /// <summary>
    /// Any entity other than Customer is read as a supplier snapshot; a JSON null payload throws
    /// instead of applying nothing.
    /// </summary>
    public static async Task<int?> ApplyAsync(PosDbContext db, string entity, string json, int tenant, CancellationToken ct)
    {
        if (entity == "Customer")
        {
            var snapshot = JsonSerializer.Deserialize<OutletCustomerSnapshotDto>(json) ?? throw new InvalidOperationException("Missing customer snapshot.");
            return await ApplyEntity(db, db.Customers, snapshot.Before, snapshot.After, tenant, ct);
        }
        var supplier = JsonSerializer.Deserialize<OutletSupplierSnapshotDto>(json) ?? throw new InvalidOperationException("Missing supplier snapshot.");
        return await ApplyEntity(db, db.Suppliers, supplier.Before, supplier.After, tenant, ct);
    }

    /// <summary>
    /// Applies one master row from an outlet snapshot: the row is found by its sync id within the
    /// tenant, an after image is inserted or copied over it (keeping the cloud id), and a missing
    /// after image deletes it. Returns the cloud id, or null after a delete.
    /// </summary>
    private static async Task<int?> ApplyEntity<T>(PosDbContext db, DbSet<T> set, T? before, T? after, int tenant, CancellationToken ct)
        where T : class, new()
    {
        var source = after ?? before ?? throw new InvalidOperationException("Master snapshot has no row.");
        var syncId = (Guid)(Scalar(source, "SyncId") ?? Guid.Empty);
        if (syncId == Guid.Empty || (before is not null && after is not null && !Equals(Scalar(before, "SyncId"), syncId)))
            throw new InvalidOperationException("Master snapshot identity is missing or changed.");
        if (Convert.ToInt32(Scalar(source, "ClientTenantId") ?? 0) != tenant)
            throw new InvalidOperationException("Master snapshot belongs to another tenant.");
        var current = (await set.Where(x => EF.Property<Guid>(x, "SyncId") == syncId).ToListAsync(ct))
            .SingleOrDefault(x => Convert.ToInt32(Scalar(x, "ClientTenantId") ?? 0) == tenant);
        if (after is null)
        {
            if (current is not null) set.Remove(current);
            await db.SaveChangesAsync(ct);
            return null;
        }
        var target = current ?? new T();
        // Every scalar column is taken from the outlet's image except the cloud's own key.
        foreach (var property in typeof(T).GetProperties().Where(x => x.CanRead && x.CanWrite && x.Name != "Id" &&
                     db.Model.FindEntityType(typeof(T))?.FindProperty(x.Name) is not null))
            property.SetValue(target, property.GetValue(after));
        if (current is null) set.Add(target);
        await db.SaveChangesAsync(ct);
        return Convert.ToInt32(Scalar(target, "Id"));
    }

    private static object? Scalar(object entity, string name) => entity.GetType().GetProperty(name)?.GetValue(entity);
}

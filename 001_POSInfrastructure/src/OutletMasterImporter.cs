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
}

/*
 * Translates integer catalog ids inside JSON payloads into SyncId Guids and back. References walks
 * a JSON tree and yields every positive id under a known property name or its plural "Ids" array,
 * each with a setter that rewrites it in place. CaptureAsync turns a payload into a manifest
 * pairing each distinct (kind, id) with its SyncId. ResolveAsync uses such a manifest to replace
 * each id with the row id holding that SyncId in the given tenant and outlet, both directions
 * going through Query.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure;

public static class OutletCatalogIdentity
{
    /// <summary>
    /// Ordinal comparison means property names must match case exactly, so "productId" is not
    /// recognised.
    /// </summary>
    static readonly Dictionary<string, string> Kinds = new(StringComparer.Ordinal)
    {
        ["ProductId"] = "Product", ["ProductVariantId"] = "Variant", ["CategoryId"] = "Category",
        ["ParentCategoryId"] = "Category", ["DiningTableId"] = "Table", ["MenuId"] = "Menu"
    };
    public sealed class CatalogRow { public int Id { get; set; } public Guid SyncId { get; set; } }
    static IEnumerable<(string Kind, int Id, Action<int> Replace)> References(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            foreach (var item in obj.ToArray())
            {
                // A scalar match yields a setter that overwrites the property itself; non-integer,
                // zero or negative values yield nothing.
                if (Kinds.TryGetValue(item.Key, out var single) && item.Value is JsonValue value && value.TryGetValue<int>(out var id) && id > 0)
                    yield return (single, id, replacement => obj[item.Key] = replacement);
                // "CategoryIds" minus its last character is "CategoryId", so an array [3, 7]
                // yields (Category, 3) and (Category, 7).
                if (item.Key.EndsWith("Ids", StringComparison.Ordinal) && Kinds.TryGetValue(item.Key[..^1], out var listKind) && item.Value is JsonArray ids)
                    for (var index = 0; index < ids.Count; index++)
                        if (ids[index] is JsonValue listValue && listValue.TryGetValue<int>(out id) && id > 0) { var position = index; yield return (listKind, id, replacement => ids[position] = replacement); }
                // Recursing into every value finds ids at any depth.
                foreach (var reference in References(item.Value)) yield return reference;
            }
        }
        else if (node is JsonArray array) foreach (var child in array) foreach (var reference in References(child)) yield return reference;
    }
    public static async Task<List<OutletCatalogReference>> CaptureAsync(PosDbContext db, object payload, int tenant, int outlet, CancellationToken ct)
    {
        var inline = new List<OutletCatalogReference>();
        // Only snapshot payloads get compatibility references and inline SyncIds; other payloads
        // depend on database lookups alone.
        if (payload is OutletCatalogSnapshotDto snapshot)
        {
            snapshot.CompatibilityReferences = [];
            foreach (var id in new int?[] { snapshot.ProductBefore?.CompatibilityGroupId, snapshot.ProductAfter?.CompatibilityGroupId }.Where(x => x.HasValue && x > 0).Select(x => x!.Value).Distinct())
            {
                // SingleAsync throws unless exactly one group with this id belongs to the tenant
                // or has no tenant.
                var group = await db.ProductCompatibilityGroups.IgnoreQueryFilters().AsNoTracking().SingleAsync(x => x.Id == id && (x.ClientTenantId == tenant || x.ClientTenantId == null), ct);
                if (string.IsNullOrWhiteSpace(group.Code)) throw new InvalidOperationException("Compatibility group has no stable code.");
                snapshot.CompatibilityReferences.Add(new(id, group.ClientTenantId, group.Code));
            }
            // These inline SyncIds are checked before the database; if both images share an id,
            // the before entry is found first.
            foreach (var product in new[] { snapshot.ProductBefore, snapshot.ProductAfter }.Where(x => x != null)!)
                inline.Add(new("Product", product.Id, product.SyncId));
            foreach (var variant in snapshot.VariantsBefore.Concat(snapshot.VariantsAfter))
                inline.Add(new("Variant", variant.Id, variant.SyncId));
            foreach (var menu in new[] { snapshot.MenuBefore, snapshot.MenuAfter }.Where(x => x != null)!)
                inline.Add(new("Menu", menu.Id, menu.SyncId));
        }
        var result = new List<OutletCatalogReference>();
        // Each distinct (kind, id) pair gets one manifest entry, however often it occurs.
        foreach (var key in References(JsonSerializer.SerializeToNode(payload)!).Select(x => (x.Kind, x.Id)).Distinct())
        {
            var current = inline.FirstOrDefault(x => x.Kind == key.Kind && x.LocalId == key.Id)?.SyncId
                          ?? await Query(db, key.Kind, tenant, outlet).Where(x => x.Id == key.Id).Select(x => x.SyncId).SingleAsync(ct);
            result.Add(new(key.Kind, key.Id, current));
        }
        return result;
    }
    /// <summary>
    /// Products and variants without an OutletId reach the outlet through their category; tables
    /// and menus check the tenant through their outlet.
    /// </summary>
    public static IQueryable<CatalogRow> Query(PosDbContext db, string kind, int tenant, int outlet) => kind switch
    {
        "Product" => db.Products.Where(x => x.ClientTenantId == tenant && (x.OutletId == outlet || (x.OutletId == null && x.Category != null && x.Category.OutletId == outlet))).Select(x => new CatalogRow { Id = x.Id, SyncId = x.SyncId }),
        "Variant" => db.ProductVariants.Where(x => x.ClientTenantId == tenant && (x.OutletId == outlet || (x.OutletId == null && x.Product != null && x.Product.Category != null && x.Product.Category.OutletId == outlet))).Select(x => new CatalogRow { Id = x.Id, SyncId = x.SyncId }),
        "Category" => db.Categories.Where(x => x.ClientTenantId == tenant && x.OutletId == outlet).Select(x => new CatalogRow { Id = x.Id, SyncId = x.SyncId }),
        "Table" => db.DiningTables.Where(x => x.OutletId == outlet && x.Outlet.ClientTenantId == tenant).Select(x => new CatalogRow { Id = x.Id, SyncId = x.SyncId }),
        "Menu" => db.Menus.Where(x => x.OutletId == outlet && x.Outlet.ClientTenantId == tenant).Select(x => new CatalogRow { Id = x.Id, SyncId = x.SyncId }),
        _ => throw new InvalidOperationException("Unsupported catalog identity kind.")
    };
    public static async Task<string> ResolveAsync(PosDbContext db, string json, List<OutletCatalogReference> references, int tenant, int outlet, CancellationToken ct)
    {
        var node = JsonNode.Parse(json)!;
        // Rejects empty SyncIds, non-positive local ids and duplicate (kind, id) entries.
        if (references.Any(x => x.SyncId == Guid.Empty || x.LocalId <= 0) || references.GroupBy(x => (x.Kind, x.LocalId)).Any(x => x.Count() > 1)) throw new InvalidOperationException("Invalid catalog reference manifest.");
        var ids = new Dictionary<(string Kind, int Id), int>();
        // ToArray completes the walk before any setter changes the tree.
        foreach (var reference in References(node).ToArray())
        {
            var key = (reference.Kind, reference.Id);
            // Caching means a repeated reference costs one query.
            if (!ids.TryGetValue(key, out var id))
            {
                var identity = references.SingleOrDefault(x => x.Kind == key.Kind && x.LocalId == key.Id) ?? throw new InvalidOperationException("Catalog reference identity is missing.");
                // SingleAsync throws when no row in this tenant and outlet has that SyncId.
                id = await Query(db, identity.Kind, tenant, outlet).Where(x => x.SyncId == identity.SyncId).Select(x => x.Id).SingleAsync(ct);
                ids[key] = id;
            }
            reference.Replace(id);
        }
        return node.ToJsonString();
    }
}

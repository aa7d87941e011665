/*
 * Carries one page of product search results with its total, plus catalogue and compatible counts
 * that start at -1 until set.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public sealed class ProductCatalogSearchData
{
    public List<Product> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int CatalogCount { get; set; } = -1;
    public int CompatibleCount { get; set; } = -1;
}

using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public sealed class DashboardRepository : IDashboardRepository
{
    private readonly PosDbContext _db;
    private readonly ICurrentUserContext _currentUser;

    public DashboardRepository(PosDbContext db, ICurrentUserContext currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken token = default)
    {
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Null means no tenant filter: super admins always get it, and so does a non-super-admin
        // whose ClientTenantId is unset.
        int? tenantId = _currentUser.IsSuperAdmin ? null : _currentUser.ClientTenantId;

        var productsQuery = _db.Products.AsNoTracking().Where(x => !x.IsDeleted);
        if (tenantId.HasValue)
            productsQuery = productsQuery.Where(x => x.ClientTenantId == tenantId.Value);

        var categoriesQuery = _db.Categories
            .AsNoTracking()
            .Where(x => !x.IsDeleted && (!tenantId.HasValue || x.ClientTenantId == tenantId.Value));

        var customersQuery = _db.Customers
            .AsNoTracking()
            .Where(x => !x.IsDeleted && (!tenantId.HasValue || x.ClientTenantId == tenantId.Value));

        var invoiceQuery = _db.Invoices
            .AsNoTracking()
            .Where(x => !x.IsDeleted && (!tenantId.HasValue || x.ClientTenantId == tenantId.Value));
        var operatingExpenseQuery = _db.OperatingExpenses
            .AsNoTracking()
            .Where(x => !tenantId.HasValue || x.ClientTenantId == tenantId.Value);

        // Expenses are loaded into memory once, because their sync ids feed the shared adjustment
        // and the day and month totals are summed from this list.
        var expenses = await operatingExpenseQuery.ToListAsync(token);
        // Sync ids of deleted expenses are kept too, so their shared adjustments still count.
        var sharedIds = expenses.Select(x => x.SyncId).Distinct().ToArray();
        // Casting to decimal? makes SumAsync return null on no rows, which becomes 0. Without a
        // tenant the adjustment is 0.
        var sharedAdjustment = tenantId.HasValue
            ? await _db.SharedRecordAccesses
                .AsNoTracking()
                .Where(x => x.ClientTenantId == tenantId.Value && x.EntityType == "OperatingExpense" && sharedIds.Contains(x.RecordSyncId))
                .Select(x => (decimal?)x.AmountAdjustment)
                .SumAsync(token) ?? 0
            : 0;
        // The same whole adjustment is added to both the day and the month total, not split by
        // date. With 50 spent today and an adjustment of 10, today shows 60.
        var todayExpense = expenses
            .Where(x => !x.IsDeleted && x.ExpenseDate >= today && x.ExpenseDate < tomorrow)
            .Sum(x => x.Amount) + (_currentUser.IsSuperAdmin ? 0 : sharedAdjustment);
        var monthExpense = expenses
            .Where(x => !x.IsDeleted && x.ExpenseDate >= monthStart && x.ExpenseDate < tomorrow)
            .Sum(x => x.Amount) + (_currentUser.IsSuperAdmin ? 0 : sharedAdjustment);

        var lowStockQuery = _db.ProductClientStocks
            .AsNoTracking()
            .Where(x => !x.IsDeleted && x.SaleUnit == SaleUnit.Unit)
            .Where(x => tenantId.HasValue ? x.ClientTenantId == tenantId.Value : !x.ClientTenantId.HasValue)
            .Where(x => x.MinimumStockThreshold > 0 && x.StockQuantity <= x.MinimumStockThreshold)
            .Join(
                _db.Products.Where(product => !product.IsDeleted),
                stock => stock.ProductId,
                product => product.Id,
                (stock, product) => new { Product = product, stock.StockQuantity });

        // Only the first 10 by name are listed, while LowStockProductsCount counts them all.
        // Fields the dashboard does not use are filled with fixed values.
        var lowStockProducts = await lowStockQuery
            .OrderBy(x => x.Product.Name)
            .Take(10)
            .Select(x => new InventoryProductDto
            {
                Id = x.Product.Id,
                Name = x.Product.Name,
                Sku = null,
                Barcode = null,
                Type = "Sell",
                CategoryId = null,
                CategoryName = x.Product.Category == null ? "" : x.Product.Category.Name,
                SaleUnit = null,
                SalePrice = x.Product.SalePrice,
                CostPrice = 0m,
                MinimumStockThreshold = x.Product.MinimumStockThreshold,
                IsActive = true,
                IsDeleted = false,
                CurrentStock = x.StockQuantity,
                HasStockRecord = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
            })
            .ToListAsync(token);

        // Newest 10 invoices for the tenant, deleted ones excluded.
        var recentInvoices = await invoiceQuery
            .OrderByDescending(x => x.CreatedAt)
            .Take(10)
            .Select(x => new InvoiceListDto
            {
                Id = x.Id,
                SyncId = x.SyncId,
                InvoiceNumber = x.InvoiceNumber,
                Type = (int)x.Type,
                CustomerId = x.CustomerId,
                CreatedAt = x.CreatedAt,
                TotalAmount = x.TotalAmount,
                TaxAmount = x.TaxAmount,
                DiscountAmount = x.DiscountAmount,
                Status = (int)x.Status,
                ReferenceInvoiceId = x.ReferenceInvoiceId,
                PendingSyncCount = x.PendingSyncCount,
                CustomerName = x.Customer == null ? null : x.Customer.Name,
                IsDeleted = x.IsDeleted,
                DeletedAt = x.DeletedAt,
                UpdatedAt = x.UpdatedAt
            })
            .ToListAsync(token);

        // Each count and sum is a separate query awaited in turn; one DbContext cannot run two
        // queries at once.
        return new DashboardSummaryDto
        {
            TotalProducts = await productsQuery.CountAsync(token),
            TotalCategories = await categoriesQuery.CountAsync(token),
            TotalCustomers = await customersQuery.CountAsync(token),

            TodayInvoicesCount = await invoiceQuery
                .Where(x => x.CreatedAt >= today && x.CreatedAt < tomorrow)
                .CountAsync(token),

            TodayPendingInvoicesCount = await invoiceQuery
                .Where(x => x.Status == InvoiceStatus.Pending
                            && x.CreatedAt >= today
                            && x.CreatedAt < tomorrow)
                .CountAsync(token),

            TodayApprovedInvoicesCount = await invoiceQuery
                .Where(x => x.Status == InvoiceStatus.Approved
                            && x.CreatedAt >= today
                            && x.CreatedAt < tomorrow)
                .CountAsync(token),

            TodaySales = await invoiceQuery
                .Where(x => x.CreatedAt >= today && x.CreatedAt < tomorrow)
                .SumAsync(x => (decimal?)x.TotalAmount, token) ?? 0m,
            MonthSales = await invoiceQuery
                .Where(x => x.CreatedAt >= monthStart && x.CreatedAt < tomorrow)
                .SumAsync(x => (decimal?)x.TotalAmount, token) ?? 0m,

            PendingReceivables = await invoiceQuery
                .Where(x => x.TotalAmount > 0)
                .Select(x => x.TotalAmount
                    - (x.Payments!
                        .Where(payment => tenantId.HasValue ? payment.ClientTenantId == tenantId.Value : !payment.IsDeleted)
                        .SelectMany(payment => payment.Allocations!)
                        .Where(allocation => tenantId.HasValue ? allocation.ClientTenantId == tenantId.Value : !allocation.IsDeleted)
                        .Sum(allocation => (decimal?)allocation.AmountApplied) ?? 0m)
                    - (x.ReceivableAllocations!
                        .Where(allocation => tenantId.HasValue ? allocation.ClientTenantId == tenantId.Value : !allocation.IsDeleted)
                        .Sum(allocation => (decimal?)allocation.AmountApplied) ?? 0m))
                .Where(balance => balance > 0)
                .SumAsync(balance => (decimal?)balance, token) ?? 0m,
            LowStockProductsCount = await lowStockQuery.CountAsync(token),
            TodayOperatingExpense = todayExpense,
            MonthOperatingExpense = monthExpense,
            SharedExpenseAdjustment = _currentUser.IsSuperAdmin ? 0 : sharedAdjustment,

            LowStockProducts = lowStockProducts,
            RecentInvoices = recentInvoices
        };
    }
}

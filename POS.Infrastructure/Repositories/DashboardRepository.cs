/*
 * Gathers the dashboard figures for the current user into one summary, each scoped to that user's
 * tenant unless the user is a super admin. GetSummaryAsync first fixes the day and month bounds
 * and the tenant filter. It then builds read-only base queries that later steps narrow by date,
 * payment status or stock level, and awaits each count, sum and short list one after another on
 * the same context. Pending receivables come from raw SQL: the interpolated tenantId is sent as a
 * parameter, and when it is null the IS NULL test admits every tenant. For example, a sale of 100
 * with 60 paid and 30 allocated leaves 10 owed.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;

namespace POS.Infrastructure.Repositories;

public sealed class DashboardRepository : IDashboardRepository
{
    private readonly PosDbContext _db;
    /// <summary>
    /// Decides tenant scope and whether the user is a super admin.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;

    public DashboardRepository(PosDbContext db, ICurrentUserContext currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken token = default)
    {
        // DateTime.Today is midnight of the current local date. Each window runs from its start up
        // to, but not including, tomorrow's midnight. For example, on day 15 of a month, the month
        // window covers days 1 through 15 in full.
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Null means no tenant filter, which only super admins get. A non-super-admin whose
        // ClientTenantId is unset filters on 0, which matches no tenant.
        int? tenantId = _currentUser.IsSuperAdmin ? null : _currentUser.ClientTenantId ?? 0;

        var productsQuery = _db.Products.AsNoTracking().Where(x => x.IsActive);
        // Products add a separate Where only when a tenant applies. The other base queries put the
        // same test inside one predicate, which gives the same rows.
        if (tenantId.HasValue)
            productsQuery = productsQuery.Where(x => x.ClientTenantId == tenantId.Value);

        var categoriesQuery = _db.Categories
            .AsNoTracking()
            .Where(x => x.IsActive && (!tenantId.HasValue || x.ClientTenantId == tenantId.Value));

        var customersQuery = _db.Customers
            .AsNoTracking()
            .Where(x => x.IsActive && (!tenantId.HasValue || x.ClientTenantId == tenantId.Value));

        // Sales returns are credit notes, so only sales count as invoices here.
        var invoiceQuery = _db.Invoices
            .AsNoTracking()
            .Where(x => !x.IsSalesReturn && (!tenantId.HasValue || x.ClientTenantId == tenantId.Value));
        var operatingExpenseQuery = _db.OperatingExpenses
            .AsNoTracking()
            .Where(x => !x.IsDeleted && (!tenantId.HasValue || x.ClientTenantId == tenantId.Value));

        // Casting Amount to decimal? lets SumAsync return null when no expense rows match, and ??
        // 0m turns that into zero. Sales totals below use the same pattern.
        var todayExpense = await operatingExpenseQuery
            .Where(x => x.ExpenseDate >= today && x.ExpenseDate < tomorrow)
            .SumAsync(x => (decimal?)x.Amount, token) ?? 0m;
        var monthExpense = await operatingExpenseQuery
            .Where(x => x.ExpenseDate >= monthStart && x.ExpenseDate < tomorrow)
            .SumAsync(x => (decimal?)x.Amount, token) ?? 0m;

        // A stock row is low when a tracked, active product with a reorder level holds no more
        // than that level at its outlet.
        var lowStockQuery = _db.InventoryBalances
            .AsNoTracking()
            .Where(x => x.Product != null && x.Product.IsActive && x.Product.TrackStock && x.Product.ReorderLevel > 0 &&
                        x.Quantity <= x.Product.ReorderLevel &&
                        (!tenantId.HasValue || x.Product.ClientTenantId == tenantId.Value));

        // Lists only the first ten low rows by product name. LowStockProductsCount counts the
        // unlimited query, so the count can exceed this list's length. TrackStock, IsLowStock and
        // IsActive are set to true because the filter already requires them. A quantity of zero or
        // less marks the row out of stock.
        var lowStockProducts = await lowStockQuery
            .OrderBy(x => x.Product!.Name)
            .Take(10)
            .Select(x => new InventoryProductDto
            {
                ProductId = x.ProductId,
                ProductVariantId = x.ProductVariantId,
                ProductName = x.Product!.Name,
                VariantName = x.ProductVariant == null ? "" : x.ProductVariant.Name,
                DisplayName = x.ProductVariant == null ? x.Product.Name : x.Product.Name + " / " + x.ProductVariant.Name,
                Barcode = x.Product.Barcode,
                CategoryName = x.Product.Category == null ? "" : x.Product.Category.Name,
                TrackingMode = x.Product.TrackingMode,
                PurchasePrice = x.Product.PurchasePrice,
                SellingPrice = x.Product.SellingPrice,
                StockQuantity = x.Quantity,
                ReorderLevel = x.Product.ReorderLevel,
                TrackStock = true,
                IsLowStock = true,
                IsActive = true,
                IsOutOfStock = x.Quantity <= 0
            })
            .ToListAsync(token);

        // Lists the ten most recent sales by InvoiceDate. Sales returns are already excluded by
        // invoiceQuery.
        var recentInvoices = await invoiceQuery
            .OrderByDescending(x => x.InvoiceDate)
            .Take(10)
            .Select(x => new InvoiceListDto
            {
                Id = x.Id,
                InvoiceNumber = x.InvoiceNumber,
                OutletId = x.OutletId,
                CustomerName = x.Customer == null ? "" : x.Customer.Name,
                ServiceMode = x.ServiceMode,
                InvoiceDate = x.InvoiceDate,
                SubTotal = x.SubTotal,
                Discount = x.Discount,
                Tax = x.Tax,
                GrandTotal = x.GrandTotal
            })
            .ToListAsync(token);

        // What is still owed on each sale after its payments and receivable allocations; fully
        // paid or overpaid invoices add nothing.
        var pendingReceivables = await _db.Database.SqlQuery<decimal>($@"SELECT CAST(COALESCE(SUM(CASE WHEN b.Balance>0 THEN b.Balance ELSE 0 END),0) AS decimal(18,2)) AS Value
FROM (SELECT i.GrandTotal
        -COALESCE((SELECT SUM(p.Amount) FROM dbo.Payments p WHERE p.InvoiceId=i.Id),0)
        -COALESCE((SELECT SUM(a.Amount) FROM dbo.ReceivableAllocations a WHERE a.InvoiceId=i.Id),0) Balance
      FROM dbo.Invoices i WHERE i.IsSalesReturn=0 AND ({tenantId} IS NULL OR i.ClientTenantId={tenantId})) b").SingleAsync(token);

        // Each count and sum here runs as its own query, in order. Today's pending and approved
        // counts split TodayInvoicesCount on whether PaymentStatus is Paid, so together they add
        // up to it. MonthSales covers the month so far and includes today's sales.
        return new DashboardSummaryDto
        {
            TotalProducts = await productsQuery.CountAsync(token),
            TotalCategories = await categoriesQuery.CountAsync(token),
            TotalCustomers = await customersQuery.CountAsync(token),

            TodayInvoicesCount = await invoiceQuery
                .Where(x => x.InvoiceDate >= today && x.InvoiceDate < tomorrow)
                .CountAsync(token),

            // Pending means not yet fully paid; approved means settled.
            TodayPendingInvoicesCount = await invoiceQuery
                .Where(x => x.PaymentStatus != PaymentStatus.Paid
                            && x.InvoiceDate >= today
                            && x.InvoiceDate < tomorrow)
                .CountAsync(token),

            TodayApprovedInvoicesCount = await invoiceQuery
                .Where(x => x.PaymentStatus == PaymentStatus.Paid
                            && x.InvoiceDate >= today
                            && x.InvoiceDate < tomorrow)
                .CountAsync(token),

            TodaySales = await invoiceQuery
                .Where(x => x.InvoiceDate >= today && x.InvoiceDate < tomorrow)
                .SumAsync(x => (decimal?)x.GrandTotal, token) ?? 0m,
            MonthSales = await invoiceQuery
                .Where(x => x.InvoiceDate >= monthStart && x.InvoiceDate < tomorrow)
                .SumAsync(x => (decimal?)x.GrandTotal, token) ?? 0m,

            PendingReceivables = pendingReceivables,
            LowStockProductsCount = await lowStockQuery.CountAsync(token),
            TodayOperatingExpense = todayExpense,
            MonthOperatingExpense = monthExpense,

            LowStockProducts = lowStockProducts,
            RecentInvoices = recentInvoices
        };
    }
}

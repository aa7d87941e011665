using Microsoft.Extensions.DependencyInjection;
using POS.Application.Interfaces.Services;
using POS.Application.Services;

namespace POS.Application;

/// <summary>
/// Registers the application services. Repositories and the services implemented outside this
/// project are registered by Infrastructure and the host.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// The Null offline recorder, operational-mode guard and replay context are defaults; an
    /// Outlet Hub registers its own afterwards, and the last registration wins. Returns the same
    /// collection for chaining.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddScoped<IOfflineOperationRecorder, NullOfflineOperationRecorder>();
        services.AddScoped<IOutletOperationalModeGuard, NullOutletOperationalModeGuard>();
        services.AddScoped<IOutletReplayContext, NullOutletReplayContext>();

        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IDashboardService, DashboardService>();
        services.AddScoped<IDigitalMenuService, DigitalMenuService>();
        services.AddScoped<IFinancialAccountService, FinancialAccountService>();
        services.AddScoped<IGrnService, GrnService>();
        services.AddScoped<IGstComplianceService, GstComplianceService>();
        services.AddScoped<IInventoryService, InventoryService>();
        services.AddScoped<IInvoiceService, InvoiceService>();
        services.AddScoped<IJobsheetService, JobsheetService>();
        services.AddScoped<IOperatingExpenseService, OperatingExpenseService>();
        services.AddScoped<IOwnerAdminService, OwnerAdminService>();
        services.AddScoped<IParkedBillService, ParkedBillService>();
        services.AddScoped<IPaymentProviderService, PaymentProviderService>();
        services.AddScoped<IPrintDispatchService, PrintDispatchService>();
        services.AddScoped<IProductCatalogCopyService, ProductCatalogCopyService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IPurchaseOrderService, PurchaseOrderService>();
        services.AddScoped<IShiftRosterService, ShiftRosterService>();
        services.AddScoped<IShiftService, ShiftService>();
        services.AddScoped<ITableOrderService, TableOrderService>();

        return services;
    }
}

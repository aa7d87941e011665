/*
 * Registers the infrastructure layer's services and prepares the database at startup.
 * AddInfrastructure first checks that a connection string is configured. It then wires the
 * database environment, the EF Core context and its interceptors, the repositories, the outlet
 * services, the billing and notification HTTP clients, and an SMS transport chosen per scope. The
 * database context and the outlet services take their connection string from
 * IPosDatabaseEnvironment, not from configuration, so that registration drives all of them.
 * InitialiseDatabaseAsync needs a provider built from these registrations; it applies migrations
 * and then refreshes OutletSchemaReplication.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using POS.Infrastructure.Data;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Repositories;
using POS.Infrastructure.Billing;

namespace POS.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // This only checks the configuration key, and a blank or whitespace-only value also
        // throws. The context and the outlet services read
        // IPosDatabaseEnvironment.ConnectionString instead.
        if (string.IsNullOrWhiteSpace(configuration.GetConnectionString("DefaultConnection")))
        {
            throw new InvalidOperationException("ConnectionStrings:DefaultConnection must be configured.");
        }

        // TryAddScoped keeps any IPosDatabaseEnvironment registered before this call, so that one
        // would supply the connection string for every factory below.
        services.TryAddScoped<IPosDatabaseEnvironment, ConfigurationPosDatabaseEnvironment>();
        // As a singleton, one processor instance is shared by all scopes for the life of the
        // container.
        services.AddSingleton<POS.Application.Interfaces.Services.ICataloguePhotoProcessor,
            CataloguePhotoProcessor>();
        // Scoped so that each context built in a scope gets that scope's interceptor, which the
        // AddDbContext lambda below resolves.
        services.AddScoped<TenantSessionConnectionInterceptor>();
        services.AddScoped<OutletTransactionImporter>();
        services.AddScoped<OutletStockTransferService>();
        services.AddScoped<CustomOrderService>();
        // These factories read the connection string when each scope first resolves the service,
        // so they follow whatever environment that scope resolves.
        services.AddScoped(serviceProvider => new OutletSchemaReplication(
            serviceProvider.GetRequiredService<IPosDatabaseEnvironment>().ConnectionString));
        services.AddScoped(serviceProvider => new OutletRecoveryService(
            serviceProvider.GetRequiredService<IPosDatabaseEnvironment>().ConnectionString));
        services.AddScoped(serviceProvider => new OutletReconciliationService(
            serviceProvider.GetRequiredService<IPosDatabaseEnvironment>().ConnectionString));
        services.AddScoped(serviceProvider => new OutletRecordRecoveryService(
            serviceProvider.GetRequiredService<IPosDatabaseEnvironment>().ConnectionString));
        services.AddDbContext<PosDbContext>((serviceProvider, options) =>
        {
            options.UseSqlServer(serviceProvider.GetRequiredService<IPosDatabaseEnvironment>().ConnectionString)
                .AddInterceptors(serviceProvider.GetRequiredService<TenantSessionConnectionInterceptor>())
                .ConfigureWarnings(warnings => warnings.Ignore(RelationalEventId.PendingModelChangesWarning));
            // GetService rather than GetRequiredService makes the barrier optional. Without one,
            // the context runs with only the tenant session interceptor.
            var barrier = serviceProvider.GetService<IOutletHubTransactionBarrier>();
            if (barrier is not null)
            {
                options.AddInterceptors(barrier);
            }
        });

        services.AddScoped<ICategoryRepository, CategoryRepository>();
        services.AddScoped<ICustomerRepository, CustomerRepository>();
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<IInvoiceRepository, InvoiceRepository>();
        services.AddScoped<IGstComplianceRepository, GstComplianceRepository>();
        services.AddScoped<IDashboardRepository, DashboardRepository>();
        services.AddScoped<IParkedBillRepository, ParkedBillRepository>();
        services.AddScoped<IShiftRepository, ShiftRepository>();
        services.AddScoped<IShiftRosterRepository, ShiftRosterRepository>();
        services.AddScoped<IStockMovementRepository, StockMovementRepository>();
        services.AddScoped<IRetailInventoryRepository, RetailInventoryRepository>();
        services.AddScoped<ITenantFeatureRepository, TenantFeatureRepository>();
        services.AddScoped<IGrnRepository, GrnRepository>();
        services.AddScoped<IPurchaseOrderRepository, PurchaseOrderRepository>();
        services.AddScoped<ITableOrderRepository, TableOrderRepository>();
        services.AddScoped<IDigitalMenuRepository, DigitalMenuRepository>();
        services.AddScoped<IOwnerAdminRepository, OwnerAdminRepository>();
        // If the SubscriptionRazorpay section is missing, the bound options keep their default
        // values.
        services.Configure<SubscriptionRazorpayOptions>(
            configuration.GetSection("SubscriptionRazorpay"));
        // Redirects are not followed, so a 3xx response reaches the caller as it is. Relative
        // request URIs resolve against the base address.
        services.AddHttpClient("Subscription.Razorpay", client =>
        {
            client.BaseAddress = new Uri("https://api.razorpay.com/v1/");
            client.Timeout = TimeSpan.FromSeconds(30);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        services.AddScoped<ISubscriptionPaymentGateway, RazorpaySubscriptionGateway>();
        services.AddScoped<SubscriptionBillingService>();
        services.Configure<PaymentNotificationOptions>(
            configuration.GetSection("PlatformPaymentNotifications"));

        // This client has no base address, so callers must send absolute URIs. Requests give up
        // after 25 seconds.
        services.AddHttpClient("Platform.PaymentEmail", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(25);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        services.AddScoped<IPaymentNotificationTransport, PaymentNotificationTransport>();
        services.AddScoped<PaymentNotificationService>();
        services.AddScoped<DemoRequestEmailSender>();
        services.AddScoped<PlatformBillingService>();
        services.AddScoped<IPrintJobRepository, PrintJobRepository>();
        services.AddScoped<IOperatingExpenseRepository, OperatingExpenseRepository>();
        services.AddScoped<IJobsheetRepository, JobsheetRepository>();
        services.Configure<POS.Infrastructure.Messaging.SmsOptions>(
            configuration.GetSection("Sms"));
        services.AddScoped<POS.Infrastructure.Messaging.SmsProviderSettingsService>();
        services.AddHttpClient("Sms.MSG91",
            client => client.Timeout = TimeSpan.FromSeconds(20))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false
            });
        // The factory runs only when Resolve selects "MSG91". It reads the API key from
        // SmsProviderSettingsService at that moment, not at registration time.
        services.AddSingleton(new POS.Infrastructure.Messaging.SmsProviderRegistration(
            "MSG91",
            serviceProvider => new POS.Infrastructure.Messaging.Msg91SmsTransport(
                serviceProvider.GetRequiredService<IHttpClientFactory>()
                    .CreateClient("Sms.MSG91"),
                serviceProvider.GetRequiredService<POS.Infrastructure.Messaging.SmsProviderSettingsService>()
                    .ApiKey())));

        // Selection order, for example: a test environment with Provider "MSG91" and UseLocalInbox
        // false gets the unconfigured transport. Outside test, Provider "localinbox" (any casing)
        // or UseLocalInbox true resolves "LocalInbox". Otherwise the stored runtime settings
        // decide.
        services.AddScoped<POS.Infrastructure.Messaging.ISmsTransport>(serviceProvider =>
        {
            var options = serviceProvider.GetRequiredService<IOptions<POS.Infrastructure.Messaging.SmsOptions>>().Value;
            if (serviceProvider.GetRequiredService<IPosDatabaseEnvironment>().IsTest
                && !options.UseLocalInbox
                && !options.Provider.Equals("LocalInbox", StringComparison.OrdinalIgnoreCase))
                return new POS.Infrastructure.Messaging.UnconfiguredSmsTransport();

            if (options.UseLocalInbox
                || options.Provider.Equals("LocalInbox", StringComparison.OrdinalIgnoreCase))
                return POS.Infrastructure.Messaging.SmsProviderRegistration.Resolve(
                    serviceProvider, "LocalInbox");

            // Runtime settings come from the settings service, not from SmsOptions, so the
            // provider can differ from the configured Provider value.
            var runtime = serviceProvider.GetRequiredService<
                POS.Infrastructure.Messaging.SmsProviderSettingsService>().Runtime();
            try
            {
                // Disabled runtime settings resolve the "Disabled" name, whatever provider is
                // stored.
                return POS.Infrastructure.Messaging.SmsProviderRegistration.Resolve(serviceProvider,
                    runtime.Enabled ? runtime.Provider : "Disabled");
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return new POS.Infrastructure.Messaging.UnconfiguredSmsTransport();
            }
        });
        services.AddScoped<POS.Infrastructure.Messaging.SmsSetupService>();
        services.AddScoped<POS.Infrastructure.Messaging.SmsPasswordService>();
        services.AddScoped<POS.Infrastructure.Messaging.SmsLoginService>();
        services.AddScoped<POS.Infrastructure.Messaging.SmsDispatcher>();
        services.AddScoped<POS.Infrastructure.Messaging.CustomerLinkService>();
        services.AddScoped<POS.Infrastructure.Messaging.CustomerPortalSettingsService>();
        services.AddScoped<POS.Application.Interfaces.Services.ICustomerDocumentService,
            POS.Infrastructure.Messaging.CustomerDocumentService>();
        services.AddScoped<IFinancialAccountRepository, FinancialAccountRepository>();
        // The application name isolates protection keys, so data protected under a different name
        // cannot be unprotected here.
        services.AddDataProtection()
            .SetApplicationName("GaldaNo.PaymentCredentials");
        services.AddScoped<IPaymentProviderRepository, PaymentProviderRepository>();
        // IUnitOfWork is the scope's own PosDbContext instance, so within a scope it is the same
        // object any other consumer of PosDbContext receives.
        services.AddScoped<IUnitOfWork>(sp => sp.GetRequiredService<PosDbContext>());

        return services;
    }

    /// <summary>
    /// A dedicated scope is needed because PosDbContext and OutletSchemaReplication are scoped.
    /// Migration runs first so the refresh sees the migrated schema, and both calls must finish
    /// before the scope is disposed.
    /// </summary>
    public static async Task InitialiseDatabaseAsync(this IServiceProvider serviceProvider)
    {
        using var scope = serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        await dbContext.Database.MigrateAsync();
        var schemaFingerprint = scope.ServiceProvider.GetRequiredService<OutletSchemaReplication>();
        await schemaFingerprint.RefreshAsync(false);
    }
}

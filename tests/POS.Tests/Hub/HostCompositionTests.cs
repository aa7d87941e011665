using System.Diagnostics;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using POS.Api.Auth;
using POS.Api.Controllers;
using POS.OutletHub;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Tests.Hub;

// The start is captured from every host built in the process, so hosts are built one at a time.
/// <summary>
/// Runs the Hub's start up to builder.Build() in Development, which validates every registered
/// service, then checks what the container does not validate: the services that controllers and
/// components ask for.
/// </summary>
[Collection("Hub host")]
public class HostCompositionTests
{
    private sealed class HostCapture : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        public IServiceProvider? Services { get; private set; }
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "Microsoft.Extensions.Hosting") listener.Subscribe(this);
        }

        // The host is taken as soon as it is built; the exception stops the start before it
        // reaches the database.
        public void OnNext(KeyValuePair<string, object?> value)
        {
            if (value.Key != "HostBuilt") return;
            Services = ((IHost)value.Value!).Services;
            throw new OperationCanceledException("Host captured.");
        }
    }

    private static readonly Lazy<IServiceProvider> Hub = new(() =>
    {
        var capture = new HostCapture();
        using (DiagnosticListener.AllListeners.Subscribe(capture))
        {
            var start = typeof(POS.OutletHub.OutletHubOptions).Assembly.EntryPoint!;
            var run = Record.Exception(() => start.Invoke(null, [new[] { "--environment=Development", "--RuntimeEnvironment=Test" }]));
            Assert.IsType<OperationCanceledException>(run?.InnerException);
        }
        return capture.Services!;
    });

    [Fact]
    public void Every_controller_and_component_dependency_is_registered()
    {
        var registered = Hub.Value.GetRequiredService<IServiceProviderIsService>();
        var assemblies = new[]
        {
            typeof(POS.Api.Controllers.AuthController).Assembly,
            typeof(POS.OutletHub.OutletHubOptions).Assembly,
            typeof(POS.Shared.Components.Pages.DashboardPage).Assembly
        };
        var missing = assemblies.SelectMany(assembly => assembly.GetTypes())
            .Where(type => !type.IsAbstract && (typeof(ControllerBase).IsAssignableFrom(type) || typeof(ComponentBase).IsAssignableFrom(type)))
            .SelectMany(type => type.GetConstructors().SelectMany(constructor => constructor.GetParameters())
                    .Where(parameter => !parameter.HasDefaultValue).Select(parameter => (type, parameter.ParameterType))
                .Concat(type.GetMethods().SelectMany(method => method.GetParameters())
                    .Where(parameter => parameter.GetCustomAttribute<FromServicesAttribute>() is not null).Select(parameter => (type, parameter.ParameterType)))
                .Concat(type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(property => property.GetCustomAttribute<InjectAttribute>() is not null).Select(property => (type, property.PropertyType))))
            .Where(dependency => !registered.IsService(dependency.Item2))
            .Select(dependency => $"{dependency.type.Name} needs {dependency.Item2.Name}");

        Assert.Empty(missing);
    }

    /// <summary>
    /// A request runs through the Hub's write filter into the accounts controller, built from the
    /// Hub's services as MVC builds it. The super admin names no client or outlet, so the service
    /// stops before the database; Cloud's accounting routes end at the filter.
    /// </summary>
    [Fact]
    public async Task Accounts_requests_reach_the_service_unless_the_route_belongs_to_cloud()
    {
        await using var scope = Hub.Value.CreateAsyncScope();
        async Task<(ActionExecutingContext Context, bool Reached)> Send(string method, string path)
        {
            var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            http.Request.Method = method;
            http.Request.Path = path;
            http.User = PosClaims.CreatePrincipal(new AuthUserDto { UserId = 1, RoleCode = "SuperAdmin", UserType = "SuperAdmin" }, SessionAuthenticationHandler.SchemeName);
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
            var controller = ActivatorUtilities.CreateInstance<FinancialAccountsController>(scope.ServiceProvider);
            var context = new ActionExecutingContext(new ActionContext(http, new Microsoft.AspNetCore.Routing.RouteData(), new ActionDescriptor()), [], new Dictionary<string, object?>(), controller);
            var reached = false;
            await ActivatorUtilities.CreateInstance<OutletRecoveryWriteFilter>(scope.ServiceProvider).OnActionExecutionAsync(context, async () =>
            {
                reached = true;
                await controller.GetSummary(null, null);
                return new ActionExecutedContext(context, [], controller);
            });
            return (context, reached);
        }

        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => Send("GET", "/api/financial-accounts/summary"));
        Assert.Equal("Select a client or outlet.", error.Message);
        foreach (var path in new[] { "/api/financial-accounts/periods/close", "/api/financial-accounts/integrations", "/api/financial-accounts/approval-thresholds", "/api/financial-accounts/audit-packages" })
        {
            var (context, reached) = await Send("POST", path);
            Assert.False(reached);
            Assert.Equal(503, Assert.IsType<ObjectResult>(context.Result).StatusCode);
        }
    }
}

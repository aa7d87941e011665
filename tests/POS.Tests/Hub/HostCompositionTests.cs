using System.Diagnostics;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc;

namespace POS.Tests.Hub;

/// <summary>
/// Runs the Hub's start up to builder.Build() in Development, which validates every registered
/// service, then checks what the container does not validate: the services that controllers and
/// components ask for.
/// </summary>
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

    [Fact]
    public void Every_controller_and_component_dependency_is_registered()
    {
        var capture = new HostCapture();
        using (DiagnosticListener.AllListeners.Subscribe(capture))
        {
            var start = typeof(POS.OutletHub.OutletHubOptions).Assembly.EntryPoint!;
            var run = Record.Exception(() => start.Invoke(null, [new[] { "--environment=Development", "--RuntimeEnvironment=Test" }]));
            Assert.IsType<OperationCanceledException>(run?.InnerException);
        }

        var registered = capture.Services!.GetRequiredService<IServiceProviderIsService>();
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
}

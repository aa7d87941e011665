/*
 * Supplies test doubles for the admin service tests. Fake<T> builds a DispatchProxy for any
 * interface. It routes each call through Invoke, records the call and its arguments, and looks up
 * an optional handler by method name. It then shapes the result to the method's declared return
 * type. TestUser and TestReplayContext are plain settable implementations that tests change
 * between calls. TestWork bundles the three infrastructure fakes that services take.
 */
using System.Reflection;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;

namespace POS.Tests.Admin;

/// <summary>
/// In-test fake of any interface: a handler per method name answers a call, every call is
/// recorded, and an unhandled call returns a completed task or the default value.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Keyed by method name only, so all overloads of one method share a handler. A handler
    /// receives the raw argument array.
    /// </summary>
    public Dictionary<string, Func<object?[], object?>> On { get; } = new();
    /// <summary>
    /// Records calls in the order they were made, across every instance that shares this fake.
    /// </summary>
    public List<(string Name, object?[] Args)> Calls { get; } = new();
    /// <summary>
    /// The cast works because DispatchProxy.Create returns an object that both derives from
    /// Fake&lt;T&gt; and implements T.
    /// </summary>
    public T Object => (T)(object)this;

    public static Fake<T> Create() => (Fake<T>)(object)DispatchProxy.Create<T, Fake<T>>();

    public IEnumerable<object?[]> CallsTo(string name) => Calls.Where(call => call.Name == name).Select(call => call.Args);

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        args ??= [];
        // The call is recorded before the handler runs, so it shows up even when the handler
        // throws.
        Calls.Add((method!.Name, args));
        var result = On.TryGetValue(method.Name, out var handler) ? handler(args) : null;
        var type = method.ReturnType;
        if (type == typeof(void)) return null;
        // A handler for an async void-returning method can return its own Task; otherwise the call
        // completes at once.
        if (type == typeof(Task)) return result as Task ?? Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            // A Task returned by the handler is passed through unchanged.
            if (result is Task) return result;
            var inner = type.GetGenericArguments()[0];
            // If there is no result for a value type such as Task<bool>, the fake returns default,
            // for example false.
            result ??= inner.IsValueType ? Activator.CreateInstance(inner) : null;
            // The generic Task.FromResult is built by reflection because the result type is known
            // only at run time.
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [result]);
        }
        return result ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
    }
}

/// <summary>
/// OutletIds and PermissionCodes read the mutable lists, so a test can grant permissions after the
/// user is built. HasPermission does an exact, case-sensitive match.
/// </summary>
public sealed class TestUser : ICurrentUserContext
{
    public bool IsSuperAdmin { get; set; }
    public int? UserId { get; set; }
    public int? StaffUserId { get; set; }
    public string? RoleCode { get; set; }
    public string? DisplayName { get; set; }
    public int? ClientTenantId { get; set; }
    public List<int> Outlets { get; set; } = [];
    public List<string> Permissions { get; set; } = [];
    public IReadOnlyList<int> OutletIds => Outlets;
    public IReadOnlyList<string> PermissionCodes => Permissions;
    public bool HasPermission(string permissionCode) => Permissions.Contains(permissionCode);
}

/// <summary>
/// Tests set OccurredAtUtc to choose the moment that shift timing checks run against.
/// </summary>
public sealed class TestReplayContext : IOutletReplayContext
{
    public bool IsReplay { get; set; }
    public Guid? OperationId { get; set; }
    public string? ReservedDocumentNumber { get; set; }
    public DateTime? OccurredAtUtc { get; set; }
}

/// <summary>
/// The unit of work and offline recorder fakes most application services need.
/// </summary>
public sealed class TestWork
{
    /// <summary>
    /// Each TestWork creates fresh fakes, so recorded calls do not leak between test classes.
    /// </summary>
    public Fake<IUnitOfWork> UnitOfWork { get; } = Fake<IUnitOfWork>.Create();
    public Fake<IOfflineOperationRecorder> Recorder { get; } = Fake<IOfflineOperationRecorder>.Create();
    public Fake<IOutletOperationalModeGuard> Guard { get; } = Fake<IOutletOperationalModeGuard>.Create();
}

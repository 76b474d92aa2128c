// Stand-in for the host platform's SDK and its PLC, with only the members the plug-in calls.
using Microsoft.Extensions.DependencyInjection;
using SDM.Core.Resources;
using SDM.Equipment.Operation;

namespace SDM.Core.Resources
{
    public sealed record ResourceRef(string Key);
}

namespace SDM.Equipment.Capabilities
{
    public interface IEquipmentCapability { ResourceRef Reference { get; } }

    public enum VacPumpState { Stopped, Running, Fault }

    public interface IVacPump : IEquipmentCapability
    {
        VacPumpState State { get; }
        bool IsRunning { get; }
        ValueTask<EqpCommandResult> StartAsync(OperationHandle context, CancellationToken ct);
        ValueTask<EqpCommandResult> StopAsync(OperationHandle context, CancellationToken ct);
    }
}

namespace SDM.Equipment.Operation
{
    public sealed record OperationHandle(string Name);

    public enum EqpCommandStatus { Succeeded, Failed, Timeout, Cancelled }

    public sealed record EqpCommandResult(EqpCommandStatus Status, string Reason, string Message,
        ResourceRef Resource, Exception? Error)
    {
        public static EqpCommandResult Succeeded(ResourceRef resource, string reason, string message)
            => new(EqpCommandStatus.Succeeded, reason, message, resource, null);

        public static EqpCommandResult Cancelled(ResourceRef resource, string message)
            => new(EqpCommandStatus.Cancelled, "Cancelled", message, resource, null);
    }
}

namespace SDM.Flow.Actions
{
    public sealed record ActionCtx(OperationHandle Operation);

    public interface IVacPumpActions
    {
        ValueTask<EqpCommandResult> Start(ActionCtx ctx, CancellationToken ct);
        ValueTask<EqpCommandResult> Stop(ActionCtx ctx, CancellationToken ct);
    }
}

namespace SDM.Equipment.Parts
{
    /// <summary>The PLC stand-in: one point.</summary>
    public sealed class Signal { public bool Value { get; set; } }

    public sealed class Do;
    public sealed class Di;

    public sealed class Port<T>(Signal? signal)
    {
        internal Signal? Signal => signal;
        public bool IsBound => signal is not null;
    }

    public sealed class OptionalPortAttribute : Attribute;

    public abstract class PartBase
    {
        public string Key { get; private set; } = "";
        public ResourceRef Reference => new(Key);
        public IReadOnlyDictionary<string, string> Params { get; private set; } = new Dictionary<string, string>();

        /// <summary>Host side: gives every port the signal wired under its property's name.</summary>
        public void Configure(string key, IReadOnlyDictionary<string, string> parameters,
            IReadOnlyDictionary<string, Signal> wiring)
        {
            (Key, Params) = (key, parameters);
            foreach (var property in GetType().GetProperties()
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(Port<>)))
            {
                var signal = wiring.GetValueOrDefault(property.Name);
                if (signal is null && !property.IsDefined(typeof(OptionalPortAttribute), false))
                    throw new InvalidOperationException($"{key}: port {property.Name} is not wired.");
                property.SetValue(this, Activator.CreateInstance(property.PropertyType, [signal]));
            }
        }
    }

    public static class PartParams
    {
        public static int GetInt(IReadOnlyDictionary<string, string> parameters, string name, int defaultValue)
            => parameters.TryGetValue(name, out var text) && int.TryParse(text, out var value) ? value : defaultValue;
    }

    public static class PortOperations
    {
        public static void Set(Port<Do> port, bool value) => port.Signal!.Value = value;

        public static bool? TryRead(Port<Di> port) => port.Signal?.Value;

        public static async Task<bool> WaitAsync(Port<Di> port, bool value, int timeoutMs, CancellationToken ct)
        {
            for (var deadline = Environment.TickCount64 + timeoutMs; TryRead(port) != value; await Task.Delay(10))
                if (ct.IsCancellationRequested || Environment.TickCount64 >= deadline) return false;
            return true;
        }
    }

    public static class PartOperations
    {
        public static async ValueTask<EqpCommandResult> ExecuteAsync(PartBase part, string operationName,
            string failReason, OperationHandle context, CancellationToken ct,
            Func<ResourceRef, CancellationToken, ValueTask<EqpCommandResult>> body)
        {
            try { return await body(part.Reference, ct); }
            catch (Exception e)
            {
                return new(EqpCommandStatus.Failed, failReason, $"{operationName}失败：{e.Message}", part.Reference, e);
            }
        }
    }

    public enum PartVariableType { Bool, Enum }

    public sealed record PartVariable(string Tag, string DisplayName, PartVariableType Type, Func<object> Getter);

    public static class PartObservation
    {
        public static PartVariable DeviceTag(string device, string key, string name, string displayName,
            PartVariableType type, Func<object> getter)
            => new($"{device}.{key}.{name}", displayName, type, getter);
    }

    public interface IPartObservation { IReadOnlyList<PartVariable> Variables { get; } }

    public sealed record PartTypeDescriptor(string TypeName, Type PartType, string Description);

    public interface IPartTypeProvider { IReadOnlyList<PartTypeDescriptor> PartTypes { get; } }
}

namespace SDM.Plugin.SDK
{
    public sealed record PluginMetadata(string Id = "", string Name = "", string Description = "", int LoadOrder = 0);

    public interface IPluginLogger { void Info(string message); }

    public abstract class PluginEntryBase
    {
        public abstract PluginMetadata Metadata { get; }

        protected IPluginLogger? Logger { get; private set; }

        public virtual void ConfigureServices(IServiceCollection services) { }

        /// <summary>Called by the host once the container is built.</summary>
        public Task InitializeAsync(IServiceProvider services, IPluginLogger logger, CancellationToken ct)
        {
            Logger = logger;
            return OnInitializedAsync(services, ct);
        }

        protected virtual Task OnInitializedAsync(IServiceProvider scope, CancellationToken ct) => Task.CompletedTask;

        public virtual Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}

namespace SDM.Plugin.SDK.Registration
{
    public sealed class AutoRegisterAttribute : Attribute;
    public sealed class SingletonAttribute<TService> : Attribute;

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>Registers TService as the singleton already registered as TImpl.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
            where TService : class where TImpl : class, TService
            => services.AddSingleton<TService>(sp => sp.GetRequiredService<TImpl>());
    }
}

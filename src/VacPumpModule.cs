/*
 * Registers the vacuum pump plugin with load order 30 in its metadata, and only logs on
 * initialization. Its only service wiring adds VacPumpPartTypeProvider as a singleton and also
 * under IPartTypeProvider, which gives the part type system the VacPump type. Stopping the plugin
 * does nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Component.VacPump;

/// <summary>
/// VacPump 部件插件：设备树节点类型 <c>VacPump</c> 由 <see cref="Parts.VacPumpPart"/> 实现；
/// 启停、运行反馈 DI、故障直查 PLC，无映射/软件联锁。
/// </summary>
[AutoRegister]
public class VacPumpModule : PluginEntryBase
{
    public override PluginMetadata Metadata => new()
    {
        Id = "Plugin.Component.VacPump",
        Name = "真空泵",
        Description = "真空泵启停控制与运行/故障反馈",
        LoadOrder = 30,
    };

    protected override Task OnInitializedAsync(IServiceProvider scope, CancellationToken ct)
    {
        Logger?.Info("真空泵插件初始化完成（部件模型：设备树 VacPump）");
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    public override void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<VacPumpPartTypeProvider>();
        services.AddSingletonAlias<IPartTypeProvider, VacPumpPartTypeProvider>();
    }
}

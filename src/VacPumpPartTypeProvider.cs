using SDM.Equipment.Parts;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Component.VacPump;

/// <summary>
/// 真空泵部件插件对部件类型系统的贡献：把部件类型名 <c>VacPump</c> 映射到部件模型
/// <c>Plugin.Component.VacPump.Parts.VacPumpPart</c>。声明为 <c>IPartTypeProvider</c>
/// 单例并由 <see cref="VacPumpModule.ConfigureServices"/> 注册到 DI。
/// </summary>
[Singleton<IPartTypeProvider>]
public sealed class VacPumpPartTypeProvider : IPartTypeProvider
{
    /// <summary>
    /// Static array built once; every provider instance returns the same descriptors.
    /// </summary>
    private static readonly PartTypeDescriptor[] Types =
    [
        new("VacPump", typeof(Parts.VacPumpPart), "真空泵（启停 + 运行/故障反馈）"),
    ];

    /// <summary>
    /// Exposed read-only so consumers cannot alter the registered type list.
    /// </summary>
    public IReadOnlyList<PartTypeDescriptor> PartTypes => Types;
}

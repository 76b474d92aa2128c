/*
 * Drives a vacuum pump through one digital output and reads optional run and fault digital inputs.
 * Start and stop, whether called directly or through an action context, both go through
 * CommandAsync, which sets the output, records the commanded level and then may wait for the run
 * feedback to match. State is recomputed on every read: a true fault input wins, then the run
 * input's value, and without one the last command. The observation variables wrap State and
 * IsRunning in delegates, so observers read live values.
 */
using SDM.Core.Resources;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Flow.Actions;

namespace Plugin.Component.VacPump.Parts;

/// <summary>
/// 真空泵部件：直接操作寄主设备（PLC）上的 <c>Port{Do}</c> 启停输出
/// 与可选 <c>Port{Di}</c> 运行/故障反馈。
/// </summary>
public sealed class VacPumpPart : PartBase, IVacPump, IVacPumpActions, IPartObservation
{
    /// <summary>电气输出：提供持续启停命令。</summary>
    public Port<Do> Run { get; private set; } = null!;

    /// <summary>运行反馈输入。</summary>
    [OptionalPort]
    public Port<Di> Running { get; private set; } = null!;

    /// <summary>故障反馈输入。</summary>
    [OptionalPort]
    public Port<Di> Fault { get; private set; } = null!;

    ResourceRef IEquipmentCapability.Reference => Reference;

    /// <summary>反馈等待超时默认值；不大于 0 时不等待运行反馈。</summary>
    private const int DefaultRunFeedbackTimeoutMs = 0;
    private const string RunFeedbackTimeoutParam = "runFeedbackTimeoutMs";
    /// <summary>
    /// Last commanded level; it starts false, so State reports Stopped until the first start when
    /// no run feedback is read.
    /// </summary>
    private bool _commandedRun;
    private int RunFeedbackTimeoutMs
    {
        get
        {
            // Values at or below zero are turned into 0, so a configured -500 and the default both
            // mean no feedback wait.
            var configured = PartParams.GetInt(Params, RunFeedbackTimeoutParam, DefaultRunFeedbackTimeoutMs);
            return configured <= 0 ? 0 : configured;
        }
    }

    public VacPumpState State => ComputeState();

    public bool IsRunning => State == VacPumpState.Running;

    /// <summary>
    /// A new array is built on each access, and its delegates read State only when called.
    /// </summary>
    public IReadOnlyList<PartVariable> Variables => new[]
    {
        PartObservation.DeviceTag("vacPump", Key, "state", "状态",
            PartVariableType.Enum, () => (int)State),
        PartObservation.DeviceTag("vacPump", Key, "isRunning", "运行中",
            PartVariableType.Bool, () => IsRunning),
    };

    public ValueTask<EqpCommandResult> StartAsync(OperationHandle context,
        CancellationToken cancellationToken)
        => CommandAsync(run: true, context, cancellationToken);

    public ValueTask<EqpCommandResult> StopAsync(OperationHandle context,
        CancellationToken cancellationToken)
        => CommandAsync(run: false, context, cancellationToken);

    ValueTask<EqpCommandResult> IVacPumpActions.Start(ActionCtx ctx, CancellationToken ct)
        => StartAsync(ctx.Operation, ct);

    ValueTask<EqpCommandResult> IVacPumpActions.Stop(ActionCtx ctx, CancellationToken ct)
        => StopAsync(ctx.Operation, ct);

    private ValueTask<EqpCommandResult> CommandAsync(bool run, OperationHandle context,
        CancellationToken cancellationToken)
        => PartOperations.ExecuteAsync(this, run ? "启泵" : "停泵",
            run ? "StartFailed" : "StopFailed", context,
            cancellationToken, (resource, ct) =>
        {
            PortOperations.Set(Run, run);
            // Recorded only after the output is set, so State reports Running from the command
            // alone when the Running input is unbound.
            _commandedRun = run;
            return WaitForRunningAsync(run, resource, ct);
        });

    private async ValueTask<EqpCommandResult> WaitForRunningAsync(
        bool run, ResourceRef resource, CancellationToken cancellationToken)
    {
        var successReason = run ? "Started" : "Stopped";
        var timeout = RunFeedbackTimeoutMs;
        // With no timeout or an unbound Running input, the command succeeds as soon as the output
        // is set, without checking feedback.
        if (timeout <= 0 || !Running.IsBound)
            return EqpCommandResult.Succeeded(resource, successReason, "");

        bool ok = await PortOperations.WaitAsync(Running, run, timeout, cancellationToken)
            .ConfigureAwait(false);
        // Cancellation is checked after the wait, so a cancelled wait reports Cancelled rather
        // than Timeout.
        if (cancellationToken.IsCancellationRequested)
            return EqpCommandResult.Cancelled(resource, "操作已取消");
        // For example, with a timeout of 2000 and Running never reaching the commanded level, the
        // result is Timeout with reason RunFeedbackTimeout and a message quoting 2000ms.
        return ok ? EqpCommandResult.Succeeded(resource, successReason, "")
            : new EqpCommandResult(EqpCommandStatus.Timeout,
                "RunFeedbackTimeout", $"泵运行反馈等待超时（{timeout}ms）。", resource, null);
    }

    private VacPumpState ComputeState()
    {
        // Fault is checked first, so a set fault input reports Fault even while the pump reads as
        // running.
        if (PortOperations.TryRead(Fault) == true) return VacPumpState.Fault;
        // A bound Running input decides; the last command counts only without it, so a missing
        // Running input still gives a meaningful state.
        if (PortOperations.TryRead(Running) ?? _commandedRun)
            return VacPumpState.Running;
        return VacPumpState.Stopped;
    }
}

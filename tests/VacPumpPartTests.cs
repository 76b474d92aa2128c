/*
 * Loads the plug-in module into a real container, takes its "VacPump" part type and checks how the
 * created part behaves. Create configures each part as P1 with a runFeedbackTimeoutMs parameter
 * and wires it to the test's signals. Tests change those signals directly to act as the PLC and
 * then assert on the command results, the pump state and the observed variables.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.VacPump;
using Plugin.Component.VacPump.Parts;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Flow.Actions;
using Xunit;

namespace Tests;

public class VacPumpPartTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so these signals start false per test. Every part
    /// created within one test shares them.
    /// </summary>
    private readonly Signal _run = new(), _running = new(), _fault = new();
    private static readonly OperationHandle Op = new("test");

    private static ServiceProvider Load()
    {
        var services = new ServiceCollection();
        new VacPumpModule().ConfigureServices(services);
        return services.BuildServiceProvider();
    }

    private VacPumpPart Create(string timeoutMs = "0", bool wireRunning = true)
    {
        var type = Load().GetRequiredService<IPartTypeProvider>().PartTypes.Single(t => t.TypeName == "VacPump");
        var part = (VacPumpPart)Activator.CreateInstance(type.PartType)!;
        // Run and Fault are always wired; Running is left out when wireRunning is false.
        var wiring = new Dictionary<string, Signal> { ["Run"] = _run, ["Fault"] = _fault };
        if (wireRunning) wiring["Running"] = _running;
        part.Configure("P1", new Dictionary<string, string> { ["runFeedbackTimeoutMs"] = timeoutMs }, wiring);
        return part;
    }

    private static (EqpCommandStatus, string) Outcome(EqpCommandResult r) => (r.Status, r.Reason);

    [Fact]
    public void PluginLoad_AliasesProviderSingleton_AndCreatesPart()
    {
        using var provider = Load();
        // Assert.Same proves the interface resolves to the same singleton as the concrete
        // provider, not a second instance.
        Assert.Same(provider.GetRequiredService<VacPumpPartTypeProvider>(), provider.GetRequiredService<IPartTypeProvider>());
        Assert.IsType<VacPumpPart>(Create());
    }

    [Fact]
    public async Task FlowActions_StartAndStop_DriveRunOutput()
    {
        var part = Create(wireRunning: false);
        IVacPumpActions actions = part;
        Assert.Equal((EqpCommandStatus.Succeeded, "Started"), Outcome(await actions.Start(new(Op), default)));
        Assert.Equal((true, VacPumpState.Running), (_run.Value, part.State));
        Assert.Equal((EqpCommandStatus.Succeeded, "Stopped"), Outcome(await actions.Stop(new(Op), default)));
        Assert.Equal((false, VacPumpState.Stopped), (_run.Value, part.State));
    }

    [Fact]
    public async Task Start_WaitsForRunningFeedback_UntilItComes_TimesOut_OrIsCancelled()
    {
        // Running is raised only after the call, so the start must still be waiting and succeed
        // once the feedback appears within 5000 ms.
        var start = Create("5000").StartAsync(Op, default);
        _running.Value = true;
        Assert.Equal(EqpCommandStatus.Succeeded, (await start).Status);

        // Reset because the next part shares the same Running signal.
        _running.Value = false;
        var pump = Create("50");
        var timedOut = await pump.StartAsync(Op, default);
        Assert.Equal((EqpCommandStatus.Timeout, "RunFeedbackTimeout"), Outcome(timedOut));
        // A feedback timeout leaves the pump in Stopped, not Running.
        Assert.Equal(VacPumpState.Stopped, pump.State);
        Assert.Contains("（50ms）", timedOut.Message);

        // With Running still false, the token fires after 50 ms, long before the 5000 ms timeout,
        // so the result must be Cancelled rather than Timeout.
        using var cts = new CancellationTokenSource(50);
        Assert.Equal(EqpCommandStatus.Cancelled, (await Create("5000").StartAsync(Op, cts.Token)).Status);
    }

    [Theory]
    [InlineData("-1", true)]
    [InlineData("5000", false)]
    public async Task Start_DoesNotWait_WithoutPositiveTimeoutOrRunningInput(string timeoutMs, bool wireRunning)
    {
        var start = Create(timeoutMs, wireRunning).StartAsync(Op, default);
        // Checked before awaiting: with a non-positive timeout, or with no Running input, start
        // must complete synchronously.
        Assert.True(start.IsCompleted);
        Assert.Equal(EqpCommandStatus.Succeeded, (await start).Status);
    }

    [Fact]
    public void State_FaultWinsOverRunningFeedback_AndVariablesReadLive()
    {
        var part = Create();
        // The getters are called again on each use, so the strings reflect the signals at that
        // moment.
        string Values() => string.Join(",", part.Variables.Select(v => $"{v.Tag}={v.Getter()}"));
        _running.Value = true;
        // The state is printed as a number. In VacPumpState order, 1 is Running and 2 is Fault.
        Assert.Equal("vacPump.P1.state=1,vacPump.P1.isRunning=True", Values());
        // Running stays true here, so Fault has to take priority over it.
        _fault.Value = true;
        Assert.Equal((VacPumpState.Fault, false), (part.State, part.IsRunning));
        Assert.Equal("vacPump.P1.state=2,vacPump.P1.isRunning=False", Values());
    }
}

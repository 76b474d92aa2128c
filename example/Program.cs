/*
 * Loads the vacuum pump plug-in into a dependency injection container, creates its "VacPump" part
 * and drives it from the console. The part gets key P1, parameters from the command-line arguments
 * and three in-memory signals named Run, Running and Fault. Each input line is split on spaces and
 * matched against the command list. Start and stop run in the background while the loop keeps
 * reading, and at end of input the program waits for them before stopping the module.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.VacPump;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Flow.Actions;
using SDM.Plugin.SDK;

var module = new VacPumpModule();
var services = new ServiceCollection();
module.ConfigureServices(services);
using var provider = services.BuildServiceProvider();
await module.InitializeAsync(provider, new ConsoleLogger(), default);
Console.WriteLine($"{module.Metadata.Id} {module.Metadata.Name}");

var type = provider.GetRequiredService<IPartTypeProvider>().PartTypes.Single(t => t.TypeName == "VacPump");
// Activator needs a public parameterless constructor on the part type.
var part = (PartBase)Activator.CreateInstance(type.PartType)!;
var signals = new Dictionary<string, Signal> { ["Run"] = new(), ["Running"] = new(), ["Fault"] = new() };
// Each argument is split at its first '=' only, so "runFeedbackTimeoutMs=200" gives
// runFeedbackTimeoutMs → "200", while "x" with no '=' gives x → "x". A repeated name makes
// ToDictionary throw.
part.Configure("P1", args.Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[^1]), signals);

var running = new List<Task>();
while (Console.ReadLine() is { } line)
    switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        case [("start" or "stop") and var command]:
            var ctx = new ActionCtx(new(command));
            var actions = (IVacPumpActions)part;
            // The command is not awaited here, so a start that waits for feedback can be answered
            // by a later "set Running 1".
            running.Add(Report(command == "start" ? actions.Start(ctx, default) : actions.Stop(ctx, default)));
            break;
        // Only a wired signal name (case-sensitive) and the value 0 or 1 match; anything else
        // falls through to the help text.
        case ["set", var name, ("0" or "1") and var value] when signals.TryGetValue(name, out var signal):
            signal.Value = value == "1";
            break;
        case ["state"]:
            Console.WriteLine($"{((IVacPump)part).State} Run={signals["Run"].Value}");
            break;
        case ["vars"]:
            foreach (var variable in ((IPartObservation)part).Variables)
                Console.WriteLine($"{variable.Tag} {variable.DisplayName} {variable.Getter()}");
            break;
        default:
            Console.WriteLine("commands: start | stop | set Run|Running|Fault 0|1 | state | vars");
            break;
    }
// Reached when standard input ends; pending commands finish before the module stops.
await Task.WhenAll(running);
await module.StopAsync(default);

static async Task Report(ValueTask<EqpCommandResult> command)
{
    var result = await command;
    Console.WriteLine($"{result.Status} {result.Reason} {result.Message}");
}

sealed class ConsoleLogger : IPluginLogger { public void Info(string message) => Console.WriteLine(message); }

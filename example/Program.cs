/*
 * Does the host's part for the plug-in bridge: a Ninject kernel with the host's bindings (an error
 * handler, a log agent and a message bus that print what they get, the return address and the
 * stand-in editor plug-in), the bridge's module loaded, then a few commands sent through the
 * services with the result each one answers.
 */
using System.Collections.Immutable;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.MessageSystem.CommandHeaders;
using JalmenexAlta.Messages.Commands;
using MessageBus;
using Ninject;
using PluginsBridge.Application;
using PluginsBridge.Messages;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using Stubs;
using UniformResourceName;

var kernel = new StandardKernel();
// This metadata key is the full name of InjectAgentAttribute. PluginsBridgeModule tags the plugins
// adapter with the same key, so an InjectingAgentType value under it tells the agent bindings
// apart.
var agentType = typeof(InjectAgentAttribute).FullName!;
// The name matches what services ask for with a Named attribute, and the metadata marks this agent
// as AdapterErrorHandler.
kernel.Bind<IAgent<Exception>>().ToConstant(new ConsolePrinter("error")).Named(Constants.ErrorHandler)
    .WithMetadata(agentType, InjectingAgentType.AdapterErrorHandler);
kernel.Bind<IAgent<LogMessage>>().ToConstant(new ConsolePrinter("log")).Named(Constants.LogAgent)
    .WithMetadata(agentType, InjectingAgentType.AdapterLog);
// Error handler, log agent and message bus are three separate ConsolePrinter instances, told apart
// in the output only by their kind prefix.
kernel.Bind<IMessageBus>().ToConstant(new ConsolePrinter("message"));
kernel.Bind<IReturnAddress>().To<ReturnAddress>().InSingletonScope();
var pluginUrn = new Urn("urn:ide:plugin:structured-text");
// PluginsAdapterAgent forwards a command only to plugins whose URN equals the one it names, so
// this is the only plugin a command can reach.
kernel.Bind<IMessageConsumer>().ToConstant(new StandInEditorPlugin(pluginUrn));
kernel.Load(new PluginsBridgeModule());

var returnAddress = kernel.Get<IReturnAddress>();
// Reusing this Guid makes rename, build, online mode and remove all refer to the component created
// first.
var pump = Guid.NewGuid();

await Run("create Pump", header => kernel.Get<ICreateNewComponentService>()
    .Handle(new CreateComponentCommand(header, pluginUrn, pump, "Pump", "Application/Pump", [])));
// This gives a second component the same name "Pump", but under a URN that no bound plugin has.
await Run("create another Pump", header => kernel.Get<ICreateNewComponentService>()
    .Handle(new CreateComponentCommand(header, new Urn("urn:ide:plugin:other"), Guid.NewGuid(), "Pump", "Application/Pump", [])));
await Run("rename Pump to Motor", header => kernel.Get<IRenameComponentService>()
    .Handle(new RenameComponentCommand(header, pluginUrn, pump, "Motor")));
await Run("build Motor", header => kernel.Get<IBuildProjectComponentService>()
    .Handle(new BuildProjectComponentCommand(header, pluginUrn, pump)));
await Run("enable online mode", header => kernel.Get<IEnableOnlineModeService>()
    .Handle(new EnableOnlineModeCommand(header,
        [new PossibleBreakpoint(pump, "Motor.st", [new DocumentRange(new DocumentPosition(3, 4), new DocumentPosition(3, 12))])],
        Guid.NewGuid())));
await Run("poll breakpoints", header => kernel.Get<IPollBreakpointsService>()
    .Handle(new RequestBreakpointsCommand(header)));
await Run("remove Motor", header => kernel.Get<IRemoveComponentService>()
    .Handle(new RemoveComponentCommand(header, pluginUrn, pump)));

// Sends one command with a header whose channel takes the service's result, and prints it.
async Task Run(string what, Func<CommandHeader, Task> handle)
{
    // Both callbacks call TrySetResult, so the first answer wins and any later one is ignored; an
    // error arrives as a CommandResult too.
    var result = new TaskCompletionSource<CommandResult>();
    await handle(returnAddress
        .CreateSingleMessageChannel<CommandResult>(
            reply => Task.FromResult(result.TrySetResult(reply)),
            error => Task.FromResult(result.TrySetResult(error)))
        .CreateHeader());
    Console.WriteLine($"{what}: {Describe(await result.Task)}");
}

// Arm order matters: successful results of the known kinds come first. Anything else that is a
// BridgeResult prints as its type name plus success or failure, and other results print as the
// type name alone.
static string Describe(CommandResult result) => result switch
{
    CreateComponentResult { IsSuccess: true } r => $"created {r.Component?.GetType().Name} {(r.Component as ProgramComponent)?.Name}, files {string.Join(", ", r.FileNames)}",
    RenameComponentResult { IsSuccess: true } r => $"renamed to {r.NewName}, files {string.Join(", ", r.FileNames)}",
    BuildProjectComponentResult { IsSuccess: true, Component: BuildedPouComponent pou } => $"built {pou.Name} from {pou.FileName}: {pou.SourceCode.ReplaceLineEndings(" ")}",
    EnableOnlineModeResult { IsSuccess: true } r => $"{r.ComponentUIds.Length} component(s) online, {r.VariableChannels.Length} variable channel(s), {r.Breakpoints.Length} breakpoint(s)",
    RequestBreakpointsResult { IsSuccess: true } r => string.Join(", ", r.Breakpoints.Select(b => $"breakpoint in {b.FileName} at {b.LineNumber}:{b.Offset}")),
    BridgeResult r => $"{result.GetType().Name} {(r.IsSuccess ? "success" : "failure")}",
    _ => result.GetType().Name
};

/// <summary>
/// The host's error handler, log agent and message bus: each prints what it gets.
/// </summary>
sealed class ConsolePrinter(string kind) : IAgent<Exception>, IAgent<LogMessage>, IMessageBus
{
    public Task Send(object message)
    {
        // A ShowMessageViewCommand prints as "icon: text" and an AddMessageToFooter prints as its
        // text. Anything else goes through ToString, which a LogMessage uses to fill its format
        // string with its arguments.
        Console.WriteLine($"  [{kind}] {message switch
        {
            ShowMessageViewCommand show => $"{show.Icon}: {show.Text}",
            AddMessageToFooter footer => footer.Text,
            _ => message
        }}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The cast picks the object overload, so all three interfaces share one output path; without
    /// it, this call would resolve to itself and recurse.
    /// </summary>
    public Task Send(Exception message) => Send((object)message);

    public Task Send(LogMessage message) => Send((object)message);
}

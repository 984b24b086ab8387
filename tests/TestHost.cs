using System.Collections.Concurrent;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.MessageSystem.CommandHeaders;
using FunctionalProgramming;
using MessageBus;
using Ninject;
using PluginsBridge.Application;
using PluginsBridge.Application.Messages;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using Stubs;
using UniformResourceName;

namespace PluginsBridge.Application.Tests;

/// <summary>
/// Does the host's part as the IDE would: its bindings recorded, the module loaded, and the given
/// plug-ins (the stand-in editor plug-in by default).
/// </summary>
internal sealed class TestHost
{
    public static readonly Urn PluginUrn = new("urn:test:plugin");

    public readonly Recorder Errors = new(), Logs = new(), Bus = new();
    public readonly IKernel Kernel = new StandardKernel();
    public readonly IReadOnlyCollection<IMessageConsumer> Plugins;

    public TestHost(params IMessageConsumer[] plugins)
    {
        Plugins = plugins.Length == 0 ? [new StandInEditorPlugin(PluginUrn)] : plugins;
        var agentType = typeof(InjectAgentAttribute).FullName!;
        Kernel.Bind<IAgent<Exception>>().ToConstant(Errors).Named(Constants.ErrorHandler)
            .WithMetadata(agentType, InjectingAgentType.AdapterErrorHandler);
        Kernel.Bind<IAgent<LogMessage>>().ToConstant(Logs).Named(Constants.LogAgent)
            .WithMetadata(agentType, InjectingAgentType.AdapterLog);
        Kernel.Bind<IMessageBus>().ToConstant(Bus);
        Kernel.Bind<IReturnAddress>().To<ReturnAddress>().InSingletonScope();
        foreach (var plugin in Plugins)
            Kernel.Bind<IMessageConsumer>().ToConstant(plugin);
        Kernel.Load(new PluginsBridgeModule());
    }

    public T Get<T>() => Kernel.Get<T>();

    /// <summary>
    /// Handles one command whose header's channel takes the service's result, and gives that
    /// result.
    /// </summary>
    public async Task<CommandResult> Run(Func<CommandHeader, Task> handle)
    {
        await handle(Header(out var result));
        return await result.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public async Task<T> Run<T>(Func<CommandHeader, Task> handle) where T : CommandResult =>
        Assert.IsType<T>(await Run(handle));

    /// <summary>
    /// A header whose channel gives the result, for a result that comes later or not at all.
    /// </summary>
    public CommandHeader Header(out Task<CommandResult> result)
    {
        var reply = new TaskCompletionSource<CommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        result = reply.Task;
        return Get<IReturnAddress>()
            .CreateSingleMessageChannel<CommandResult>(
                r => Task.FromResult(reply.TrySetResult(r)),
                e => Task.FromResult(reply.TrySetResult(e)))
            .CreateHeader();
    }

    public async Task<Guid> Create(string name, Urn? pluginUrn = null)
    {
        var componentUId = Guid.NewGuid();
        var result = await Run<CreateComponentResult>(h => Get<ICreateNewComponentService>()
            .Handle(new CreateComponentCommand(h, pluginUrn ?? PluginUrn, componentUId, name, "Application", [])));
        Assert.True(result.IsSuccess);
        return componentUId;
    }

    public Task<FList<string>> Names() =>
        Get<IReplyAgent<IInstanceNameCacheMessage>>().Ask<FList<string>>(new GetComponentNames());
}

/// <summary>
/// The host's error handler, log agent and message bus: each keeps what it gets.
/// </summary>
internal sealed class Recorder : IAgent<Exception>, IAgent<LogMessage>, IMessageBus
{
    public readonly ConcurrentQueue<object> Received = new();

    public Task Send(object message)
    {
        Received.Enqueue(message);
        return Task.CompletedTask;
    }

    public Task Send(Exception message) => Send((object)message);

    public Task Send(LogMessage message) => Send((object)message);

    public IEnumerable<T> Of<T>() => Received.OfType<T>();
}

/// <summary>
/// A plug-in that registers every command (or none) and answers each with what the given function returns,
/// or not at all when it returns null.
/// </summary>
internal sealed class ScriptedPlugin(Func<Command, CommandResult?> answer, string urn = "urn:test:plugin", bool registers = true) : IMessageConsumer
{
    public readonly ConcurrentQueue<Command> Received = new();

    public Urn PluginUrn { get; } = new(urn);

    public bool IsRegistered<TCommand>() where TCommand : Command => registers;

    public Task SendMessage(Command command)
    {
        Received.Enqueue(command);
        return answer(command) is { } result ? command.Header.ResultChannel.Send(result) : Task.CompletedTask;
    }

    public static ScriptedPlugin Silent(string urn = "urn:test:plugin") => new(_ => null, urn);

    public static ScriptedPlugin Failing(ErrorResult error, string urn = "urn:test:plugin") => new(_ => error, urn);
}

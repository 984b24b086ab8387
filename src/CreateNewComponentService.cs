/*
 * Creates a component in a plug-in only after the shared name cache confirms the name is free for
 * that plug-in. A free name leads to an editor create command, forwarded through the plug-in
 * adapter with a reply channel tied to a success callback, an error callback and a timeout. On
 * success the created component's name is added to the same cache before success is reported on
 * the command's result channel. A taken name or an error reply reports failure on that channel.
 */
namespace PluginsBridge.Application;

using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using MessageBus;
using PluginsBridge.Messages.Commands;
using Properties;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using Messages;
using JalmenexAlta.Messages.Commands;
using BridgeCreateResult = PluginsBridge.Messages.CommandResults.CreateComponentResult;
using EditorResult = EditorModule.Messages.CommandResults.CreateComponentResult;
using EditorCreateComponentCommand = EditorModule.Messages.Commands.CreateComponentCommand;
using PluginsAdapter = AgentModel.Contract.IAgent<Messages.PluginsAdapter.ForwardMessage>;


internal class CreateNewComponentService : ICreateNewComponentService
{
    private readonly PluginsAdapter _pluginsAdapter;
    private readonly IReturnAddress _returnAddress;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IAgent<LogMessage> _logAgent;
    private readonly ITimeoutProvider _timeoutProvider;
    private readonly IMessageBus _messageBus;
    /// <summary>
    /// Both queried (Ask) and updated (Send) by this service, so it is the state that decides later
    /// name clashes for the same plug-in.
    /// </summary>
    private readonly IReplyAgent<IInstanceNameCacheMessage> _pouInstanceNameCache;

    public CreateNewComponentService(PluginsAdapter pluginsAdapter,
                     IReturnAddress returnAddress,
                     IAgent<Exception> errorHandler,
                     IAgent<LogMessage> logAgent,
                     ITimeoutProvider timeoutProvider,
                     IMessageBus messageBus,
                     IReplyAgent<IInstanceNameCacheMessage> componentNameCache)
    {
        _pluginsAdapter = pluginsAdapter;
        _returnAddress = returnAddress;
        _errorHandler = errorHandler;
        _logAgent = logAgent;
        _timeoutProvider = timeoutProvider;
        _messageBus = messageBus;
        _pouInstanceNameCache = componentNameCache;
    }

    /// <summary>
    /// The cached answer becomes an option that keeps only a false (name free) result, so Match
    /// runs the forwarding branch for a free name and the clash branch otherwise. Request receives
    /// the two callbacks, a factory binding them into a trigger with a timeout of 5000 whose expiry
    /// only logs the command type and plug-in, and a sender that builds the forwarded command's
    /// header from the reply channel. The name is added to the cache before success is sent, so
    /// later requests already see it as taken.
    /// </summary>
    public Task Handle(CreateComponentCommand c) =>
        _pouInstanceNameCache
            .Ask<bool>(new ContainsComponentName(c.ComponentName, c.PluginUrn))
            .AsOption()
            .Where(nameTaken => nameTaken == false)
            .Match(_ => _returnAddress.Request(
                        ((Func<EditorResult, Task>)(result =>
                            TaskEx
                                .Then(
                                    Task.CompletedTask, () => result.Component.AsOption<EditorModule.Messages.PouComponent>()
                                        .Tap(pou => this._pouInstanceNameCache.Send(new AddComponentName(pou.Name, c.ComponentUId, c.PluginUrn))))
                                .Then(() => c.Header.ResultChannel.Send(BridgeCreateResult.AsSuccess(Translator.From(result.Component), result.FileNames, result.TargetConnectionGroups)))),
                         (Func<ErrorResult, Task>)(error =>
                            HandleCreateComponentError(error, () => c.Header.ResultChannel.Send(BridgeCreateResult.AsFailure(c.ComponentUId))))),
                        tuple => tuple.Apply((ok, failure) => Trigger.Create<EditorResult, ErrorResult>(ok, failure,
                            _timeoutProvider.Start(5000,
                                () => _logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired,
                                    new object[] { typeof(EditorCreateComponentCommand), c.PluginUrn })),
                                _errorHandler))),
                        (IMessageChannel<EditorResult> channel) => _pluginsAdapter.Send(new Messages.PluginsAdapter.ForwardMessage(c.PluginUrn,
                            new EditorCreateComponentCommand(channel.CreateHeader())
                            {
                                ComponentUId = c.ComponentUId,
                                ComponentName = c.ComponentName,
                                ComponentPath = c.ComponentPath,
                                TargetComponents = ImmutableCollectionsMarshal.AsImmutableArray(c.TargetComponents.Select(Translator.To).ToArray())
                            }))),

                    () => Task.WhenAll(
                        c.Header.ResultChannel.Send(BridgeCreateResult.AsFailure(c.ComponentUId)),
                        _messageBus.Send(new ShowMessageViewCommand(String.Format(Resources.ComponentNameAlreadyExists, c.ComponentName), JalmenexAlta.Messages.Commands.MessageIcon.Error, null))
                    ));

    /// <summary>
    /// No name check: the plug-in names the component from its files. As for a create, a POU's
    /// name is added to the cache before success is sent; errors go through
    /// HandleCreateComponentByFileNamesError.
    /// </summary>
    public Task Handle(CreateComponentByFileNamesCommand c) =>
        _returnAddress.Request(
            ((Func<EditorResult, Task>)(result =>
                result.Component.AsOption<EditorModule.Messages.PouComponent>()
                    .Tap(pou => _pouInstanceNameCache.Send(new AddComponentName(pou.Name, c.ComponentUId, c.PluginUrn)))
                    .Then(() => c.Header.ResultChannel.Send(BridgeCreateResult.AsSuccess(Translator.From(result.Component), result.FileNames, result.TargetConnectionGroups)))),
             (Func<ErrorResult, Task>)(error =>
                HandleCreateComponentByFileNamesError(error, () => c.Header.ResultChannel.Send(BridgeCreateResult.AsFailure(c.ComponentUId))))),
            tuple => tuple.Apply((ok, failure) => Trigger.Create<EditorResult, ErrorResult>(ok, failure,
                _timeoutProvider.Start(5000,
                    () => _logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired,
                        typeof(EditorModule.Messages.Commands.CreateComponentByFileNamesCommand), c.PluginUrn)),
                    _errorHandler))),
            (IMessageChannel<EditorResult> channel) => _pluginsAdapter.Send(new Messages.PluginsAdapter.ForwardMessage(c.PluginUrn,
                new EditorModule.Messages.Commands.CreateComponentByFileNamesCommand(channel.CreateHeader())
                {
                    ComponentUId = c.ComponentUId,
                    FileNames = c.FileNames,
                    TargetComponents = ImmutableCollectionsMarshal.AsImmutableArray(c.TargetComponents.Select(Translator.To).ToArray())
                })));

    /// <summary>
    /// The failure report from sentErrorAction is started first, because arguments are evaluated
    /// left to right. The error then goes to the error handler for system errors or is shown as one
    /// message per project error. Any other result type throws after the failure send has already
    /// begun.
    /// </summary>
    private Task HandleCreateComponentError(ErrorResult result, Func<Task> sentErrorAction) =>
        Task.WhenAll(sentErrorAction(), result switch
                    {
                        SystemErrorResult res => _errorHandler.Send(res.Exception),
                        UserProjectErrorResult res => res.Errors.ForEach(error => _messageBus.Send(
                                    new ShowMessageViewCommand(error.Text, JalmenexAlta.Messages.Commands.MessageIcon.Error, error.Header)
                                    )),
                        _ => throw new UnhandledErrorResultException(result)
                    });

    /// <summary>
    /// Same pattern with only the system-error branch, so a user project error result also reaches
    /// the throwing case.
    /// </summary>
    private Task HandleCreateComponentByFileNamesError(ErrorResult result, Func<Task> sentErrorAction) =>
        Task.WhenAll(sentErrorAction(), result switch
                    {
                        SystemErrorResult res => _errorHandler.Send(res.Exception),
                        _ => throw new UnhandledErrorResultException(result)
                    });
}

/*
 * Asks a plugin to open a component from files, records the opened component's name and reports
 * the outcome on the caller's result channel. The handler builds a reply channel whose success,
 * failure and timeout branches are tied together by Trigger.Create. It then forwards the
 * editor-side command, carrying that channel's header, to the plugin named by PluginUrn.
 * Translator converts components between the bridge and editor message types in both directions.
 */
using System;
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.Messages.CommandResults;
using FunctionalProgramming;
using MessageBus;
using JalmenexAlta.Messages.Commands;
using PluginsBridge.Application.Messages;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using System.Threading.Tasks;
using System.Collections.Immutable;
using InstantiateMessage = PluginsBridge.Messages.InstantiateMessage;

namespace PluginsBridge.Application
{
    public sealed class OpenComponentFromFileService : IOpenComponentFromFileService
    {
        private readonly IAgent<ForwardMessage> _pluginsHandler;
        private readonly IReturnAddress _returnAddress;
        private readonly IMessageBus _messageBus;
        private readonly IAgent<System.Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;
        private readonly ITimeoutProvider _timeoutProvider;
        /// <summary>
        /// Receives AddComponentName entries that map a POU's name to the command's ComponentUId
        /// and PluginUrn.
        /// </summary>
        private readonly IReplyAgent<IInstanceNameCacheMessage> _instanceNameCache;

        public OpenComponentFromFileService(IAgent<ForwardMessage> pluginsHandler,
            IReturnAddress returnAddress,
            IMessageBus messageBus,
            IAgent<System.Exception> errorHandler,
            IAgent<LogMessage> logAgent,
            ITimeoutProvider timeoutProvider,
            IReplyAgent<IInstanceNameCacheMessage> instanceNameCache)
        {
            _pluginsHandler = pluginsHandler;
            _returnAddress = returnAddress;
            _messageBus = messageBus;
            _errorHandler = errorHandler;
            _logAgent = logAgent;
            _timeoutProvider = timeoutProvider;
            _instanceNameCache = instanceNameCache;
        }

        public Task Handle(PluginsBridge.Messages.Commands.OpenComponentFromFileCommand command)
        {
            // The timeout, started with 5000, logs the expiry against the plugin and also sends
            // the caller a failure reply carrying the ComponentUId. The forwarded command wraps
            // the single translated TargetComponent into a one-element ImmutableArray and passes
            // FileNames through unchanged.
            return _returnAddress.CreateChannel<SuccessfulResult>()
                .MapSuccess(result =>
                    {
                        // Only OpenComponentFromFileResult is accepted as a success; any other
                        // SuccessfulResult throws NotSupportedException.
                        switch (result)
                        {
                            case EditorModule.Messages.CommandResults.OpenComponentFromFileResult openResult:
                                // The name cache is sent to first and the caller's success reply
                                // second, chained with Then. The cache entry is added only when
                                // the returned component is a PouComponent. Otherwise the reply is
                                // still sent, with the translated component and the plugin's
                                // TargetConnectionGroups.
                                return FunctionalProgramming.TaskEx.Then(FunctionalProgramming.TaskEx
                                        .Then(Task.CompletedTask, () => openResult.Component.AsOption<EditorModule.Messages.PouComponent>().Tap(pou =>
                                            _instanceNameCache.Send(new AddComponentName(pou.Name,
                                                command.ComponentUId,
                                                command.PluginUrn)))),
                                    c => command.Header.ResultChannel.Send(
                                        PluginsBridge.Messages.CommandResults.OpenComponentFromFileResult
                                            .AsSuccess(Translator.From(openResult.Component), openResult.TargetConnectionGroups)));
                            default:
                                throw new System.NotSupportedException();
                        }
                    })
                .MapFailure(error =>
                {
                    // Every failure answers the caller with the original ComponentUId before the
                    // error details are routed to the footer.
                    var failureReply = command.Header.ResultChannel.Send(
                        PluginsBridge.Messages.CommandResults.OpenComponentFromFileResult.AsFailure(command.ComponentUId));
                    Task footerMessages;
                    switch (error)
                    {
                        // A system error puts its exception into the footer through the message
                        // bus.
                        case SystemErrorResult r:
                            footerMessages =
                                _messageBus.Send(new AddMessageToFooter(r.Exception));
                            break;
                        // A user project error adds one footer entry per listed error, formatted
                        // as code and text joined by a colon. For example, code 7 with text
                        // Missing becomes 7:Missing.
                        case UserProjectErrorResult r:
                            footerMessages = r.Errors.ForEach(item =>
                                _messageBus.Send(new AddMessageToFooter($"{item.Code}:{item.Text}")));
                            break;
                        // Any other error type throws, after the failure reply above has already
                        // been sent.
                        default:
                            throw new EditorModule.MessageSystem.UnhandledErrorResultException(error);
                    }

                    // Completes when both the caller's reply and the footer messages have been
                    // sent.
                    return Task.WhenAll(failureReply, footerMessages);
                })
                .Let(tuple =>
                    tuple.Apply((ok, failure) => Trigger.Create(
                        ok,
                        failure,
                        _timeoutProvider.Start(5000,
                            () => Task.WhenAll(_logAgent.Send(new LogMessage(
                                    Resources.CommandResponseTimeoutExpired,
                                    typeof(EditorModule.Messages.Commands.OpenComponentFromFileCommand),
                                    command.PluginUrn)),
                                command.Header.ResultChannel.Send(
                                    PluginsBridge.Messages.CommandResults.OpenComponentFromFileResult.AsFailure(
                                        command.ComponentUId))), _errorHandler))))
                .MapChannel(channel => _pluginsHandler.Send(new ForwardMessage(
                    command.PluginUrn,
                    new EditorModule.Messages.Commands.OpenComponentFromFileCommand(channel.CreateHeader())
                    {
                        ComponentUId = command.ComponentUId,
                        FileNames = command.FileNames,
                        TargetComponents = ImmutableArray.Create(Translator.To(command.TargetComponent))
                    })));
        }
    }
}

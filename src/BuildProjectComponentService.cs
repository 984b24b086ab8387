/*
 * Asks a plugin to build a project component and hands the result back to the requester. Handle
 * opens a reply channel typed for the editor-module build result and maps that result into the
 * plugins-side result. On failure it first sends a failure result, then routes the error by its
 * kind, and any kind other than the two handled ones throws UnhandledErrorResultException.
 * Success, failure and a timeout are joined into one trigger. The editor-module command, holding
 * only the component id and the channel header, is then forwarded to the plugin named by
 * PluginUrn.
 */
using AgentModel.Contract;
using EditorModule.Messages.Commands;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using MessageBus;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;

namespace PluginsBridge.Application
{
    internal class BuildProjectComponentService : IBuildProjectComponentService
    {
        /// <summary>
        /// Receives the ForwardMessage that pairs the plugin URN with the editor-module build
        /// command.
        /// </summary>
        private readonly IAgent<ForwardMessage> _pluginsAdapter;
        /// <summary>
        /// Used only on a UserProjectErrorResult: each error item becomes its own
        /// ShowMessageViewCommand with the error icon, the item's text and the item's header.
        /// </summary>
        private readonly IMessageBus            _messageBus;
        /// <summary>
        /// Creates the reply channel whose header rides on the forwarded command, so the plugin's
        /// answer is matched to this request's handlers.
        /// </summary>
        private readonly IReturnAddress         _returnAddress;
        /// <summary>
        /// Gets the exception of a SystemErrorResult and is passed to the timeout provider as well.
        /// </summary>
        private readonly IAgent<System.Exception>           _errorHandler;
        /// <summary>
        /// Written to only when the timeout fires, with the editor-module command type and the
        /// plugin URN.
        /// </summary>
        private readonly IAgent<LogMessage>     _logAgent;
        /// <summary>
        /// Started with 5000 and the logging callback for every handled command.
        /// </summary>
        private readonly ITimeoutProvider       _timeoutProvider;

        /// <summary>
        /// The InjectAgent attributes tag each agent parameter with its adapter role, while the
        /// bus, return address and timeout provider are plain dependencies.
        /// </summary>
        public BuildProjectComponentService(
            [InjectAgent(InjectingAgentType.AdapterComponentsCommand)] IAgent<ForwardMessage> pluginsAdapter,
            IMessageBus                                                messageBus,
            IReturnAddress                                             returnAddress,
            [InjectAgent(InjectingAgentType.AdapterErrorHandler)] IAgent<System.Exception>              errorHandler,
            [InjectAgent(InjectingAgentType.AdapterLog)] IAgent<LogMessage>          logAgent,
            ITimeoutProvider                                           timeoutProvider
        )
        {
            _pluginsAdapter  = pluginsAdapter;
            _messageBus      = messageBus;
            _returnAddress   = returnAddress;
            _errorHandler    = errorHandler;
            _logAgent        = logAgent;
            _timeoutProvider = timeoutProvider;
        }

        /// <summary>
        /// The plugin's built component goes through Translator.From to the caller. A system error
        /// goes to the error handler, and each user project error is shown through the message
        /// bus. A timeout only logs.
        /// </summary>
        public Task Handle(PluginsBridge.Messages.Commands.BuildProjectComponentCommand command) =>
            _returnAddress.CreateChannel<EditorModule.Messages.CommandResults.BuildProjectComponentResult>()
                .MapSuccess(result => command.Header.ResultChannel.Send(
                    BuildProjectComponentResult.AsSuccess(Translator.From(result.Component))))
                .MapFailure(error => Task.WhenAll(
                    command.Header.ResultChannel.Send(BuildProjectComponentResult.AsFailure()),
                    error switch
                    {
                        SystemErrorResult systemError => _errorHandler.Send(systemError.Exception),
                        UserProjectErrorResult userError => userError.Errors.ForEach(item => _messageBus.Send(
                            new JalmenexAlta.Messages.Commands.ShowMessageViewCommand(item.Text, JalmenexAlta.Messages.Commands.MessageIcon.Error, item.Header))),
                        _ => throw new UnhandledErrorResultException(error)
                    }))
                .Let(tuple => tuple.Apply((ok, failure) => AgentModel.Trigger.Create(
                    ok,
                    failure,
                    _timeoutProvider.Start(5000,
                        () => _logAgent.Send(new LogMessage(
                            Properties.Resources.CommandResponseTimeoutExpired,
                            typeof(EditorModule.Messages.Commands.BuildProjectComponentCommand),
                            command.PluginUrn)), _errorHandler))))
                .MapChannel(channel => _pluginsAdapter.Send(new ForwardMessage(
                    command.PluginUrn,
                    new EditorModule.Messages.Commands.BuildProjectComponentCommand(channel.CreateHeader())
                    {
                        ComponentUId = command.ComponentUId
                    })));
    }
}

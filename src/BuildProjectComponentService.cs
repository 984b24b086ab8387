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
    /// <summary>
    /// Same wiring as the other component services, plus the message bus.
    /// </summary>
    internal class BuildProjectComponentService : IBuildProjectComponentService
    {
        private readonly IAgent<ForwardMessage> _pluginsAdapter;
        private readonly IMessageBus            _messageBus;
        private readonly IReturnAddress         _returnAddress;
        private readonly IAgent<System.Exception>           _errorHandler;
        private readonly IAgent<LogMessage>     _logAgent;
        private readonly ITimeoutProvider       _timeoutProvider;

        /// <summary>
        /// The three agent parameters are told apart only by their InjectAgent tags; swapping a tag
        /// routes commands, errors or logs to the wrong adapter.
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
    }
}

using System.Threading.Tasks;
using EditorModule.Messages;
using EditorModule.Messages.Commands;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using AgentModel.Contract;
using MessageBus;
using EditorModule.Messages.CommandResults;
using JalmenexAlta.Messages;
using UniformResourceName;

namespace PluginsBridge.Application
{
    /// <summary>
    /// Handles the create-component command; errors from the plugin go through HandleError.
    /// </summary>
    internal class CreateNewComponentService : ICreateNewComponentService
    {
        private readonly IAgent<ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress         _returnAddress;
        private readonly IAgent<System.Exception>           _errorHandler;
        private readonly IAgent<LogMessage>     _logAgent;
        private readonly ITimeoutProvider       _timeoutProvider;

        public CreateNewComponentService(
            [InjectAgent(InjectingAgentType.AdapterComponentsCommand)] IAgent<ForwardMessage> pluginsAdapter,
            IReturnAddress                                             returnAddress,
            [InjectAgent(InjectingAgentType.AdapterErrorHandler)] IAgent<System.Exception>              errorHandler,
            [InjectAgent(InjectingAgentType.AdapterLog)] IAgent<LogMessage>          logAgent,
            ITimeoutProvider                                           timeoutProvider
        )
        {
            _pluginsAdapter  = pluginsAdapter;
            _returnAddress   = returnAddress;
            _errorHandler    = errorHandler;
            _logAgent        = logAgent;
            _timeoutProvider = timeoutProvider;
        }

        /// <summary>
        /// Reports the failure back through sentErrorAction and, for system errors, also forwards
        /// the exception to the error handler. Any other ErrorResult subtype throws.
        /// </summary>
        private Task HandleError(ErrorResult result, System.Func<Task> sentErrorAction)
        {
            // Started before the type check, so the failure reply is already under way even when
            // an unknown result type makes this method throw.
            var sendErrorTask = sentErrorAction.Invoke();

            Task errorTask;
            switch (result)
            {
                case SystemErrorResult systemErrorResult:
                    errorTask = _errorHandler.Send(systemErrorResult.Exception);
                    break;
                default:
                    // Thrown synchronously, not as a faulted task, so the caller sees it at the
                    // call site rather than when awaiting.
                    throw new UnhandledErrorResultException(result);
            }

            // Completes only after both the reply and the error-handler hand-off finish; a fault
            // in either faults the returned task.
            return Task.WhenAll(sendErrorTask, errorTask);
        }
    }
}

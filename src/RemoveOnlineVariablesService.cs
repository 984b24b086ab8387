/*
 * Forwards a request to remove online variables of one component to the plugin named by PluginUrn,
 * and answers the caller with success or failure when that plugin replies. The header carries a
 * single-message SuccessfulResult channel that holds both reply handlers. A trigger with a timeout
 * logs replies that come too late, and system errors are handed to the error handler.
 */
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using EditorModuleCommands = EditorModule.Messages.Commands;

namespace PluginsBridge.Application
{
    /// <summary>
    /// Service for removing online variables.
    /// </summary>
    internal sealed class RemoveOnlineVariablesService : IRemoveOnlineVariablesService
    {
        private readonly IAgent<ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<Exception> _errorHandler;
        private readonly ITimeoutProvider _timeoutProvider;
        private readonly IAgent<LogMessage> _logAgent;

        public RemoveOnlineVariablesService(IAgent<Exception> errorHandler,
                             IAgent<ForwardMessage> pluginsAdapter,
                             IReturnAddress returnAddress,
                             ITimeoutProvider timeoutProvider,
                             IAgent<LogMessage> logAgent)
        {
            _errorHandler = errorHandler;
            _pluginsAdapter = pluginsAdapter;
            _returnAddress = returnAddress;
            _timeoutProvider = timeoutProvider;
            _logAgent = logAgent;
        }

        /// <inheritdoc/>
        public Task Handle(RemoveOnlineVariablesCommand c)
        {
            // The success handler awaits the caller's success send. In the error handler the
            // failure send is started before the conditional runs, so it is already under way when
            // a non-SystemErrorResult error throws UnhandledErrorResultException. Apply then joins
            // the SuccessfulResult receiver's ok and failure parts into a trigger whose 5000
            // timeout logs the editor-side command type and plugin URN, with errors going to
            // _errorHandler.
            return _pluginsAdapter.Send(new ForwardMessage(c.PluginUrn,
                                                          new EditorModuleCommands.OnlineMode.RemoveOnlineVariablesCommand(ReturnAddressExtensions.CreateHeader<SuccessfulResult>(_returnAddress.CreateSingleMessageChannel<SuccessfulResult>(
                                                                    async (e) => await c.Header.ResultChannel.Send(RemoveOnlineVariablesResult.AsSuccess()),
                                                                    (error) => Task.WhenAll(c.Header.ResultChannel.Send(RemoveOnlineVariablesResult.AsFailure()),
                                                                                     (error is SystemErrorResult systemError) ?
                                                                                                _errorHandler.Send(systemError.Exception) :
                                                                                                        throw new UnhandledErrorResultException(error))))) 
                                                          { 
                                                              // The incoming VariableIds become the outgoing
                                                              // VariableUIds next to the component UId. No check
                                                              // is made on the list, so an empty list is still
                                                              // forwarded.
                                                              ComponentUId = c.ComponentUId,
                                                              VariableUIds = c.VariableIds,
                                                          }))
                                     .Send(_returnAddress.CreateMessageReceiver<SuccessfulResult>())
                                     .Apply((ok, failure) => Trigger.Create(ok, 
                                                                            failure,
                                                                            _timeoutProvider.Start(5000, 
                                                                                                   () => _logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired, 
                                                                                                                                      typeof(EditorModuleCommands.OnlineMode.RemoveOnlineVariablesCommand), 
                                                                                                                                      c.PluginUrn)), 
                                                                                                _errorHandler)));
        }
    }
}

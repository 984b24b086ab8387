/*
 * Forwards a debugger-marker removal to the plugin named by PluginUrn and maps that plugin's reply
 * to success or failure on the caller's result channel. It follows the remove-component flow with
 * no cache step. The header's single-message channel carries both handlers, and a trigger with a
 * timeout logs replies that come too late. System errors are handed to the error handler, and any
 * other error result throws.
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
using EditorModuleResults = EditorModule.Messages.CommandResults.OnlineMode;

namespace PluginsBridge.Application
{
    /// <summary>
    /// Service for removing a debugger marker.
    /// </summary>
    internal sealed class RemoveDebuggerMarkerService : IRemoveDebuggerMarkerService
    {
        private readonly IAgent<ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<Exception> _errorHandler;
        private readonly ITimeoutProvider _timeoutProvider;
        private readonly IAgent<LogMessage> _logAgent;

        public RemoveDebuggerMarkerService(IAgent<Exception> errorHandler,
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
        public Task Handle(RemoveDebuggerMarkerCommand c)
        {
            // Unlike the other single-plugin services, the reply channel and the receiver are
            // typed to the online-mode RemoveDebuggerMarkerResult rather than SuccessfulResult,
            // and both places must use the same type. The success handler awaits the caller's
            // success send. The error handler starts the failure send first, then either forwards
            // a SystemErrorResult's exception or throws UnhandledErrorResultException for any
            // other error. Apply joins the receiver's ok and failure parts into a trigger with a
            // 5000 timeout whose log entry names the editor-side command type and the plugin URN.
            return _pluginsAdapter.Send(new ForwardMessage(c.PluginUrn,
                                                           new EditorModuleCommands.OnlineMode.RemoveDebuggerMarkerCommand(ReturnAddressExtensions.CreateHeader<EditorModuleResults.RemoveDebuggerMarkerResult>(_returnAddress.CreateSingleMessageChannel<EditorModuleResults.RemoveDebuggerMarkerResult>(
                                                                    async (e) => await c.Header.ResultChannel.Send(RemoveDebuggerMarkerResult.AsSuccess()),
                                                                    (error) => Task.WhenAll(c.Header.ResultChannel.Send(RemoveDebuggerMarkerResult.AsFailure()),
                                                                                     (error is SystemErrorResult systemError) ?
                                                                                                _errorHandler.Send(systemError.Exception) :
                                                                                                        throw new UnhandledErrorResultException(error))))) 
                                                           { 
                                                               // Only ComponentUId is copied from the incoming
                                                               // command onto the outgoing one.
                                                               ComponentUId = c.ComponentUId 
                                                           }))
                                  .Send(_returnAddress.CreateMessageReceiver<EditorModuleResults.RemoveDebuggerMarkerResult>())
                                  .Apply((ok, failure) => Trigger.Create(ok, 
                                                                         failure, 
                                                                         _timeoutProvider.Start(5000, 
                                                                                               () => _logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired, 
                                                                                                                                  typeof(EditorModuleCommands.OnlineMode.RemoveDebuggerMarkerCommand),
                                                                                                                                  c.PluginUrn)), 
                                                                                    _errorHandler)));
        }
    }
}

/*
 * Forwards a remove-component request to the single plugin named by the command's PluginUrn, and
 * turns that plugin's reply into a success or failure on the caller's result channel. On success
 * the instance name cache is sent a removal for the component before the caller hears back. On
 * error the caller gets a failure and system errors go to the error handler. A trigger with a
 * timeout guards the reply and logs when the plugin answers too late.
 */
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Application.Messages;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;

using EditorModuleCommands = EditorModule.Messages.Commands;

namespace PluginsBridge.Application
{
    /// <summary>
    /// Service for removing a component.
    /// </summary>
    internal sealed class RemoveComponentService : IRemoveComponentService
    {
        private readonly IAgent<ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;
        private readonly ITimeoutProvider _timeoutProvider;
        /// <summary>
        /// Receives a RemoveComponent with the component's UId, and only on the success path of
        /// Handle.
        /// </summary>
        private readonly IAgent<IInstanceNameCacheMessage> _instanceNameCache;

        public RemoveComponentService(IAgent<ForwardMessage> pluginsAdapter,
                                      IReturnAddress returnAddress,
                                      IAgent<Exception> errorHandler,
                                      IAgent<LogMessage> logAgent,
                                      ITimeoutProvider timeoutProvider,
                                      IAgent<IInstanceNameCacheMessage> instanceNameCache)
        {
            _pluginsAdapter = pluginsAdapter;
            _returnAddress = returnAddress;
            _errorHandler = errorHandler;
            _logAgent = logAgent;
            _timeoutProvider = timeoutProvider;
            _instanceNameCache = instanceNameCache;
        }

        /// <inheritdoc/>
        public Task Handle(RemoveComponentCommand c)
        {
            // The reply channel is single-message and typed to SuccessfulResult. The success
            // handler uses Then, so the caller's success is sent only after the cache send
            // completes. In the error handler the WhenAll arguments are evaluated left to right,
            // so the failure send has already started when a non-system error throws
            // UnhandledErrorResultException. The forward is then paired with a SuccessfulResult
            // receiver, and Apply joins its ok and failure parts into a trigger with a 5000
            // timeout; its log entry names the editor-side command type and the plugin URN, and
            // errors go to _errorHandler.
            return _pluginsAdapter.Send(new ForwardMessage(c.PluginUrn,
                                                          new EditorModule.Messages.Commands.RemoveComponentCommand(ReturnAddressExtensions.CreateHeader<SuccessfulResult>(_returnAddress.CreateSingleMessageChannel<SuccessfulResult>(
                                                                    (e) =>
                                                                        _instanceNameCache.Send(new RemoveComponent(c.ComponentUId))
                                                                            .Then(() => c.Header.ResultChannel.Send(RemoveComponentResult.AsSuccess())), 
                                                                    (error) =>
                                                                        Task.WhenAll(c.Header.ResultChannel.Send(RemoveComponentResult.AsFailure()),
                                                                                     (error is SystemErrorResult systemError) ?
                                                                                                _errorHandler.Send(systemError.Exception) :
                                                                                                        throw new UnhandledErrorResultException(error))))) 
                                                          { 
                                                              // Tells the plugin which component to remove; which
                                                              // plugin gets the command is set by PluginUrn in the
                                                              // ForwardMessage.
                                                              ComponentUId = c.ComponentUId 
                                                          }))
                                     .Send(_returnAddress.CreateMessageReceiver<SuccessfulResult>())
                                     .Apply((ok, failure) => Trigger.Create(ok,
                                                                            failure,
                                                                            _timeoutProvider.Start(5000, 
                                                                                                   () => _logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired, typeof(EditorModuleCommands.RemoveComponentCommand), c.PluginUrn)), 
                                                                                                   _errorHandler)));
        }
    }
}

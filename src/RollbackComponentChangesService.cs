/*
 * Holds what rolling back component changes uses. That covers the plugins adapter for forwarding
 * to plugins, a return address for replies, an error handler, a timeout provider with a log agent,
 * and the instance-name cache. All of these arrive through the constructor and are kept in
 * readonly fields.
 */
using System;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using PluginsBridge.Application.Messages;
using PluginsBridge.Messages.CommandResults;
using RollbackComponentChangesCommand = PluginsBridge.Messages.Commands.RollbackComponentChangesCommand;
using Ninject;
using FunctionalProgramming;
using PluginsBridge.Application.Properties;
using EditorModule.Messages;
using PluginsAdapter = PluginsBridge.Application.Messages.PluginsAdapter;

namespace PluginsBridge.Application
{
    internal class RollbackComponentChangesService : IRollbackComponentChangesService
    {
        private readonly IAgent<PluginsAdapter.ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<Exception> _errorHandler;
        private readonly ITimeoutProvider _timeoutProvider;
        private readonly IAgent<LogMessage> _logAgent;
        /// <summary>
        /// Unlike in the rename service, this cache dependency is a plain agent. It can send
        /// messages but cannot ask and await an answer.
        /// </summary>
        private readonly IAgent<IInstanceNameCacheMessage> _instanceNameCache;

        /// <summary>
        /// Named attributes select the error-handler and log-agent bindings. The other dependencies
        /// are resolved by their type alone.
        /// </summary>
        public RollbackComponentChangesService(
            [Named(Constants.ErrorHandler)] IAgent<Exception> errorHandler, IAgent<PluginsAdapter.ForwardMessage> pluginsAdapter, IReturnAddress returnAddress,
            ITimeoutProvider timeoutProvider, [Named(Constants.LogAgent)] IAgent<LogMessage> logAgent, IAgent<IInstanceNameCacheMessage> instanceNameCache)
        {
            _errorHandler = errorHandler;
            _pluginsAdapter = pluginsAdapter;
            _returnAddress = returnAddress;
            _timeoutProvider = timeoutProvider;
            _logAgent = logAgent;
            _instanceNameCache = instanceNameCache;
        }

        /// <summary>
        /// When the rolled-back component is a POU, its name is sent to the cache before the
        /// caller hears success. Only system errors are accepted, and go to the error handler. A
        /// timeout only logs.
        /// </summary>
        public Task Handle(RollbackComponentChangesCommand command) =>
            _returnAddress.CreateChannel<EditorModule.Messages.CommandResults.RollbackComponentChangesResult>()
                .MapSuccess(result => result.Component.AsOption<PouComponent>()
                    .Tap(pou => _instanceNameCache.Send(new RenameComponentName(command.ComponentUId, pou.Name)))
                    .Then(() => command.Header.ResultChannel.Send(RollbackComponentChangesResult.AsSuccess())))
                .MapFailure(error => Task.WhenAll(
                    command.Header.ResultChannel.Send(RollbackComponentChangesResult.AsFailure()),
                    error is SystemErrorResult systemError
                        ? _errorHandler.Send(systemError.Exception)
                        : throw new UnhandledErrorResultException(error)))
                .Let(tuple => tuple.Apply((ok, failure) => AgentModel.Trigger.Create(
                    ok,
                    failure,
                    _timeoutProvider.Start(5000,
                        () => _logAgent.Send(new LogMessage(
                            Resources.CommandResponseTimeoutExpired,
                            typeof(EditorModule.Messages.Commands.RollbackComponentChangesCommand),
                            command.PluginUrn)), _errorHandler))))
                .MapChannel(channel => _pluginsAdapter.Send(new PluginsAdapter.ForwardMessage(
                    command.PluginUrn,
                    new EditorModule.Messages.Commands.RollbackComponentChangesCommand(channel.CreateHeader())
                    {
                        ComponentUId = command.ComponentUId
                    })));
    }
}

/*
 * Asks the plugin named in the command to show the debugger's current location, and reports back
 * to the caller whether it answered. StartShow forwards the plugin's own command with a header
 * made from a reply channel. CreateTrigger then routes the plugin's answer to HandleSuccess or
 * HandleFail, with a 5000 timeout taken from the injected ITimeoutProvider. Each handler sends its
 * result through the command's header without a null check, so every command must carry a header.
 * On timeout the caller receives no result; only a log entry is written.
 */
using System;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;

namespace PluginsBridge.Application
{
    sealed partial class ShowDebuggerLocationService : IShowDebuggerLocationService
    {
        private readonly IAgent<ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<Exception> _errorHandler;
        private readonly ITimeoutProvider _timeoutProvider;
        private readonly IAgent<LogMessage> _logAgent;

        public ShowDebuggerLocationService(IAgent<Exception> errorHandler,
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

        /// <summary>
        /// The reply channel's trigger routes the plugin's answer to HandleSuccess or HandleFail,
        /// and StartShow sends the plugin's command with that channel's header.
        /// </summary>
        public Task Handle(ShowDebuggerLocationCommand c) =>
            _returnAddress.CreateChannel<SuccessfulResult>()
                .MapSuccess(result => HandleSuccess(result, c))
                .MapFailure(error => HandleFail(error, c))
                .Let(tuple => tuple.Apply((ok, failure) => CreateTrigger((ok, failure), c)))
                .MapChannel(channel => StartShow(channel, c));

        /// <summary>
        /// Sends success whatever the plugin returned, since the result itself is ignored.
        /// </summary>
        async Task HandleSuccess(SuccessfulResult _, ShowDebuggerLocationCommand c) =>
            await c.Header.ResultChannel.Send(ShowDebuggerLocationResult.AsSuccess());

        /// <summary>
        /// Only a SystemErrorResult is forwarded to _errorHandler. Any other ErrorResult throws
        /// after the failure send has started.
        /// </summary>
        Task HandleFail(ErrorResult error, ShowDebuggerLocationCommand c) =>
            Task.WhenAll(
                c.Header.ResultChannel.Send(ShowDebuggerLocationResult.AsFailure()),
                error switch
                {
                    SystemErrorResult ex => _errorHandler.Send(ex.Exception),
                    _ => throw new UnhandledErrorResultException(error)
                });

        /// <summary>
        /// If the timeout fires, the continuation runs, and its errors go to _errorHandler.
        /// </summary>
        Trigger<SuccessfulResult, ErrorResult> CreateTrigger((Func<SuccessfulResult, Task> ok, Func<ErrorResult, Task> failure) tuple, ShowDebuggerLocationCommand c) =>
             tuple.Apply((ok, failure) => Trigger.Create(ok, failure, _timeoutProvider.Start(5000, () => CreateTimeoutContinuation(c), _errorHandler)));

        /// <summary>
        /// Writes a log entry only. The caller's result channel gets nothing here.
        /// </summary>
        Task CreateTimeoutContinuation(ShowDebuggerLocationCommand c) =>
            _logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired, typeof(EditorModule.Messages.Commands.OnlineMode.ShowDebuggerLocationCommand), c.PluginUrn));

        /// <summary>
        /// The forwarded command carries no payload beyond its reply header.
        /// </summary>
        Task StartShow(IMessageChannel<SuccessfulResult> channel, ShowDebuggerLocationCommand c) =>
            _pluginsAdapter.Send(
                new ForwardMessage(c.PluginUrn,
                    new EditorModule.Messages.Commands.OnlineMode.ShowDebuggerLocationCommand(channel.CreateHeader<SuccessfulResult>())));
    }
}

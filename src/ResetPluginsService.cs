/*
 * Resets every plugin that accepts a ResetCommand while plugin events are paused. A count trigger
 * waits for one signal per plugin. Each plugin signals it when it replies with success, replies
 * with an error, or times out. When the count is reached, plugin events resume and the caller
 * receives success. If no plugin accepts the command, no pause, reset or result message is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.Messages.Commands;
using FunctionalProgramming;
using EditorModule.MessageSystem;
using PluginsBridge.Application.Messages;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;
using Ninject;
using UniformResourceName;

namespace PluginsBridge.Application
{
    internal class ResetPluginsService : IResetPluginService
    {
        /// <summary>
        /// This is the time each plugin gets to answer its ResetCommand. When it expires, a timeout
        /// log entry is written and that plugin is counted as done.
        /// </summary>
        private const int ResetPluginTimeout = 5000;
        private readonly IAgent<Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<IPluginEventHandlerMessage> _pluginEventHandler;
        private readonly ITimeoutProvider _timeoutProvider;

        public ResetPluginsService(
            [Named(Constants.ErrorHandler)] IAgent<Exception> errorHandler,
            [Named(Constants.LogAgent)] IAgent<LogMessage> logAgent,
            IReturnAddress returnAddress, IAgent<IPluginEventHandlerMessage> pluginEventHandler, ITimeoutProvider timeoutProvider)
        {
            _errorHandler = errorHandler;
            _logAgent = logAgent;
            _returnAddress = returnAddress;
            _pluginEventHandler = pluginEventHandler;
            _timeoutProvider = timeoutProvider;
        }

        public Task Handle(ResetPluginsCommand c, IReadOnlyCollection<IMessageConsumer> plugins)
        {
            // The list is built from the given plugins registered for ResetCommand.
            // Its count sizes the completion trigger.
            var consumerList = plugins.Where(item => item.IsRegistered<ResetCommand>()).ToFList();
            // Prelude.Some() starts an option chain. The Where filter drops it when the list is
            // empty, so none of the later steps run.
            return
                Prelude
                    .Some()
                    .Where(_ => !consumerList.IsEmpty)
                    .Map(_ => Prelude.Fun(() =>
                        Task.WhenAll(
                            _pluginEventHandler.Send(new Resume()),
                            c.Header.ResultChannel.Send(ResetPluginsResult.AsSuccess())
                            )))
                    .Map(completedFunc => Trigger.CreateByCount(consumerList.Count(), completedFunc))
                    .Tap(allResetTrigger => _pluginEventHandler.Send(new Pause(() =>
                        Task.WhenAll(consumerList.Select(plugin =>
                            Task.Run(() =>
                                Trigger.Create((SuccessfulResult c) => allResetTrigger.Signal(),
                                    (ErrorResult er) =>
                                    {
                                        // An error still counts toward the total. Only a
                                        // SystemErrorResult is accepted, and its exception goes to
                                        // the error handler. Any other error throws
                                        // UnhandledErrorResultException.
                                        return Task.WhenAll(allResetTrigger.Signal(),
                                            er
                                                .AsOption<SystemErrorResult>()
                                                .ThrowIfNone(() => new UnhandledErrorResultException(er))
                                                .Tap(r => _errorHandler.Send(r.Exception)));
                                    },
                                    _timeoutProvider.Start(ResetPluginTimeout,
                                        () => _logAgent.Send(
                                            new LogMessage(Properties.Resources.CommandResponseTimeoutExpired,
                                                typeof(ResetCommand), plugin.PluginUrn)).Then(allResetTrigger.Signal),
                                        _errorHandler))
                                    .Let(trigger => plugin.SendMessage(
                                        new ResetCommand(_returnAddress.CreateSingleMessageChannel(trigger).CreateHeader<SuccessfulResult>())))))))));
        }
    }
}

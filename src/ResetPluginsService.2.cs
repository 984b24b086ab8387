using System.Collections.Generic;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.Messages.CommandResults;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Application.Messages;
using PluginsBridge.Messages.CommandResults;
using MessageBus.MessageHeaders;
using PluginsBridge.Messages.Commands;
using EditorModule.Messages.Commands;
using Ninject;
using System;
using System.Linq;

namespace PluginsBridge.Application
{
    /// <summary>
    /// Pauses plugin event handling, sends every plugin a reset command and resumes events once
    /// each plugin has answered or timed out.
    /// </summary>
    internal class ResetPluginsService : IResetPluginService
    {
        /// <summary>
        /// Per-plugin limit in milliseconds; a plugin that has not answered by then counts as done
        /// so the whole reset can still finish.
        /// </summary>
        private const int ResetPluginTimeout = 3000; //ms

        private readonly IAgent<Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<IPluginEventHandlerMessage> _pluginEventHandler;

        public ResetPluginsService(
            IAgent<Exception> errorHandler,
            IAgent<LogMessage> logAgent,
            IReturnAddress returnAddress,
            IAgent<IPluginEventHandlerMessage> pluginEventHandler)
        {
            _errorHandler = errorHandler;
            _logAgent = logAgent;
            _returnAddress = returnAddress;
            _pluginEventHandler = pluginEventHandler;
    }

        public Task Handle(ResetPluginsCommand c, IReadOnlyCollection<IMessageConsumer> plugins)
        {
            // The completion action sends Resume and reports success on the command's result
            // channel; Header is assumed non-null here.
            return Prelude.Some(Prelude.Fun(()=>
            {
                return Task.WhenAll(
                _pluginEventHandler.Send(new Resume()),
                c.Header!.ResultChannel.Send(ResetPluginResult.AsSuccess()).AsTask());
            })).Map(completedFunc => Trigger.CreateByCount(plugins.Count, completedFunc))
                .Tap(allResetedTrigger =>
                {
                    // Every reset request is issued from inside the Pause callback, so no reset
                    // runs while events are still being handled.
                    return _pluginEventHandler.Send(new Pause(() =>
                    {
                        // The trigger fires the completion action after plugins.Count signals: one
                        // per success, error or timeout.
                        return Task.WhenAll(plugins.Select(plugin =>
                                Create(plugin.PluginUrn).Run(tuple => tuple.Apply((ok, failure) =>
                                        Trigger.Create(ok, failure,
                                            Timeout.Start(ResetPluginTimeout,
                                                () => Prelude.Some(Unit.Default)
                                                    .Tap(_ => _logAgent.Send(new LogMessage(Properties.Resources
                                                        .CommandResponseTimeoutExpired, typeof(ResetCommand),
                                                        plugin.PluginUrn)))
                                                    .Tap(_ => allResetedTrigger.Signal()),
                                                _errorHandler))))
                                    .RunWithChannel(channel =>
                                        plugin.SendMessage(new ResetCommand(channel.CreateHeader())))
                                    .Map(result =>
                                    {
                                        switch (result)
                                        {
                                            // A successful reset only counts toward the trigger;
                                            // nothing is reported per plugin.
                                            case SuccessfulResult:
                                                return Prelude.Some(Unit.Default)
                                                    .Tap(_ => allResetedTrigger.Signal())
                                                    .Ignore();
                                            // The trigger is signalled before the error is routed,
                                            // so a failed plugin still lets events resume and
                                            // success be reported.
                                            case ErrorResult er:
                                                var t = allResetedTrigger.Signal();
                                                // Only SystemErrorResult is forwarded to the error
                                                // handler; any other ErrorResult throws
                                                // UnhandledErrorResultException.
                                                var e = er switch
                                                {
                                                    SystemErrorResult s => _errorHandler.Send(s.Exception),
                                                    _ => throw new UnhandledErrorResultException(er)
                                                };

                                                return Task.WhenAll(t, e);
                                        }

                                        // Results other than success or error neither signal the
                                        // trigger nor report anything.
                                        return Task.CompletedTask;
                                    })));
                    }));
                });
        }
    }
}

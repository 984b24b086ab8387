using System;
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

namespace PluginsBridge.Application
{
    /// <summary>
    /// Forwards a component save to a plugin through the plugins adapter and reports success or
    /// failure on the caller's result channel.
    /// </summary>
    public class SaveComponentService : ISaveComponentService
    {
        private readonly IAgent<Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;
        private readonly IAgent<PluginsAdapter.ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;

        public SaveComponentService(
            IAgent<Exception> errorHandler,
            IAgent<LogMessage> logAgent,
            IAgent<PluginsAdapter.ForwardMessage> pluginsAdapter,
            IReturnAddress returnAddress)
        {
            _errorHandler = errorHandler;
            _logAgent = logAgent;
            _pluginsAdapter = pluginsAdapter;
            _returnAddress = returnAddress;
        }

        Task ISaveComponentService.Handle(SaveComponentCommand c, IPluginProxy plugin)
        {
           
            // The timeout here is 5000 ms, longer than the plugin reset limit; on expiry it logs
            // the timeout and reports failure.
            return Create(plugin.PluginUrn)
                .Run(tuple => tuple.Apply((ok, failure) =>
                    Trigger.Create(ok, failure,
                        Timeout.Start(5000, () => Prelude.Some(Unit.Default)
                                .Tap(_ => _logAgent.Send(new LogMessage(Properties.Resources
                                    .CommandResponseTimeoutExpired, typeof(EditorModule.Messages.Commands.SaveComponentCommand), c.PluginUrn)))
                                .Tap(_ => c.Header.AsOption()
                                    .Tap(header => header.ResultChannel.Send(SaveComponentResult.AsFailure()).AsTask())),
                            _errorHandler))))
                .RunWithChannel(channel =>
                {
                    // The plugin receives a fresh SaveComponentCommand whose header points at this
                    // reply channel, not at the caller's header.
                    return _pluginsAdapter.Send(new PluginsAdapter.ForwardMessage(c.PluginUrn,
                        new EditorModule.Messages.Commands.SaveComponentCommand(channel.CreateHeader())
                        {
                            ComponentUId = c.ComponentUid
                        }));
                })
                .Map(result =>
                {
                    switch (result)
                    {
                        // A missing caller header means nobody is waiting, so nothing is sent and
                        // a completed task is returned.
                        case SuccessfulResult e: return (c.Header?.ResultChannel.Send(SaveComponentResult.AsSuccess())
                                .AsTask()) ?? Task.CompletedTask;
                        // Failure is reported to the caller before the error is routed; an
                        // ErrorResult that is not a SystemErrorResult throws
                        // UnhandledErrorResultException.
                        case ErrorResult e:
                            Task resultTask = (c.Header?.ResultChannel.Send(SaveComponentResult.AsFailure())
                                .AsTask()) ?? Task.CompletedTask;

                            var exceptionTask = e switch
                            {
                                SystemErrorResult s => _errorHandler.Send(s.Exception),
                                _ => throw new UnhandledErrorResultException(e)
                            };

                            return Task.WhenAll(resultTask, exceptionTask)  ;
                    } ;
                    
                    // Results other than success or error are dropped without any reply to the
                    // caller.
                    return Task.CompletedTask;
                });
        }
    }
}

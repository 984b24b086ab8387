/*
 * Turns off online mode across plugins and reports one combined result to the caller. Handle picks
 * the consumers registered for the command and creates a shared trigger that counts their answers.
 * SendToPlugin gives each plugin its own reply channel, watched by a timer. The channel's answer,
 * error or timeout each feed the shared trigger, which then sends success or failure on the
 * caller's result channel.
 */
using EditorModule.MessageSystem;
using AgentModel.Contract;
using FunctionalProgramming;
using MessageBus;
using Ninject;
using EditorModule.Messages.CommandResults.OnlineMode;
using EditorModule.MessageSystem.CommandHeaders;
using AgentModel;
using EditorModule.Messages.Commands.OnlineMode;
using PluginsBridge.Messages;
using PluginsBridge.Application.Properties;
using static FunctionalProgramming.Prelude;
using static FunctionalProgramming.TaskEx;

namespace PluginsBridge.Application
{
    public sealed class DisableOnlineModeService(
        IReturnAddress returnAddress,
        ITimeoutProvider timeoutProvider,
        IAgent<LogMessage> logAgent,
        IAgent<Exception> errorHandler,
        IEnumerable<IMessageConsumer> messageConsumers) : IDisableOnlineModeService
    {
        private readonly IReturnAddress _returnAddress = returnAddress;
        private readonly ITimeoutProvider _timeoutProvider = timeoutProvider;
        private readonly IAgent<LogMessage> _logAgent = logAgent;
        /// <summary>
        /// Filtered once at construction, so its count also sizes the shared trigger in Handle.
        /// </summary>
        private readonly FList<IMessageConsumer> _consumerList =
            messageConsumers.Where(consumer => consumer.IsRegistered<DisableOnlineModeCommand>()).ToFList();
        private readonly IAgent<Exception> _errorHandler = errorHandler;

        /// <summary>
        /// With no consumers, success is sent at once; otherwise success and failure go to a
        /// trigger expecting one signal per consumer, and all plugin sends are awaited together.
        /// </summary>
        public Task Handle(PluginsBridge.Messages.Commands.DisableOnlineModeCommand c) => 
            Some((
                Fun(() => c.Header.ResultChannel.Send(PluginsBridge.Messages.CommandResults.DisableOnlineModeResult.AsSuccessfully())),
                Fun(() => c.Header.ResultChannel.Send(PluginsBridge.Messages.CommandResults.DisableOnlineModeResult.AsFailure()))))
                .IfElse(_ => !_consumerList.IsEmpty,
                    tuple => AsTask(Trigger.CreateByCount(_consumerList.Count(), tuple.Item1, tuple.Item2))
                        .Then(countTrigger => Task.WhenAll(_consumerList.Select(plugin => SendToPlugin(plugin, countTrigger)))),
                    tuple => tuple.Item1())
                .Ignore();

        private Task SendToPlugin(IMessageConsumer plugin, Trigger countTrigger)
        {
            // A plugin's result signals the shared trigger normally, while an error result signals
            // it as an error.
            var pluginTrigger = Some((
                (DisableOnlineModeResult result) => countTrigger.Signal(),
                (ErrorResult error) =>
                {
                    var errorSignal = countTrigger.SignalError();

                    // Only system errors carry an exception to forward to the error handler; any
                    // other error kind throws.
                    var errorReport = error switch
                    {
                        SystemErrorResult sysError => _errorHandler.Send(sysError.Exception),
                        _ => throw new UnhandledErrorResultException(error),
                    };

                    return Task.WhenAll(errorSignal, errorReport);
                }))
                .Map(tuple => tuple.Apply((ok, failure) =>
                    Trigger.Create(ok, failure,
                        _timeoutProvider.Start(
                            timeout: 2000,
                            onTimeout: () => Some(Unit.Default)
                                .Tap(_ => _logAgent.Send(new LogMessage(
                                    Resources.CommandResponseTimeoutExpired,
                                    typeof(DisableOnlineModeCommand),
                                    plugin.PluginUrn)))
                                .Tap(_ => countTrigger.Signal()),
                            errorHandler: _errorHandler))));

            // The header ties the command to this plugin's single-message reply channel and its
            // timeout.
            return pluginTrigger
                .Map(timeOutTrigger => 
                    _returnAddress.CreateSingleMessageChannel(timeOutTrigger).CreateHeader())
                .Tap(header => plugin.SendMessage(new DisableOnlineModeCommand(header)))
                .Ignore();
        }
    }
}

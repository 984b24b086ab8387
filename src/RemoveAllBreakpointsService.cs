/*
 * Fans a remove-all-breakpoints request out to every plugin consumer registered for the
 * editor-side command, and folds their replies into one result on the caller's result channel. The
 * consumer list is fixed when the service is built. Handle makes one counting trigger sized to
 * that list, then gives each plugin its own trigger and single-message reply channel, so every
 * plugin reply signals or errors the shared trigger. With no registered consumers the caller gets
 * success at once and no command is sent.
 */
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;

namespace PluginsBridge.Application
{
    /// <summary>
    /// Service for removing all breakpoints.
    /// </summary>
    internal sealed class RemoveAllBreakpointsService : IRemoveAllBreakpointsService
    {
        /// <summary>
        /// Filtered once in the constructor to consumers for which IsRegistered holds for the
        /// editor-side RemoveAllBreakpointsCommand; Handle reads it for both the empty check and
        /// the count.
        /// </summary>
        private readonly FList<IMessageConsumer> _consumerList;
        private readonly IReturnAddress _returnAddress;
        private readonly ITimeoutProvider _timeoutProvider;
        private readonly IAgent<Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;

        public RemoveAllBreakpointsService(IEnumerable<IMessageConsumer> messageConsumers, 
                                 IReturnAddress returnAddress,
                                 ITimeoutProvider timeoutProvider, 
                                 IAgent<Exception> errorHandler,
                                 IAgent<LogMessage> logAgent)
        {
            // The filter and ToFList run here only, so the list Handle uses is the one taken at
            // construction.
            _consumerList = messageConsumers.Where(consumer => consumer.IsRegistered<EditorModule.Messages.Commands.OnlineMode.RemoveAllBreakpointsCommand>()).ToFList();
            _returnAddress = returnAddress;
            _timeoutProvider = timeoutProvider;
            _errorHandler = errorHandler;
            _logAgent = logAgent;
        }

        /// <inheritdoc/>
        public Task Handle(RemoveAllBreakpointsCommand command)
        {
            // Some followed by Where gives None when the list is empty, so IfNone sends success
            // straight away and Map and Tap are skipped; past this point the list is known to be
            // non-empty.
            var task = Prelude.Some()
                              .Where(_ => !_consumerList.IsEmpty)
                              .IfNone(() => 
                                        command.Header.ResultChannel
                                                      .Send(RemoveAllBreakpointsResult.AsSuccessfully()))
                              .Map(_ =>
                              {
                                  var count = _consumerList.Count();

                                  // The main trigger gets the consumer count with a success sender
                                  // and a failure sender, and each plugin reply below calls Signal
                                  // or SignalError on it; for example, three registered plugins
                                  // give a count of three.
                                  return Trigger.CreateByCount(count,
                                                               () => command.Header.ResultChannel
                                                                                    .Send(RemoveAllBreakpointsResult.AsSuccessfully()),
                                                               () => command.Header.ResultChannel.Send(RemoveAllBreakpointsResult.AsFailure()));
                              })
                              .Tap(mainTrigger => _consumerList.ForEach(plugin => 
                              {
                                  // Per plugin, a success reply signals the main trigger. A
                                  // SystemErrorResult hands its exception to the error handler and
                                  // signals an error, while any other error result signals one and then
                                  // makes ThrowIfNone throw NotSupportedException. The timeout is
                                  // started with 2000, not the 5000 of the single-plugin services;
                                  // when it runs out, a log entry names the editor-side command
                                  // type and this plugin's URN. The Tap then sends the command
                                  // with a header whose reply channel feeds only this plugin's
                                  // trigger.
                                  return Prelude.Some(Trigger.Create<EditorModule.Messages.CommandResults.OnlineMode.RemoveAllBreakpointsResult, EditorModule.MessageSystem.ErrorResult>(
                                    successful => mainTrigger.Signal(),
                                    er => Task.WhenAll(mainTrigger.SignalError(),
                                                       er.AsOption<SystemErrorResult>()
                                                         .ThrowIfNone<NotSupportedException>()
                                                         .Tap(system => _errorHandler.Send(system.Exception))),
                                    _timeoutProvider.Start(2000, 
                                                           () => _logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired, 
                                                                                                   typeof(EditorModule.Messages.Commands.OnlineMode.RemoveAllBreakpointsCommand), 
                                                                                                   plugin.PluginUrn)),
                                                           _errorHandler)))
                                     .Tap(trigger => plugin.SendMessage(new EditorModule.Messages.Commands.OnlineMode.RemoveAllBreakpointsCommand(ReturnAddressExtensions.CreateHeader<EditorModule.Messages.CommandResults.OnlineMode.RemoveAllBreakpointsResult>(_returnAddress.CreateSingleMessageChannel<EditorModule.Messages.CommandResults.OnlineMode.RemoveAllBreakpointsResult>(trigger)))));
                              }));

            return task;
        }
    }
}

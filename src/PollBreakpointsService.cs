/*
 * Collects breakpoints from every plugin that registered the editor's RequestBreakpointsCommand
 * and returns them as one list. The command is sent to each such plugin over its own reply
 * channel. Each reply, failure or timeout signals a shared count trigger, and successful replies
 * add their translated breakpoints to a list shared by all those channels. The trigger then sends
 * the caller either the combined list or a failure.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Extensions;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Messages;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace PluginsBridge.Application
{
    public class PollBreakpointsService : IPollBreakpointsService
    {
        /// <summary>
        /// Passed to the timeout provider for each plugin's reply.
        /// </summary>
        private const int PollPluginTimeout = 5000;
        private readonly IAgent<System.Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;
        private readonly IReturnAddress _returnAddress;
        private readonly ITimeoutProvider _timeoutProvider;
        /// <summary>
        /// Built once at construction, so the set of polled plugins is fixed for the service's
        /// lifetime.
        /// </summary>
        private readonly FList<IMessageConsumer> _consumerList;


        public PollBreakpointsService(IAgent<System.Exception> errorHandler,
            IAgent<LogMessage> logAgent,
            IReturnAddress returnAddress,
            ITimeoutProvider timeoutProvider,
            IEnumerable<IMessageConsumer> plugins)
        {
            _errorHandler = errorHandler;
            _logAgent = logAgent;
            _returnAddress = returnAddress;
            _timeoutProvider = timeoutProvider;
            // Keeps only consumers that report RequestBreakpointsCommand as registered; plugins
            // without it are never asked.
            _consumerList = plugins.Where(item => item.IsRegistered<EditorModule.Messages.Commands.OnlineMode.RequestBreakpointsCommand>())
                .ToFList();
        }

        public Task Handle(RequestBreakpointsCommand c)
        {
            // With no consumers the option becomes empty, and the caller gets an immediate success
            // with an empty array. Otherwise the trigger is created with the consumer count, one
            // for each Signal or SignalError expected; for example, three plugins give a count of
            // three.
            return FList<Breakpoint>.Empty.Some()
                .Where(_ => !_consumerList.IsEmpty)
                .IfNone(() => c.Header.ResultChannel.Send(
                    RequestBreakpointsResult.AsSuccess(ImmutableArray<Breakpoint>.Empty)))
                .Tap(breakpoints =>
                    Trigger.CreateByCount(_consumerList.Count(),
                            () => c.Header.ResultChannel.Send(
                                RequestBreakpointsResult.AsSuccess(breakpoints.ToImmutableArray())),
                            () => c.Header.ResultChannel.Send(RequestBreakpointsResult.AsFailure()))
                        .Some()
                        .Tap(mainTrigger =>
                            _consumerList.ForEach(plugin =>
                            {
                                // On success the plugin's breakpoints are translated and merged
                                // into the shared list by FListInterlocked.Update through a
                                // reference, since replies from several plugins can arrive
                                // concurrently. Only after the merge is the trigger signalled, so
                                // the final reply includes them. A timeout logs the plugin's URN
                                // and then signals an error. A failure signals an error and
                                // forwards a SystemErrorResult's exception, while other error
                                // types throw UnhandledErrorResultException.
                                return _returnAddress
                                    .CreateChannel<EditorModule.Messages.CommandResults.OnlineMode.RequestBreakpointsResult>()
                                    .OnSend(channel =>
                                        plugin.SendMessage(
                                            new EditorModule.Messages.Commands.OnlineMode.RequestBreakpointsCommand(
                                                channel.CreateHeader())))
                                    .OnTimeout(_timeoutProvider.Start(PollPluginTimeout,
                                        () => _logAgent.Send(new LogMessage(
                                                Properties.Resources.CommandResponseTimeoutExpired,
                                                typeof(EditorModule.Messages.Commands.OnlineMode.
                                                    RequestBreakpointsCommand),
                                                plugin.PluginUrn))
                                            .Then(() => mainTrigger.SignalError()),
                                        _errorHandler))
                                    .MapSuccess(result =>
                                        Task.CompletedTask.Then(() => FListInterlocked.Update(ref breakpoints,
                                                (old, obtainedBreakpoints) => old.AddRangeFirst(obtainedBreakpoints),
                                                result.Breakpoints.Select(Translator.From).ToFList()))
                                            .Then(() => mainTrigger.Signal()))
                                    .MapFailure(er =>
                                        Task.WhenAll(
                                            mainTrigger.SignalError(),
                                            er.AsOption<SystemErrorResult>()
                                                .ThrowIfNone(() =>
                                                    new UnhandledErrorResultException(er))
                                                .Tap(r => _errorHandler.Send(r.Exception))));
                            })));
        }
    }
}

/*
 * Sends an enable-online-mode command to every plugin consumer registered for the editor's command
 * and combines their replies into one result for the caller. Each plugin answers on its own
 * single-message reply channel, which is bound to a trigger made for that plugin. Every per-plugin
 * trigger signals one shared trigger created with the consumer count. The shared trigger sends a
 * success result built from concurrent collections that the replies fill, or a failure result from
 * its timeout callback. With no registered consumer, an empty success result is sent at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.Messages;
using EditorModule.Messages.CommandResults.OnlineMode;
using EditorModule.MessageSystem;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.Messages.OnlineMode;
using FunctionalProgramming;
using MessageBus;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages;
using PluginsBridge.Messages.Commands;
using Unit = FunctionalProgramming.Unit;
using PluginsBridge.Messages.CommandResults;
using Breakpoint = PluginsBridge.Messages.Breakpoint;
using PossibleBreakpoint = PluginsBridge.Messages.PossibleBreakpoint;
using OnlineVariableChannel = PluginsBridge.Messages.OnlineVariableChannel;
using EnableOnlineModeCommand = PluginsBridge.Messages.Commands.EnableOnlineModeCommand;
using EnableOnlineModeResult = PluginsBridge.Messages.CommandResults.EnableOnlineModeResult;
using PluginEnableOnlineModeCommand = EditorModule.Messages.Commands.OnlineMode.EnableOnlineModeCommand;
using PluginEnableOnlineModeResult = EditorModule.Messages.CommandResults.OnlineMode.EnableOnlineModeResult;
using PluginBreakpoint = EditorModule.Messages.OnlineMode.Breakpoint;

namespace PluginsBridge.Application
{
    /// <summary>
    /// Keeps no per-request state: each Handle call builds its own collections and triggers, so
    /// concurrent commands never mix results.
    /// </summary>
    class EnableOnlineModeService : IEnableOnlineModeService
    {
        /// <summary>
        /// Fixed once in the constructor, so consumers registered later are never asked. Its count
        /// sets how many signals the shared trigger of each request is created with.
        /// </summary>
        private readonly FList<IMessageConsumer> _consumerList;

        /// <summary>
        /// Creates the single-message channel each plugin replies on, one per plugin per request.
        /// </summary>
        private readonly IReturnAddress _returnAddress;
        /// <summary>
        /// Starts each plugin's 2000 ms wait, whose expiry callback logs the command type and the
        /// plugin's URN.
        /// </summary>
        private readonly ITimeoutProvider _timeoutProvider;
        private readonly IAgent<Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;

        public EnableOnlineModeService(
            IEnumerable<IMessageConsumer> messageConsumers,
            IReturnAddress returnAddress,
            ITimeoutProvider timeoutProvider,
            IAgent<Exception> errorHandler,
            IAgent<LogMessage> logAgent)
        {
            // Keeps only consumers whose IsRegistered check for the plugin command returns true;
            // the others never receive the command.
            _consumerList = messageConsumers
                .Where(consumer => consumer.IsRegistered<PluginEnableOnlineModeCommand>())
                .ToFList();

            _returnAddress = returnAddress;
            _timeoutProvider = timeoutProvider;
            _errorHandler = errorHandler;
            _logAgent = logAgent;
        }

        /// <summary>
        /// All component ids in one reply map to that reply's single variable channel. The
        /// dictionary indexer lets a later reply overwrite an earlier channel for the same id,
        /// while the id bag keeps both entries. For example, plugin A replying with ids 1 and 2 and
        /// channel X gives 1→X, 2→X and bag [1, 2]. An error reply that is a SystemErrorResult
        /// sends its exception to the error handler and calls SignalError on the shared trigger;
        /// any other error type calls SignalError too and then makes ThrowIfNone throw
        /// NotSupportedException.
        /// </summary>
        public Task Handle(EnableOnlineModeCommand command)
            => Prelude.Some()
                .Where(_ => !_consumerList.IsEmpty)
                .Match(
                    match: _ =>
                        (from variableChannels in Prelude.Some(new ConcurrentDictionary<Guid, Channel<OnlineVariable>>())
                         let componentUIds = new ConcurrentBag<Guid>()
                         let breakpoints = new ConcurrentBag<PluginBreakpoint>()
                         let mainTrigger = AgentModel.Trigger.CreateByCount(
                             _consumerList.Count(),
                             main: () => command.Header.ResultChannel.Send(EnableOnlineModeResult.AsSuccess(
                                 ImmutableCollectionsMarshal.AsImmutableArray(
                                     variableChannels
                                         .Select(item => new OnlineVariableChannel(item.Key, item.Value))
                                         .ToArray()),
                                 ImmutableCollectionsMarshal.AsImmutableArray(
                                     componentUIds
                                         .ToArray()),
                                 ImmutableCollectionsMarshal.AsImmutableArray(
                                     breakpoints
                                         .Select(Translator.From)
                                         .ToArray()))),
                             timeout: () => command.Header.ResultChannel.Send(EnableOnlineModeResult.AsFailure()))
                         let createPluginTrigger = Prelude.Fun((IMessageConsumer plugin) =>
                             AgentModel.Trigger.Create<PluginEnableOnlineModeResult, ErrorResult>(
                                 result => Task.CompletedTask
                                     .Then(() => result.ComponentUIds.ForEach(componentUId => Prelude.Some()
                                         .Tap(_ => variableChannels[componentUId] = result.VariableChannel)
                                         .Tap(_ => componentUIds.Add(componentUId))))
                                     .Then(() => result.Breakpoints.ForEach(breakpoints.Add))
                                     .Then(mainTrigger.Signal),
                                 er => Task.WhenAll(
                                     mainTrigger.SignalError(),
                                     er.AsOption<SystemErrorResult>()
                                         .ThrowIfNone<NotSupportedException>()
                                         .Tap(system => _errorHandler.Send(system.Exception))),
                                 _timeoutProvider.Start(
                                     2000,
                                     () => _logAgent.Send(new LogMessage(
                                         Resources.CommandResponseTimeoutExpired,
                                         typeof(PluginEnableOnlineModeCommand),
                                         plugin.PluginUrn)),
                                     _errorHandler)))
                         select createPluginTrigger)
                        .Tap(createPluginTrigger => Task.WhenAll(
                            _consumerList
                                .Select(plugin => plugin.SendMessage(new PluginEnableOnlineModeCommand(
                                    _returnAddress
                                        .CreateSingleMessageChannel(createPluginTrigger(plugin))
                                        .CreateHeader<PluginEnableOnlineModeResult>())
                                {
                                    // Every plugin receives the same possible breakpoints,
                                    // converted with Translator.To, along with the command's
                                    // session id. Breakpoints come back through Translator.From
                                    // when the success result is built. All sends start together
                                    // and are combined with Task.WhenAll.
                                    PossibleBreakpoints = ImmutableCollectionsMarshal.AsImmutableArray(
                                        command
                                            .PossibleBreakpoints
                                            .Select(Translator.To)
                                            .ToArray()),
                                    SessionId = command.SessionId
                                }))))
                        .Ignore(),
                    none: () => command
                        .Header
                        .ResultChannel
                        .Send(EnableOnlineModeResult.AsSuccess(
                            ImmutableArray<OnlineVariableChannel>.Empty,
                            ImmutableArray<Guid>.Empty,
                            ImmutableArray<Breakpoint>.Empty)));
    }
}

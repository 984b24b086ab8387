/*
 * Forwards a link-programs-to-task command to the plugin named by its PluginUrn and answers the
 * caller on the command's own result channel. A reply channel is created first. Its success
 * handler, failure handler and a timeout are combined through Trigger.Create. Only then is the
 * editor-side command sent, carrying that channel's header, so the plugin's answer comes back to
 * those handlers.
 */
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.Commands;
using FunctionalProgramming;
using PluginsBridge.Application.Messages;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using System.Threading.Tasks;

namespace PluginsBridge.Application
{
    internal sealed class LinkProgramsToTaskService : ILinkProgramsToTaskService
    {
        /// <summary>
        /// Receives the forwarded command; ForwardMessage pairs it with the target plugin's URN.
        /// </summary>
        private readonly IAgent<ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;
        private readonly ITimeoutProvider _timeoutProvider;
        private readonly IAgent<System.Exception> _errorHandler;
        private readonly IAgent<LogMessage> _logAgent;

        public LinkProgramsToTaskService(
            IAgent<System.Exception> errorHandler,
            IAgent<LogMessage> logAgent,
            IAgent<ForwardMessage> pluginsAdapter,
            IReturnAddress returnAddress,
            ITimeoutProvider timeoutProvider)
        {
            _errorHandler = errorHandler;
            _logAgent = logAgent;
            _pluginsAdapter = pluginsAdapter;
            _returnAddress = returnAddress;
            _timeoutProvider = timeoutProvider;
        }


        public Task Handle(PluginsBridge.Messages.Commands.LinkProgramsToTaskCommand command)
        {
            // On success the reply echoes the incoming TaskComponentUId, ProgramNames and
            // ProgramsExecutionOrder rather than anything taken from the plugin's result. On
            // timeout (5000 passed to the timeout provider) only a log entry naming the plugin is
            // sent, and no result goes to the caller from this branch.
            return _returnAddress.CreateChannel<SuccessfulResult>()
                .MapSuccess(s =>
                    command.Header.ResultChannel.Send(
                        PluginsBridge.Messages.CommandResults.LinkProgramsToTaskResult.AsSuccess(
                            command.TaskComponentUId, command.ProgramNames, command.ProgramsExecutionOrder)))
                .MapFailure(er =>
                    {
                        // The failure reply is started before the error type is examined, so it is
                        // already sent even when an unexpected error type makes the switch throw.
                        var mainSignal = command.Header.ResultChannel.Send(
                            PluginsBridge.Messages.CommandResults.LinkProgramsToTaskResult.AsFailure());
                        Task errorHandlerSignal;
                        switch (er)
                        {
                            // Only system errors are handled here; their exception goes to the
                            // error handler agent, and any other result type throws
                            // UnhandledErrorResultException.
                            case SystemErrorResult s:
                                errorHandlerSignal = _errorHandler.Send(s.Exception);
                                break;
                            default:
                                throw new UnhandledErrorResultException(er);
                        }

                        // Completes only after both the caller's failure reply and the error
                        // report have finished.
                        return Task.WhenAll(mainSignal, errorHandlerSignal);
                    })
                .Let(tuple =>
                    tuple.Apply((ok, failure) => Trigger.Create(
                        ok,
                        failure,
                        _timeoutProvider.Start(5000,
                            () => _logAgent.Send(new LogMessage(
                                Resources.CommandResponseTimeoutExpired,
                                typeof(EditorModule.Messages.Commands.LinkProgramsToTaskCommand),
                                command.PluginUrn)), _errorHandler))))
                .MapChannel(channel => _pluginsAdapter.Send(new ForwardMessage(
                    command.PluginUrn,
                    new EditorModule.Messages.Commands.LinkProgramsToTaskCommand(channel.CreateHeader())
                    {
                        ProgramNames = command.ProgramNames,
                        ProgramsExecutionOrder = command.ProgramsExecutionOrder,
                        TaskComponentUId = command.TaskComponentUId
                    })));
        }
    }
}

/*
 * Handles an unlink-program-from-task command by forwarding it to the plugin named by its
 * PluginUrn and relaying the plugin's answer back to the command's own result channel. A
 * single-message reply channel is created first so its header can travel inside the forwarded
 * editor command. The success and error callbacks registered on that channel produce the
 * bridge-side result.
 */
using AgentModel.Contract;
using EditorModule.MessageSystem;
using PluginsBridge.Application.Messages.PluginsAdapter;
using System.Threading.Tasks;
using PluginsBridge.Messages.Commands;
using MessageBus;

namespace PluginsBridge.Application
{
    internal sealed class UnlinkProgramFromTaskService : IUnlinkProgramFromTaskService
    {
        private readonly IAgent<Messages.PluginsAdapter.ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<System.Exception> _errorHandler;

        public UnlinkProgramFromTaskService(IAgent<System.Exception> errorHandler, IAgent<Messages.PluginsAdapter.ForwardMessage> pluginsAdapter, IReturnAddress returnAddress)
        {
            _errorHandler = errorHandler;
            _pluginsAdapter = pluginsAdapter;
            _returnAddress = returnAddress;
        }

        /// <summary>
        /// The returned task comes from the forwarding send only; the outcome is reported later
        /// through the reply channel callbacks.
        /// </summary>
        public Task Handle(UnlinkProgramFromTaskCommand command)
        {
            // On success the result echoes the task id, program name and execution order from the
            // incoming command, not from the reply.
            var ch = _returnAddress
            .CreateSingleMessageChannel<EditorModule.MessageSystem.SuccessfulResult>(
                        _ => command.Header.ResultChannel.Send(
                                PluginsBridge.Messages.CommandResults.UnlinkProgramFromTaskResult.AsSuccess(
                                        command.TaskComponentUId,
                                        command.ProgramName,
                                        command.ProgramExecutionOrder
                                )),
                        er =>
                        {
                            // The failure result is sent before the error is inspected, so it has
                            // already gone out even when an unrecognized error kind throws below;
                            // only SystemErrorResult exceptions reach the error handler.
                            var failureReply = command.Header.ResultChannel.Send(PluginsBridge.Messages.CommandResults.UnlinkProgramFromTaskResult.AsFailure());
                            var errorReport = er switch
                            {
                                EditorModule.MessageSystem.SystemErrorResult e => _errorHandler.Send(e.Exception),
                                _ => throw new EditorModule.MessageSystem.UnhandledErrorResultException(er)
                            };

                            return Task.WhenAll(failureReply, errorReport);
                        }
                );

            return _pluginsAdapter.Send(
                    new Messages.PluginsAdapter.ForwardMessage(
                            command.PluginUrn,
                            new EditorModule.Messages.Commands.UnlinkProgramFromTaskCommand(ch.CreateHeader())
                            {
                                TaskComponentUId = command.TaskComponentUId,
                                ProgramExecutionOrder = command.ProgramExecutionOrder,
                                ProgramName = command.ProgramName
                            }
                            )
                    );
        }
    }
}

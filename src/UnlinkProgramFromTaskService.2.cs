using System;
using System.Threading.Tasks;
using EditorModule.MessageSystem;
using MessageBus;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;
using AgentModel.Contract;

namespace PluginsBridge.Application;

/// <summary>
/// Sends an unlink command to one plugin and reports the outcome on the caller's result channel.
/// </summary>
internal sealed class UnlinkProgramFromTaskService(
  IAgent<Exception> errorHandler,
  IAgent<ForwardMessage> pluginsAdapter,
  IReturnAddress returnAddress)
  : IUnlinkProgramFromTaskService
{
  private readonly IAgent<ForwardMessage> _pluginsAdapter = pluginsAdapter;
  private readonly IReturnAddress _returnAddress = returnAddress;
  private readonly IAgent<Exception> _errorHandler = errorHandler;

  /// <summary>
  /// The return channel is created before forwarding, so the reply has somewhere to land when the
  /// plugin answers.
  /// </summary>
  public Task Handle(UnlinkProgramFromTaskCommand command)
  {
    // On success the caller gets the task, program name and order back. On failure the caller
    // always gets AsFailure, and a system error also goes to the error handler. Any other error
    // type throws UnhandledErrorResultException.
    var returnChannel = _returnAddress.CreateSingleMessageChannel<SuccessfulResult>(
      _ => command.Header.ResultChannel.Send(UnlinkProgramFromTaskResult
          .AsSuccess(command.TaskComponentUId, command.ProgramName, command.ProgramExecutionOrder))
        .AsTask(),
      er => Task.WhenAll(
        command.Header.ResultChannel.Send(UnlinkProgramFromTaskResult.AsFailure())
          .AsTask(),
        er is SystemErrorResult serr
          ? _errorHandler.Send(serr.Exception)
          : throw new UnhandledErrorResultException(er)));

    return _pluginsAdapter.Send(new ForwardMessage(
      command.PluginUrn,
      new EditorModule.Messages.Commands.UnlinkProgramFromTaskCommand(returnChannel.CreateHeader())
      {
        TaskComponentUId = command.TaskComponentUId,
        ProgramExecutionOrder = command.ProgramExecutionOrder,
        ProgramName = command.ProgramName
      }));
  }
}

/*
 * Verifies a component by relaying the request to its plugin and translating the reply. A one-shot
 * reply channel is created first, and its header is embedded in the editor-level command sent to
 * the plugins handler. The reply then reports success on the caller's result channel or routes a
 * system error to the error agent.
 */
using System;
using System.Threading.Tasks;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using MessageBus;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;
using AgentModel.Contract;

namespace PluginsBridge.Application
{
  internal class VerifyComponentService : IVerifyComponentService
  {
    private readonly IAgent<Exception> _errorHandler;
    private readonly IAgent<ForwardMessage> _pluginsHandler;
    private readonly IReturnAddress _returnAddress;

    public VerifyComponentService(
      IAgent<Exception> errorHandler,
      IAgent<ForwardMessage> pluginsHandler,
      IReturnAddress returnAddress)
    {
      _errorHandler = errorHandler;
      _pluginsHandler = pluginsHandler;
      _returnAddress = returnAddress;
    }

    /// <summary>
    /// Returns the Task produced by the Tap chain.
    /// </summary>
    public Task Handle(VerifyComponentCommand command)
    {
      // Any error result other than SystemErrorResult throws UnhandledErrorResultException inside
      // the error callback instead of being reported.
      return _returnAddress
        .CreateSingleMessageChannel<SuccessfulResult>(
          _ => command.Header.ResultChannel
            .Send(new VerifyComponentResult(command.ComponentUId))
            .AsTask(),
          error => error is SystemErrorResult serr
            ? _errorHandler.Send(serr.Exception)
            : throw new UnhandledErrorResultException(error))
        .Some()
        .Tap(resultChannel => _pluginsHandler.Send(
          new ForwardMessage(
            command.PluginUrn,
            new EditorModule.Messages.Commands.VerifyComponentCommand(resultChannel.CreateHeader())
              { ComponentUId = command.ComponentUId })));
    }
  }
}

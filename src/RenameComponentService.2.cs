using EditorModule.MessageSystem;
using PluginsBridge.Application.Messages.PluginsAdapter;
using MessageBus;
using AgentModel.Contract;
using MessageBus.MessageHeaders;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;
using System;
using System.Threading.Tasks;

namespace PluginsBridge.Application;

/// <summary>
/// Passes rename requests on to the editor. It takes no timeout provider or log agent, so no wait
/// limit is set here.
/// </summary>
internal sealed class RenameComponentService : IRenameComponentService
{
    private readonly IAgent<ForwardMessage> _pluginsAdapter;
    private readonly IReturnAddress _returnAddress;
    private readonly IAgent<Exception> _errorHandler;
    public RenameComponentService(IAgent<Exception> errorHandler,
        IAgent<ForwardMessage> pluginsAdapter,
        IReturnAddress returnAddress)
    {
        _errorHandler = errorHandler;
        _pluginsAdapter = pluginsAdapter;
        _returnAddress = returnAddress;
    }

    public Task Handle(RenameComponentCommand c)
    {
        // The editor replies once on this channel, and each reply is mapped to the plugin's own
        // result type.
        var resultChannel = _returnAddress
            .CreateSingleMessageChannel<EditorModule.Messages.CommandResults.RenameComponentResult>(r =>
                c.Header.ResultChannel.Send(RenameComponentResult.AsSuccess(r.NewName, r.ComponentUId, r.FileNames, r.HasUnsavedChanges)).AsTask(),
            er =>
            {
                // The plugin is told of the failure before the error kind is checked, so it gets
                // an answer even when the throw below follows.
                var sendResult = c.Header.ResultChannel.Send(RenameComponentResult.AsFailure()).AsTask();
                if (er is SystemErrorResult systemErrorResult)
                {
                    // A system error is both answered and reported; the returned task completes
                    // only when both sends are done.
                    return Task.WhenAll(sendResult, _errorHandler.Send(systemErrorResult.Exception));
                }
                else
                    throw new UnhandledErrorResultException(er);
            });
        
        // The forwarded command carries the header of the reply channel, so the editor answers
        // there and not on the plugin's channel.
        return _pluginsAdapter.Send(new ForwardMessage(c.PluginUrn, new EditorModule.Messages.Commands.RenameComponentCommand(resultChannel.CreateHeader())
        {
            ComponentUId = c.ComponentUId,
            NewName = c.NewName,
        }));
    }
}

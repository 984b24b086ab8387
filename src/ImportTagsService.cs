/*
 * Turns a plugin's link-to-device request into the editor's Modbus link command and forwards it to
 * the plugin adapter, addressed by the plugin URN. Before sending, it starts a timeout whose
 * handler logs and reports failure. It also builds success and error handlers and combines them
 * with that timeout into a trigger. The trigger becomes a single message channel on the return
 * address, and that channel's header goes on the outgoing command. Each outcome (success, error or
 * timeout) is reported on the original command's result channel, and errors are also shown in the
 * editor footer.
 */
using AgentModel;
using AgentModel.Contract;
using EditorModule.Messages.Commands;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using JalmenexAlta.Messages.Commands;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.CommandResults;
using System.Collections.Generic;
using Task = System.Threading.Tasks.Task;

namespace PluginsBridge.Application;

internal sealed class ImportTagsService : IImportTagsService
{
    /// <summary>
    /// Receives the wrapped editor command, together with the plugin URN it is forwarded for.
    /// </summary>
    private readonly IAgent<ForwardMessage> _pluginsAdapter;
    private readonly IReturnAddress _returnAddress;
    /// <summary>
    /// Used only to post error entries to the editor's message footer.
    /// </summary>
    private readonly MessageBus.IMessageBus _messageBus;
    private readonly ITimeoutProvider _timeoutProvider;
    private readonly IAgent<System.Exception> _errorHandler;
    private readonly IAgent<LogMessage> _logger;

    public ImportTagsService
    (
        IAgent<ForwardMessage> pluginsAdapter,
        IReturnAddress returnAddress,
        MessageBus.IMessageBus messageBus,
        ITimeoutProvider timeoutProvider,
        IAgent<System.Exception> errorHandler,
        IAgent<LogMessage> logger
    )
    {
        _pluginsAdapter = pluginsAdapter;
        _returnAddress = returnAddress;
        _messageBus = messageBus;
        _timeoutProvider = timeoutProvider;
        _errorHandler = errorHandler;
        _logger = logger;
    }

    /// <summary>
    /// The result channel of the incoming command is the single place where every outcome is
    /// reported back to the plugin.
    /// </summary>
    public Task Handle(PluginsBridge.Messages.Commands.LinkToDeviceCommand command)
        => Prelude
        .Some
        (
            Prelude.Fun
            (
                () => Task.WhenAll
                (
                    _logger.Send
                    (
                        new LogMessage
                        (
                            Resources.CommandResponseTimeoutExpired,
                            typeof(EditorModule.Messages.Commands.Modbus.LinkToDeviceCommand),
                            command.PluginUrn
                        )
                    ),
                    command.Header.ResultChannel.Send(LinkToDeviceResult.AsFailure())
                )
            )
        )
        .Map
        (
            timeoutHandler =>
                _timeoutProvider.Start(5000, timeoutHandler, _errorHandler)
        )
        .Map
        (
            timeout =>
            (
                Prelude.Fun
                (
                    (SuccessfulResult _) =>
                        command.Header.ResultChannel.Send(LinkToDeviceResult.AsSuccess())
                ),
                Prelude.Fun
                (
                    (ErrorResult result) =>
                        Task.WhenAll
                        (
                            command.Header.ResultChannel.Send(LinkToDeviceResult.AsFailure()),
                            result switch
                            {
                                SystemErrorResult systemError =>
                                    _messageBus.Send(new AddMessageToFooter(systemError.Exception)),
                                UserProjectErrorResult userProjectError =>
                                    userProjectError.Errors
                                    .ForEach
                                    (
                                        error =>
                                            _messageBus.Send
                                            (
                                                new AddMessageToFooter($"{error.Code}:{error.Text}", null)
                                            )
                                    ),
                                _ => throw new System.NotSupportedException()
                            }
                        )
                ),
                timeout
            )
        )
        .Map(tuple => tuple.Apply(Trigger.Create<SuccessfulResult, ErrorResult>))
        .Map(trigger => _returnAddress.CreateSingleMessageChannel(trigger))
        .Map(channel => channel.CreateHeader())
        .Map
        (
            header =>
                new EditorModule.Messages.Commands.Modbus.LinkToDeviceCommand(header)
                {
                    TagMap = command.TagMap,
                    ExternalDeviceUId = command.ExternalDeviceUId,
                    SlaveDeviceComponentUId = command.SlaveDeviceComponentUId
                }
        )
        .Map
        (
            internalCommand =>
                new ForwardMessage(command.PluginUrn, internalCommand)
        )
        .Tap(message => _pluginsAdapter.Send(message));
}

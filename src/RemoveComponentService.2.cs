using EditorModule.MessageSystem;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using MessageBus;
using FunctionalProgramming;
using AgentModel.Contract;
using MessageBus.MessageHeaders;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;
using EditorModule.Messages.Commands;
using System;

namespace PluginsBridge.Application;

/// <summary>
/// Passes remove-component requests from plugins on to the editor; the editor's reply comes back on
/// a channel from the return address, and a missed reply is logged using the timeout provider.
/// </summary>
internal sealed class RemoveComponentService :
    IRemoveComponentService
{
    private readonly IAgent<ForwardMessage> _pluginsAdapter;
    private readonly IReturnAddress _returnAddress;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IAgent<LogMessage> _logAgent;
    private readonly ITimeoutProvider _timeoutProvider;
    public RemoveComponentService(
        IAgent<ForwardMessage> pluginsAdapter,
        IReturnAddress returnAddress,
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent,
        ITimeoutProvider timeoutProvider)
    {
        _pluginsAdapter = pluginsAdapter;
        _returnAddress = returnAddress;
        _errorHandler = errorHandler;
        _logAgent = logAgent;
        _timeoutProvider = timeoutProvider;
    }
}

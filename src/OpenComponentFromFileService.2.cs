using EditorModule.MessageSystem;
using BrariTix.Messages.Commands;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using MessageBus;
using FunctionalProgramming;
using EditorModule.Messages.CommandResults;
using AgentModel.Contract;
using EditorModule.Messages.Commands;
using MessageBus.MessageHeaders;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;
using System;

namespace PluginsBridge.Application;

/// <summary>
/// Passes open-component-from-file requests on to the editor through the plugins handler. It is the
/// only one of these services that also takes the message bus, and the only public one.
/// </summary>
public sealed class OpenComponentFromFileService : IOpenComponentFromFileService
{
    private readonly IAgent<ForwardMessage> _pluginsHandler;
    private readonly IReturnAddress _returnAddress;
    /// <summary>
    /// Held alongside the return address, so this service can reach the bus directly as well as
    /// through reply channels.
    /// </summary>
    private readonly IMessageBus _messageBus;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IAgent<LogMessage> _logAgent;
    private readonly ITimeoutProvider _timeoutProvider;
    public OpenComponentFromFileService(IAgent<ForwardMessage> pluginsHandler,
        IReturnAddress returnAddress,
        IMessageBus messageBus,
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent,
        ITimeoutProvider timeoutProvider)
    {
        _pluginsHandler = pluginsHandler;
        _returnAddress = returnAddress;
        _messageBus = messageBus;
        _errorHandler = errorHandler;
        _logAgent = logAgent;
        _timeoutProvider = timeoutProvider;
    }
}

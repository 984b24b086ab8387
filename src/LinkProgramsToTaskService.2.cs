using EditorModule.Messages.CommandResults;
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
/// Passes link-programs-to-task requests from plugins on to the editor, using a reply channel from
/// the return address and a timeout from the provider; system errors go to the error handler and
/// missed replies to the log agent.
/// </summary>
internal sealed class LinkProgramsToTaskService : ILinkProgramsToTaskService
{
    private readonly IAgent<ForwardMessage> _pluginsAdapter;
    private readonly IReturnAddress _returnAddress;
    private readonly ITimeoutProvider _timeoutProvider;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IAgent<LogMessage> _logAgent;
    public LinkProgramsToTaskService(IAgent<Exception> errorHandler,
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
}

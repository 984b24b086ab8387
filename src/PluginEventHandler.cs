/*
 * Pauses and resumes plugin event handling. A Pause runs its OnExecuted callback while events are
 * paused; a Resume ends the pause.
 */
using AgentModel.Contract;
using PluginsBridge.Application.Messages;

namespace PluginsBridge.Application;

internal sealed class PluginEventHandler : IAgent<IPluginEventHandlerMessage>
{
    /// <summary>
    /// True from a Pause until the next Resume.
    /// </summary>
    internal bool IsPaused { get; private set; }

    public Task Send(IPluginEventHandlerMessage message)
    {
        IsPaused = message is Pause;
        return message is Pause pause
            ? pause.OnExecuted.Match(onExecuted => onExecuted(), () => Task.CompletedTask)
            : Task.CompletedTask;
    }
}

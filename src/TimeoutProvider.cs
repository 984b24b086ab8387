/*
 * Starts the agent model's timeouts for the services.
 */
using AgentModel;
using AgentModel.Contract;

namespace PluginsBridge.Application;

internal sealed class TimeoutProvider : ITimeoutProvider
{
    public Timeout Start(int timeout, Func<Task> onTimeout, IAgent<Exception> errorHandler)
        => Timeout.Start(timeout, onTimeout, errorHandler);
}

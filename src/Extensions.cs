/*
 * Turns a trigger into a single message channel on a return address, passing the trigger's success
 * and error signals as the channel's two callbacks.
 */
using AgentModel;
using EditorModule.MessageSystem;

namespace PluginsBridge.Application;

public static class Extensions
{
    public static IMessageChannel<T> CreateSingleMessageChannel<T>
    (
        this IReturnAddress returnAddress,
        Trigger<T, ErrorResult> trigger
    ) where T : CommandResult =>
        returnAddress
        .CreateSingleMessageChannel
        (
            trigger.Signal,
            trigger.SignalError
        );
}

/*
 * The plugins adapter: hands each forwarded command to the plugins whose URN is the one the
 * ForwardMessage names. Those plugins answer on the command's own header.
 */
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Application.Messages.PluginsAdapter;

namespace PluginsBridge.Application;

internal sealed class PluginsAdapterAgent(IEnumerable<IMessageConsumer> plugins) : IAgent<ForwardMessage>
{
    private readonly FList<IMessageConsumer> _plugins = plugins.ToFList();

    public Task Send(ForwardMessage message)
        => _plugins
            .Where(plugin => plugin.PluginUrn == message.PluginUrn)
            .ForEach(plugin => plugin.SendMessage(message.InternalCommand));
}

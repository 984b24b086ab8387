/*
 * Pairs a plugin's URN with an editor command so both reach the plugin handler as one message.
 */
using UniformResourceName;
using EditorModule.MessageSystem;

namespace PluginsBridge.Application.Messages.PluginsAdapter
{
  public class ForwardMessage
  {
    public Urn PluginUrn { get; }
    public Command InternalCommand { get; }

    /// <summary>
    /// The constructor is internal while the type is public, so outside assemblies read these
    /// messages rather than build them.
    /// </summary>
    internal ForwardMessage(Urn pluginUrn, Command message)
    {
      PluginUrn = pluginUrn;
      InternalCommand = message;
    }
  }
}

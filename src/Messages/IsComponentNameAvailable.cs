using System;
using UniformResourceName;

namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Asks whether the name is free for the component of the plugin.
  /// </summary>
  internal sealed class IsComponentNameAvailable : IInstanceNameCacheMessage
  {
    public string Name { get; }
    public Guid SelfComponentUId { get; }
    public Urn PluginUrn { get; }

    public IsComponentNameAvailable(string name, Guid selfComponentUId, Urn pluginUrn)
    {
      Name = name;
      SelfComponentUId = selfComponentUId;
      PluginUrn = pluginUrn;
    }
  }
}

using System;
using UniformResourceName;

namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Records that the plugin owns the name for the component. A blank name is ignored.
  /// </summary>
  internal sealed class AddComponentName : IInstanceNameCacheMessage
  {
    public string Name { get; }
    public Guid ComponentUId { get; }
    public Urn PluginUrn { get; }

    public AddComponentName(string name, Guid componentUId, Urn pluginUrn)
    {
      Name = name;
      ComponentUId = componentUId;
      PluginUrn = pluginUrn;
    }
  }
}

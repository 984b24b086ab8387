using UniformResourceName;

namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Asks whether another plugin holds the name.
  /// </summary>
  internal sealed class ContainsComponentName : IInstanceNameCacheMessage
  {
    public string Name { get; }
    public Urn PluginUrn { get; }

    public ContainsComponentName(string name, Urn pluginUrn)
    {
      Name = name;
      PluginUrn = pluginUrn;
    }
  }
}

using System;

namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Drops every name entry of the component.
  /// </summary>
  internal sealed class RemoveComponent : IInstanceNameCacheMessage
  {
    public Guid ComponentUId { get; }

    public RemoveComponent(Guid componentUId)
    {
      ComponentUId = componentUId;
    }
  }
}

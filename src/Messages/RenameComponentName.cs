using System;

namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Replaces the names of a known component with the new name.
  /// </summary>
  internal sealed class RenameComponentName : IInstanceNameCacheMessage
  {
    public Guid ComponentUId { get; }
    public string NewName { get; }

    public RenameComponentName(Guid componentUId, string newName)
    {
      ComponentUId = componentUId;
      NewName = newName;
    }
  }
}

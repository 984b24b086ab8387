namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Drops every entry.
  /// </summary>
  internal sealed class ResetComponentNames : IInstanceNameCacheMessage
  {
  }
}

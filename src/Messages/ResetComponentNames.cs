namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Drops every entry.
  /// </summary>
  public sealed class ResetComponentNames : IInstanceNameCacheMessage
  {
  }
}

namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Asks for the distinct names held.
  /// </summary>
  internal sealed class GetComponentNames : IInstanceNameCacheMessage
  {
  }
}

namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// Asks for the distinct names held.
  /// </summary>
  public sealed class GetComponentNames : IInstanceNameCacheMessage
  {
  }
}

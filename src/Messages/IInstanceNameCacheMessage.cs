namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// A message for the instance-name cache.
  /// </summary>
  public interface IInstanceNameCacheMessage
  {
  }
}

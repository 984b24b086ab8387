namespace PluginsBridge.Application.Messages
{
  /// <summary>
  /// A message for the plugin event handler.
  /// </summary>
  internal interface IPluginEventHandlerMessage
  {
  }
}

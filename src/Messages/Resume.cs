/*
 * Empty plugin event handler message whose type alone carries its meaning.
 */
namespace PluginsBridge.Application.Messages
{
  internal sealed class Resume : IPluginEventHandlerMessage
  {
  }
}

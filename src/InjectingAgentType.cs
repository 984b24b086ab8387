/*
 * Tells apart the agent bindings that an InjectAgent attribute selects, by the binding's metadata.
 */
namespace PluginsBridge.Application;

public enum InjectingAgentType
{
    AdapterComponentsCommand,
    AdapterErrorHandler,
    AdapterLog
}

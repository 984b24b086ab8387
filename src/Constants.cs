/*
 * Names of the host's bindings that the services ask for with a Named attribute.
 */
namespace PluginsBridge.Application;

public static class Constants
{
    public const string ErrorHandler = "ErrorHandler";
    public const string LogAgent = "LogAgent";
}

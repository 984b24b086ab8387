/*
 * Plugin event handler message for pausing, carrying an optional asynchronous callback exposed as
 * OnExecuted.
 */
using System;
using System.Threading.Tasks;
using FunctionalProgramming;

namespace PluginsBridge.Application.Messages
{
  internal sealed class Pause : IPluginEventHandlerMessage
  {
    public Option<Func<Task>> OnExecuted { get; }

    public Pause(Func<Task>? onExecuted = null)
    {
      OnExecuted = onExecuted;
    }
  }
}

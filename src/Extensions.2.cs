using EditorModule.Messages.CommandResults;
using EditorModule.MessageSystem;
using AgentModel;
using MessageBus;
using EditorModule.Messages.Commands;

namespace PluginsBridge.Application
{
	public static class Extensions
	{
		/// <summary>
		/// Wires the trigger's success and error callbacks to a channel meant for a single reply.
		/// </summary>
		public static IMessageChannel<T> CreateSingleMessageChannel<T>(this IReturnAddress returnAddress,
																	   Trigger<T, ErrorResult> trigger)
			where T : CommandResult
		{
			return returnAddress
				.CreateSingleMessageChannel(trigger.Signal, trigger.SignalError);
		}
	}
}

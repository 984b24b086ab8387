/*
 * Relays an add-child-component request from the plugins side to one plugin's editor module and
 * reports the outcome back. Handle opens a reply channel through the return address. It wires a
 * success and a failure handler that both answer on the incoming command's own result channel, and
 * joins them with a timeout into one trigger. It then rebuilds the command as the editor-module
 * type, carrying the new channel's header, the parent id and the translated child, and forwards it
 * to the plugin named by PluginUrn.
 */
using AgentModel;
using AgentModel.Contract;
using EditorModule.Messages.Commands;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using JalmenexAlta.Messages;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;

namespace PluginsBridge.Application
{
	/// <inheritdoc />
	public class AddChildComponentToParentService : IAddChildComponentToParentService
	{
		/// <summary>
		/// Target of the forwarded command, wrapped in a ForwardMessage that pairs the plugin URN
		/// with the editor-module command.
		/// </summary>
		private readonly IAgent<ForwardMessage> _pluginsAdapter;
		/// <summary>
		/// Creates the reply channel whose header is put on the forwarded command, so the plugin's
		/// answer reaches the success or failure handler.
		/// </summary>
		private readonly IReturnAddress                          _returnAddress;
		/// <summary>
		/// Receives the exception of a SystemErrorResult, and is also handed to the timeout
		/// provider.
		/// </summary>
		private readonly IAgent<System.Exception>                          _errorHandler;
		/// <summary>
		/// Used only by the timeout callback, which logs the command type and plugin URN.
		/// </summary>
		private readonly IAgent<LogMessage>                      _logAgent;
		/// <summary>
		/// Started once per handled command with 5000 and the logging callback.
		/// </summary>
		private readonly ITimeoutProvider                        _timeoutProvider;

		/// <summary>
		/// The InjectAgent attributes tag each agent parameter with the adapter role it is bound
		/// to.
		/// </summary>
		public AddChildComponentToParentService(
			[InjectAgent(InjectingAgentType.AdapterComponentsCommand)] IAgent<ForwardMessage> pluginsAdapter,
			IReturnAddress                                                             returnAddress,
			[InjectAgent(InjectingAgentType.AdapterErrorHandler)] IAgent<System.Exception>                             errorHandler,
			[InjectAgent(InjectingAgentType.AdapterLog)] IAgent<LogMessage>                         logAgent,
			ITimeoutProvider                                                           timeoutProvider
		)
		{
			_pluginsAdapter  = pluginsAdapter;
			_returnAddress   = returnAddress;
			_errorHandler    = errorHandler;
			_logAgent        = logAgent;
			_timeoutProvider = timeoutProvider;
		}

		/// <summary>
		/// Forwards the parent's id and the translated child to the plugin, and answers success or
		/// failure. Only system errors are accepted, and go to the error handler. A timeout only
		/// logs.
		/// </summary>
		public Task Handle(PluginsBridge.Messages.Commands.AddChildComponentCommand command) =>
			_returnAddress.CreateChannel<SuccessfulResult>()
				.MapSuccess(_ => command.Header.ResultChannel.Send(AddChildComponentResult.AsSuccess()))
				.MapFailure(error => Task.WhenAll(
					command.Header.ResultChannel.Send(AddChildComponentResult.AsFailure()),
					error is SystemErrorResult systemError
						? _errorHandler.Send(systemError.Exception)
						: throw new UnhandledErrorResultException(error)))
				.Let(tuple => tuple.Apply((ok, failure) => Trigger.Create(
					ok,
					failure,
					_timeoutProvider.Start(5000,
						() => _logAgent.Send(new LogMessage(
							Resources.CommandResponseTimeoutExpired,
							typeof(EditorModule.Messages.Commands.AddChildComponentCommand),
							command.PluginUrn)), _errorHandler))))
				.MapChannel(channel => _pluginsAdapter.Send(new ForwardMessage(
					command.PluginUrn,
					new EditorModule.Messages.Commands.AddChildComponentCommand(channel.CreateHeader())
					{
						ParentComponentUId = command.ParentComponentUId,
						ChildComponent = Translator.To(command.ChildComponent)
					})));
	}
}

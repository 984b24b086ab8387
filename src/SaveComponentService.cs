/*
 * Forwards a save request for one component to the plugin named in the command, and turns the
 * plugin's answer into a success or failure result for the caller. StartSave sends the plugin its
 * own save command, whose header points at a channel, so the reply comes back as a
 * SuccessfulResult or ErrorResult. CreateTrigger routes that reply to HandleSuccess or HandleFail.
 * If no reply comes within 5000, CreateTimeoutContinuation logs the timeout and reports failure.
 * Every reply is skipped when the command carries no header.
 */
using System;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;

namespace PluginsBridge.Application
{
	public partial class SaveComponentService : ISaveComponentService
	{
		private readonly IAgent<Exception> _errorHandler;
		private readonly IAgent<LogMessage> _logAgent;
		private readonly IAgent<ForwardMessage> _pluginsAdapter;
		private readonly IReturnAddress _returnAddress;

		public SaveComponentService(IAgent<Exception> errorHandler,
			IAgent<LogMessage> logAgent,
			IAgent<ForwardMessage> pluginsAdapter,
			IReturnAddress returnAddress)
		{
			_errorHandler = errorHandler;
			_logAgent = logAgent;
			_pluginsAdapter = pluginsAdapter;
			_returnAddress = returnAddress;
		}

		/// <summary>
		/// The reply channel's trigger routes the plugin's answer to HandleSuccess or HandleFail,
		/// and StartSave sends the plugin's command with that channel's header.
		/// </summary>
		public Task Handle(SaveComponentCommand c) =>
			_returnAddress.CreateChannel<SuccessfulResult>()
				.MapSuccess(result => HandleSuccess(result, c))
				.MapFailure(error => HandleFail(error, c))
				.Let(tuple => tuple.Apply((ok, failure) => CreateTrigger((ok, failure), c)))
				.MapChannel(channel => StartSave(channel, c));

		/// <summary>
		/// A command without a header gets a completed task, so nothing is sent.
		/// </summary>
		Task HandleSuccess(SuccessfulResult _, SaveComponentCommand c) =>
			c.Header?.ResultChannel.Send(SaveComponentResult.AsSuccess()) ?? Task.CompletedTask;

		/// <summary>
		/// The failure result is evaluated before the switch, so its send has already started when
		/// any error other than SystemErrorResult throws UnhandledErrorResultException.
		/// </summary>
		Task HandleFail(ErrorResult error, SaveComponentCommand c) =>
			Task.WhenAll(
				c.Header?.ResultChannel.Send(SaveComponentResult.AsFailure()) ?? Task.CompletedTask,
				error switch
				{
					SystemErrorResult ex => _errorHandler.Send(ex.Exception),
					_ => throw new UnhandledErrorResultException(error)
				});

		/// <summary>
		/// Exceptions raised by the timeout go to _errorHandler.
		/// </summary>
		Trigger<SuccessfulResult, ErrorResult> CreateTrigger((Func<SuccessfulResult, Task> ok, Func<ErrorResult, Task> failure) tuple, SaveComponentCommand c) =>
			tuple.Apply((ok, failure) => Trigger.Create(ok, failure, Timeout.Start(5000, () => CreateTimeoutContinuation(c), _errorHandler)));

		/// <summary>
		/// Logs first, then reports failure only when a header exists.
		/// </summary>
		Task CreateTimeoutContinuation(SaveComponentCommand c) =>
			Prelude.Some(Unit.Default)
				.Tap(_ => _logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired, typeof(EditorModule.Messages.Commands.SaveComponentCommand), c.PluginUrn)))
				.Tap(_ =>
					c.Header
						.AsOption()
						.Tap(async header => await header.ResultChannel.Send(SaveComponentResult.AsFailure())));

		/// <summary>
		/// The plugin's reply goes to the header made from channel, not to the caller's result
		/// channel.
		/// </summary>
		Task StartSave(IMessageChannel<SuccessfulResult> channel, SaveComponentCommand c) =>
				_pluginsAdapter.Send(
					new ForwardMessage(c.PluginUrn,
						new EditorModule.Messages.Commands.SaveComponentCommand(channel.CreateHeader<SuccessfulResult>())
						{
							ComponentUId = c.ComponentUid
						}));
	}
}

/*
 * Renames a component after checking with the instance-name cache that the new name is free.
 * Handle answers the caller without contacting any plugin. A free name is renamed in the cache and
 * then reported as success. A taken name is reported as failure, and a warning naming it is shown
 * through the message bus. The remaining methods route a plugin's answer the same way as the other
 * services: StartSync forwards the rename to the plugin with a reply header, and CreateTrigger
 * sends the reply to HandleSuccess or HandleFail under a 5000 timeout.
 */
using System;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using MessageBus;
using JalmenexAlta.Messages.Commands;
using PluginsBridge.Application.Messages;
using PluginsBridge.Application.Messages.PluginsAdapter;
using PluginsBridge.Application.Properties;
using PluginsBridge.Messages.Commands;
using PluginsBridge.Messages.CommandResults;

namespace PluginsBridge.Application
{
	public class SyncComponentNameService : ISyncComponentNameService
	{
		private readonly IAgent<ForwardMessage> _pluginsAdapter;
		private readonly IReturnAddress _returnAddress;
		private readonly IAgent<Exception> _errorHandler;
		private readonly ITimeoutProvider _timeoutProvider;
		private readonly IAgent<LogMessage> _logAgent;
		/// <summary>
		/// Answers the name-availability question and applies renames.
		/// </summary>
		private readonly IReplyAgent<IInstanceNameCacheMessage> _instanceNameCache;
		private readonly IMessageBus _messageBus;

		public SyncComponentNameService(IAgent<Exception> errorHandler,
			IAgent<ForwardMessage> pluginsAdapter,
			IReturnAddress returnAddress,
			ITimeoutProvider timeoutProvider,
			IAgent<LogMessage> logAgent, 
			IReplyAgent<IInstanceNameCacheMessage> instanceNameCache,
			IMessageBus messageBus)
		{
			_errorHandler = errorHandler;
			_pluginsAdapter = pluginsAdapter;
			_returnAddress = returnAddress;
			_timeoutProvider = timeoutProvider;
			_logAgent = logAgent;
			_instanceNameCache = instanceNameCache;
			_messageBus = messageBus;
		}

		/// <summary>
		/// For example, if the cache answers false for "Pump1", Where leaves nothing, so the second
		/// branch sends failure and shows the warning with "Pump1". If it answers true, the rename
		/// message is sent first, and success follows only after that send completes.
		/// </summary>
		public Task Handle(SyncComponentNameCommand c)
		{
			return _instanceNameCache.Ask<bool>(new IsComponentNameAvailable(c.NewName, c.ComponentUId, c.PluginUrn))
				.AsOption()
				.Where(available => available)
				.Match(
					_ =>
						_instanceNameCache.Send(new RenameComponentName(c.ComponentUId, c.NewName))
							.Then(async () => await c.Header.ResultChannel.Send(SyncComponentNameResult.AsSuccess())),
					() =>
						Task.WhenAll(
							c.Header.ResultChannel.Send(SyncComponentNameResult.AsFailure()),
							_messageBus.Send(new ShowMessageViewCommand(string.Format(Resources.ComponentNameAlreadyExists, c.NewName), MessageIcon.Warning, null))
						)
					);
		}

		/// <summary>
		/// Updates the cache before telling the caller, so the success result never arrives before
		/// the rename message has been sent.
		/// </summary>
		Task HandleSuccess(SuccessfulResult _, SyncComponentNameCommand c) =>
			_instanceNameCache.Send(new RenameComponentName(c.ComponentUId, c.NewName))
				.Then(() => c.Header.ResultChannel.Send(SyncComponentNameResult.AsSuccess()));

		/// <summary>
		/// Unlike the success path, failure leaves the cache unchanged.
		/// </summary>
		Task HandleFail(ErrorResult error, SyncComponentNameCommand c) =>
			Task.WhenAll(
				c.Header.ResultChannel.Send(SyncComponentNameResult.AsFailure()),
				error switch
				{
					SystemErrorResult ex => _errorHandler.Send(ex.Exception),
					_ => throw new UnhandledErrorResultException(error)
				});

		/// <summary>
		/// Timeout errors go to _errorHandler, and the continuation only logs.
		/// </summary>
		Trigger<SuccessfulResult, ErrorResult> CreateTrigger((Func<SuccessfulResult, Task> ok, Func<ErrorResult, Task> failure) tuple, SyncComponentNameCommand c) =>
			tuple.Apply((ok, failure) => Trigger.Create(ok, failure, _timeoutProvider.Start(5000, () => CreateTimeoutContinuation(c), _errorHandler)));

		/// <summary>
		/// Logs only, so the caller receives no result when the plugin stays silent.
		/// </summary>
		Task CreateTimeoutContinuation(SyncComponentNameCommand c) =>
			_logAgent.Send(new LogMessage(Resources.CommandResponseTimeoutExpired, typeof(EditorModule.Messages.Commands.SyncComponentNameCommand), c.PluginUrn));

		/// <summary>
		/// Both the component id and the new name are copied into the plugin's command.
		/// </summary>
		Task StartSync(IMessageChannel<SuccessfulResult> channel, SyncComponentNameCommand c) =>
				_pluginsAdapter.Send(
					new ForwardMessage(c.PluginUrn,
						new EditorModule.Messages.Commands.SyncComponentNameCommand(channel.CreateHeader<SuccessfulResult>())
						{
							ComponentUId = c.ComponentUId,
							NewName = c.NewName
						}));
	}
}

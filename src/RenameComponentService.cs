/*
 * Renames a component in the plugin that owns it, but only after the instance-name cache confirms
 * that the new name is free. Handle asks the cache first. If the answer is false, the caller gets
 * a failure result and a name-taken message is shown. Otherwise SendRenameToPlugin forwards an
 * editor rename command through the plugins adapter, with a reply channel that accepts one result.
 * A successful reply updates the cache and then reports success. An error reply reports failure
 * and passes the error on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AgentModel.Contract;
using FunctionalProgramming;
using MessageBus;
using EditorModule.MessageSystem;
using JalmenexAlta.Messages.Commands;
using RenameComponentCommand = PluginsBridge.Messages.Commands.RenameComponentCommand;
using PluginsBridge.Application.Messages;
using PluginsBridge.Messages.CommandResults;
using Ninject;
using PluginsBridge.Application.Properties;
using PluginsAdapter = PluginsBridge.Application.Messages.PluginsAdapter;

namespace PluginsBridge.Application
{
    internal sealed class RenameComponentService : IRenameComponentService
    {
        private readonly IAgent<PluginsAdapter.ForwardMessage> _pluginsAdapter;
        private readonly IReturnAddress _returnAddress;
        private readonly IAgent<Exception> _errorHandler;
        private readonly IMessageBus _messageBus;
        /// <summary>
        /// This is a reply agent, so Handle can ask it a question and await the answer, not just
        /// send to it.
        /// </summary>
        private readonly IReplyAgent<IInstanceNameCacheMessage> _instanceNameCache;

        /// <summary>
        /// The Named attribute makes Ninject inject the error-handler binding here, not just any
        /// IAgent&lt;Exception&gt;.
        /// </summary>
        public RenameComponentService([Named(Constants.ErrorHandler)] IAgent<Exception> errorHandler, IAgent<PluginsAdapter.ForwardMessage> pluginsAdapter,
            IReturnAddress returnAddress, IMessageBus messageBus, IReplyAgent<IInstanceNameCacheMessage> instanceNameCache)
        {
            _errorHandler = errorHandler;
            _pluginsAdapter = pluginsAdapter;
            _returnAddress = returnAddress;
            _messageBus = messageBus;
            _instanceNameCache = instanceNameCache;
        }

        public Task Handle(RenameComponentCommand c)
        {
            // The cache's boolean answer becomes an option filtered on true, so a false answer
            // takes the second branch of Match. That branch reports failure to the caller and
            // shows the name-taken message at the same time.
            return
                _instanceNameCache
                    .Ask<bool>(new IsComponentNameAvailable(c.NewName, c.ComponentUId, c.PluginUrn))
                    .AsOption()
                    .Where(available => available)
                    .Match(_ => SendRenameToPlugin(c),
                        () => Task.WhenAll(c.Header.ResultChannel.Send(RenameComponentResult.AsFailure()),
                            _messageBus.Send(new ShowMessageViewCommand(string.Format(Resources.ComponentNameAlreadyExists, c.NewName)))));
        }

        private Task SendRenameToPlugin(RenameComponentCommand c)
        {
            // The channel takes a single reply. The first handler takes a plugin result and the
            // second takes an ErrorResult. Its header goes inside the forwarded command, so the
            // plugin's reply reaches these handlers.
            var channel = _returnAddress.CreateSingleMessageChannel<EditorModule.Messages.CommandResults.RenameComponentResult>(r =>
            {
                // The cache is updated only when the reply carries a new name. It is chained with
                // Then ahead of the success message to the caller.
                Task renameInstanceNameMessage = Task.CompletedTask.Then(() => r.NewName.AsOption().Tap(s => _instanceNameCache.Send(new RenameComponentName(r.ComponentUId, s))));

                return renameInstanceNameMessage.Then(() => c.Header.ResultChannel.Send(RenameComponentResult.AsSuccess(r.NewName, r.ComponentUId, r.FileNames,
                    r.HasUnsavedChanges)));
            }, (ErrorResult er) =>
            {
                // Failure is reported to the caller for every kind of error, alongside the
                // error-specific handling below.
                Task errorNotification = c.Header.ResultChannel.Send(RenameComponentResult.AsFailure());

                Task errorHandling;
                // A system error goes to the error handler. Each user project error is shown as
                // its own message, keeping its header. Any other ErrorResult type throws
                // UnhandledErrorResultException.
                switch (er)
                {
                    case SystemErrorResult systemError:
                        errorHandling = _errorHandler.Send(systemError.Exception);
                        break;
                    case UserProjectErrorResult userError:
                        errorHandling = userError.Errors.ForEach(error => _messageBus.Send(new ShowMessageViewCommand(error.Text, header: error.Header)));
                        break;
                    default:
                        throw new UnhandledErrorResultException(er);
                }

                return Task.WhenAll(errorNotification, errorHandling);
            });

            // The plugin URN picks which plugin receives the editor command, which carries the
            // component id, the new name and the reply header.
            return _pluginsAdapter.Send(new PluginsAdapter.ForwardMessage(c.PluginUrn,
                new EditorModule.Messages.Commands.RenameComponentCommand(channel.CreateHeader<EditorModule.Messages.CommandResults.RenameComponentResult>())
                {
                    ComponentUId = c.ComponentUId,
                    NewName = c.NewName
                }));
        }
    }
}

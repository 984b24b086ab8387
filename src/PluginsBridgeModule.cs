/*
 * Binds what this module owns for the host's Ninject kernel: every service, the one instance-name
 * cache behind both its agent interfaces, the timeout provider, the plugins adapter (tagged as the
 * components-command agent) and the plugin event handler. The host binds the rest: the error
 * handler, the log agent, the return address, the message bus and its plugins.
 */
using AgentModel.Contract;
using Ninject.Modules;
using PluginsBridge.Application.Messages;
using PluginsBridge.Application.Messages.PluginsAdapter;

namespace PluginsBridge.Application;

public sealed class PluginsBridgeModule : NinjectModule
{
    public override void Load()
    {
        Bind<IAddChildComponentToParentService>().To<AddChildComponentToParentService>();
        Bind<IBuildProjectComponentService>().To<BuildProjectComponentService>();
        Bind<ICreateNewComponentService>().To<CreateNewComponentService>();
        Bind<IDisableOnlineModeService>().To<DisableOnlineModeService>();
        Bind<IEnableOnlineModeService>().To<EnableOnlineModeService>();
        Bind<IImportTagsService>().To<ImportTagsService>();
        Bind<ILinkProgramsToTaskService>().To<LinkProgramsToTaskService>();
        Bind<IOpenComponentFromFileService>().To<OpenComponentFromFileService>();
        Bind<IPollBreakpointsService>().To<PollBreakpointsService>();
        Bind<IRemoveAllBreakpointsService>().To<RemoveAllBreakpointsService>();
        Bind<IRemoveComponentService>().To<RemoveComponentService>();
        Bind<IRemoveDebuggerMarkerService>().To<RemoveDebuggerMarkerService>();
        Bind<IRemoveOnlineVariablesService>().To<RemoveOnlineVariablesService>();
        Bind<IRenameComponentService>().To<RenameComponentService>();
        Bind<IResetPluginService>().To<ResetPluginsService>();
        Bind<IRollbackComponentChangesService>().To<RollbackComponentChangesService>();
        Bind<ISaveComponentService>().To<SaveComponentService>();
        Bind<IShowDebuggerLocationService>().To<ShowDebuggerLocationService>();
        Bind<ISyncComponentNameService>().To<SyncComponentNameService>();
        Bind<IUnlinkProgramFromTaskService>().To<UnlinkProgramFromTaskService>();
        Bind<IVerifyComponentService>().To<VerifyComponentService>();

        Bind<IReplyAgent<IInstanceNameCacheMessage>, IAgent<IInstanceNameCacheMessage>>()
            .To<InstanceNameCache>().InSingletonScope();
        Bind<ITimeoutProvider>().To<TimeoutProvider>().InSingletonScope();
        Bind<IAgent<ForwardMessage>>().To<PluginsAdapterAgent>().InSingletonScope()
            .WithMetadata(typeof(InjectAgentAttribute).FullName!, InjectingAgentType.AdapterComponentsCommand);
        Bind<IAgent<IPluginEventHandlerMessage>>().To<PluginEventHandler>().InSingletonScope();
    }
}

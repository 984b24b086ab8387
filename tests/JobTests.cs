using System.Collections.Immutable;
using EditorModule.MessageSystem;
using PluginsBridge.Messages;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using Stubs;
using UniformResourceName;

namespace PluginsBridge.Application.Tests;

/// <summary>
/// One test a job, through the services as the module joins them, with the stand-in plug-in.
/// </summary>
public class JobTests
{
    private static readonly Urn PluginUrn = TestHost.PluginUrn;
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test starts from a fresh
    /// host.
    /// </summary>
    private readonly TestHost _host = new();

    [Fact]
    public async Task CreateComponent_AnswersTheTranslatedComponent_AndCachesItsName()
    {
        var componentUId = Guid.NewGuid();
        var result = await _host.Run<CreateComponentResult>(h => _host.Get<ICreateNewComponentService>()
            .Handle(new CreateComponentCommand(h, PluginUrn, componentUId, "Pump", "Application", [new TargetComponent("Tcp", [])])));

        Assert.True(result.IsSuccess);
        var program = Assert.IsType<ProgramComponent>(result.Component);
        Assert.Equal((componentUId, "Pump"), (program.UniqueId, program.Name));
        Assert.Equal(["Pump.st"], result.FileNames.ToArray());
        Assert.Equal(["Tcp"], result.TargetConnectionGroups.ToArray());
        Assert.Equal(["Pump"], await _host.Names());
    }

    [Fact]
    public async Task CreateComponentByFileNames_NamesItFromTheFile_AndCachesTheName()
    {
        var result = await _host.Run<CreateComponentResult>(h => _host.Get<ICreateNewComponentService>()
            .Handle(new CreateComponentByFileNamesCommand(h, PluginUrn, Guid.NewGuid(), ["Valve.st"], [])));

        Assert.Equal("Valve", Assert.IsType<ProgramComponent>(result.Component).Name);
        Assert.Equal(["Valve"], await _host.Names());
    }

    [Fact]
    public async Task OpenComponentFromFile_AnswersTheComponent_AndCachesItsName()
    {
        var componentUId = Guid.NewGuid();
        // The name is derived the same way, so "Mixer.st" gives "Mixer", and the one target
        // component's content "Uart" becomes the only connection group.
        var result = await _host.Run<OpenComponentFromFileResult>(h => _host.Get<IOpenComponentFromFileService>()
            .Handle(new OpenComponentFromFileCommand(h, PluginUrn, componentUId, ["Mixer.st"], new TargetComponent("Uart", []))));

        Assert.True(result.IsSuccess);
        Assert.Equal(componentUId, result.Component!.UniqueId);
        Assert.Equal(["Uart"], result.TargetConnectionGroups.ToArray());
        Assert.Equal(["Mixer"], await _host.Names());
    }

    [Fact]
    public async Task AddChildComponentToParent_Succeeds()
    {
        var parent = await _host.Create("Main");

        var result = await _host.Run<AddChildComponentResult>(h => _host.Get<IAddChildComponentToParentService>()
            .Handle(new AddChildComponentCommand(h, PluginUrn, parent, new UartComponent(Guid.NewGuid()))));

        Assert.True(result.IsSuccess);
    }

    [Fact]
    public async Task RenameComponent_AnswersThePluginsRename_AndRenamesTheCacheEntry()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<RenameComponentResult>(h => _host.Get<IRenameComponentService>()
            .Handle(new RenameComponentCommand(h, PluginUrn, componentUId, "Motor")));

        Assert.Equal((true, "Motor", componentUId, true), (result.IsSuccess, result.NewName, result.ComponentUId, result.HasUnsavedChanges));
        Assert.Equal(["Motor.st"], result.FileNames.ToArray());
        Assert.Equal(["Motor"], await _host.Names());
    }

    [Fact]
    public async Task SyncComponentName_RenamesTheCacheEntry_WithoutTellingThePlugin()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<SyncComponentNameResult>(h => _host.Get<ISyncComponentNameService>()
            .Handle(new SyncComponentNameCommand(h, PluginUrn, componentUId, "Motor")));

        Assert.True(result.IsSuccess);
        Assert.Equal(["Motor"], await _host.Names());
        var built = await _host.Run<BuildProjectComponentResult>(h => _host.Get<IBuildProjectComponentService>()
            .Handle(new BuildProjectComponentCommand(h, PluginUrn, componentUId)));
        Assert.Equal("Pump", built.Component!.Name);
    }

    [Fact]
    public async Task SaveComponent_Succeeds()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<SaveComponentResult>(h => _host.Get<ISaveComponentService>()
            .Handle(new SaveComponentCommand(h, PluginUrn, componentUId)));

        Assert.True(result.IsSuccess);
    }

    [Fact]
    public async Task RollbackComponentChanges_PutsTheSavedNameBackInTheCache()
    {
        var componentUId = await _host.Create("Pump");
        await _host.Run(h => _host.Get<IRenameComponentService>().Handle(new RenameComponentCommand(h, PluginUrn, componentUId, "Motor")));

        var result = await _host.Run<RollbackComponentChangesResult>(h => _host.Get<IRollbackComponentChangesService>()
            .Handle(new RollbackComponentChangesCommand(h, PluginUrn, componentUId)));

        Assert.True(result.IsSuccess);
        Assert.Equal(["Pump"], await _host.Names());
    }

    [Fact]
    public async Task RemoveComponent_RemovesTheCacheEntry()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<RemoveComponentResult>(h => _host.Get<IRemoveComponentService>()
            .Handle(new RemoveComponentCommand(h, PluginUrn, componentUId)));

        Assert.True(result.IsSuccess);
        Assert.Empty(await _host.Names());
    }

    [Fact]
    public async Task VerifyComponent_AnswersTheComponentsId()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<VerifyComponentResult>(h => _host.Get<IVerifyComponentService>()
            .Handle(new VerifyComponentCommand(h, PluginUrn, componentUId)));

        Assert.Equal(componentUId, result.ComponentUId);
    }

    [Fact]
    public async Task BuildProjectComponent_AnswersTheTranslatedBuiltComponent()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<BuildProjectComponentResult>(h => _host.Get<IBuildProjectComponentService>()
            .Handle(new BuildProjectComponentCommand(h, PluginUrn, componentUId)));

        var pou = Assert.IsType<BuildedPouComponent>(result.Component);
        Assert.Equal((componentUId, "Pump", "Pump.st"), (pou.UniqueId, pou.Name, pou.FileName));
        Assert.Contains("PROGRAM Pump", pou.SourceCode);
    }

    [Fact]
    public async Task LinkProgramsToTask_EchoesTheLink()
    {
        var taskUId = Guid.NewGuid();

        var result = await _host.Run<LinkProgramsToTaskResult>(h => _host.Get<ILinkProgramsToTaskService>()
            .Handle(new LinkProgramsToTaskCommand(h, PluginUrn, taskUId, ["Main", "Pump"], [1, 2])));

        Assert.Equal((true, taskUId), (result.IsSuccess, result.TaskComponentUId));
        Assert.Equal(["Main", "Pump"], result.ProgramNames.ToArray());
        Assert.Equal([1, 2], result.ProgramsExecutionOrder.ToArray());
    }

    [Fact]
    public async Task UnlinkProgramFromTask_EchoesTheUnlink()
    {
        var taskUId = Guid.NewGuid();

        var result = await _host.Run<UnlinkProgramFromTaskResult>(h => _host.Get<IUnlinkProgramFromTaskService>()
            .Handle(new UnlinkProgramFromTaskCommand(h, PluginUrn, taskUId, "Pump", 2)));

        Assert.Equal((true, taskUId, "Pump", 2), (result.IsSuccess, result.TaskComponentUId, result.ProgramName, result.ProgramExecutionOrder));
    }

    [Fact]
    public async Task ImportTags_Succeeds()
    {
        var result = await _host.Run<LinkToDeviceResult>(h => _host.Get<IImportTagsService>()
            .Handle(new LinkToDeviceCommand(h, PluginUrn, new Dictionary<string, string> { ["%IX0.0"] = "Start" }, Guid.NewGuid(), Guid.NewGuid())));

        Assert.True(result.IsSuccess);
    }

    [Fact]
    public async Task RemoveOnlineVariables_Succeeds()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<RemoveOnlineVariablesResult>(h => _host.Get<IRemoveOnlineVariablesService>()
            .Handle(new RemoveOnlineVariablesCommand(h, PluginUrn, componentUId, [Guid.NewGuid()])));

        Assert.True(result.IsSuccess);
    }

    [Fact]
    public async Task RemoveDebuggerMarker_Succeeds()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<RemoveDebuggerMarkerResult>(h => _host.Get<IRemoveDebuggerMarkerService>()
            .Handle(new RemoveDebuggerMarkerCommand(h, PluginUrn, componentUId)));

        Assert.True(result.IsSuccess);
    }

    [Fact]
    public async Task ShowDebuggerLocation_Succeeds()
    {
        var result = await _host.Run<ShowDebuggerLocationResult>(h => _host.Get<IShowDebuggerLocationService>()
            .Handle(new ShowDebuggerLocationCommand(h, PluginUrn)));

        Assert.True(result.IsSuccess);
    }

    [Fact]
    public async Task ResetPlugins_ResetsEachPluginWhilePaused_ThenResumes()
    {
        var componentUId = await _host.Create("Pump");

        var result = await _host.Run<ResetPluginsResult>(h => _host.Get<IResetPluginService>()
            .Handle(new ResetPluginsCommand(h), _host.Plugins));

        Assert.True(result.IsSuccess);
        Assert.False(Assert.IsType<PluginEventHandler>(_host.Get<AgentModel.Contract.IAgent<Messages.IPluginEventHandlerMessage>>()).IsPaused);
        // The component created before the reset is no longer held, so verifying it gives a
        // KeyNotFoundException system error. That is the only error the handler receives in this
        // test.
        await _host.Get<IVerifyComponentService>().Handle(new VerifyComponentCommand(_host.Header(out _), PluginUrn, componentUId));
        Assert.IsType<KeyNotFoundException>(Assert.Single(_host.Errors.Received));
    }

    [Fact]
    public async Task EnableOnlineMode_CombinesThePluginsComponentsChannelsAndBreakpoints()
    {
        var valveUrn = new Urn("urn:test:valve");
        var host = new TestHost(new StandInEditorPlugin(PluginUrn), new StandInEditorPlugin(valveUrn));
        var pump = await host.Create("Pump");
        var valve = await host.Create("Valve", valveUrn);

        var result = await host.Run<EnableOnlineModeResult>(h => host.Get<IEnableOnlineModeService>()
            .Handle(new EnableOnlineModeCommand(h, [PossibleBreakpointIn(pump), PossibleBreakpointIn(valve)], Guid.NewGuid())));

        // Sorting both sides makes the checks independent of the order in which the two answers
        // are combined.
        Guid[] both = [.. new[] { pump, valve }.Order()];
        Assert.True(result.IsSuccess);
        Assert.Equal(both, result.ComponentUIds.Order());
        Assert.Equal(both, result.VariableChannels.Select(channel => channel.ComponentUId).Order());
        Assert.Equal(both, result.Breakpoints.Select(breakpoint => breakpoint.ComponentUId).Order());
        var breakpoint = result.Breakpoints.Single(breakpoint => breakpoint.ComponentUId == pump);
        Assert.Equal(("Pump.st", 3, 4, true), (breakpoint.FileName, breakpoint.LineNumber, breakpoint.Offset, breakpoint.IsEnabled));
    }

    [Fact]
    public async Task DisableOnlineMode_Succeeds()
    {
        var result = await _host.Run<DisableOnlineModeResult>(h => _host.Get<IDisableOnlineModeService>()
            .Handle(new DisableOnlineModeCommand(h)));

        Assert.True(result.IsSuccess);
    }

    [Fact]
    public async Task PollBreakpoints_AnswersThePluginsBreakpoints()
    {
        var componentUId = await _host.Create("Pump");
        await _host.Run(h => _host.Get<IEnableOnlineModeService>().Handle(new EnableOnlineModeCommand(h, [PossibleBreakpointIn(componentUId)], Guid.NewGuid())));

        var result = await _host.Run<RequestBreakpointsResult>(h => _host.Get<IPollBreakpointsService>()
            .Handle(new RequestBreakpointsCommand(h)));

        Assert.Equal((componentUId, 3), (Assert.Single(result.Breakpoints).ComponentUId, result.Breakpoints[0].LineNumber));
    }

    [Fact]
    public async Task RemoveAllBreakpoints_LeavesNoneToPoll()
    {
        var componentUId = await _host.Create("Pump");
        await _host.Run(h => _host.Get<IEnableOnlineModeService>().Handle(new EnableOnlineModeCommand(h, [PossibleBreakpointIn(componentUId)], Guid.NewGuid())));

        var result = await _host.Run<RemoveAllBreakpointsResult>(h => _host.Get<IRemoveAllBreakpointsService>()
            .Handle(new RemoveAllBreakpointsCommand(h)));

        Assert.True(result.IsSuccess);
        Assert.Empty((await _host.Run<RequestBreakpointsResult>(h => _host.Get<IPollBreakpointsService>().Handle(new RequestBreakpointsCommand(h)))).Breakpoints);
    }

    internal static PossibleBreakpoint PossibleBreakpointIn(Guid componentUId) =>
        new(componentUId, "Pump.st", [new DocumentRange(new DocumentPosition(3, 4), new DocumentPosition(3, 9))]);
}

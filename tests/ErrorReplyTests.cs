/*
 * Checks how the bridge's single-plug-in services react when a plug-in answers every command with
 * the same error instead of a result. A system error must become a failed BridgeResult and then go
 * either to the footer or to the error handler. A list of user project errors is shown one message
 * per error by the services that handle that kind. The other services throw, but only after their
 * failure has been sent. A last test shows that a name already taken in another plug-in, even in a
 * different letter case, is refused before the target plug-in is asked.
 */
using EditorModule.MessageSystem;
using EditorModule.MessageSystem.CommandHeaders;
using JalmenexAlta.Messages.Commands;
using PluginsBridge.Messages;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using Stubs;
using UniformResourceName;

namespace PluginsBridge.Application.Tests;

/// <summary>
/// A plug-in's error replies, a name that is taken, and an error kind a service does not handle.
/// </summary>
public class ErrorReplyTests
{
    private static readonly Urn PluginUrn = TestHost.PluginUrn;
    /// <summary>
    /// One random id is reused by every command in this class, and none of the tests creates a
    /// component with it first.
    /// </summary>
    private static readonly Guid Id = Guid.NewGuid();

    /// <summary>
    /// The second error omits the third argument, so the tests can check a message whose header is
    /// "Pump" and one whose header is null.
    /// </summary>
    private static readonly UserProjectErrorResult UserErrors =
        new([new UserProjectError(7, "Missing", "Pump"), new UserProjectError(8, "Unknown type")]);

    /// <summary>
    /// The single-plug-in commands whose services answer failure on an error reply. Open and
    /// import tags put a system error in the footer, the others give it to the error handler.
    /// </summary>
    private static readonly Dictionary<string, Func<TestHost, CommandHeader, Task>> AnsweringFailure = new()
    {
        ["create"] = (host, h) => host.Get<ICreateNewComponentService>().Handle(new CreateComponentCommand(h, PluginUrn, Id, "Pump", "Application", [])),
        ["create by file names"] = (host, h) => host.Get<ICreateNewComponentService>().Handle(new CreateComponentByFileNamesCommand(h, PluginUrn, Id, ["Pump.st"], [])),
        ["open"] = (host, h) => host.Get<IOpenComponentFromFileService>().Handle(new OpenComponentFromFileCommand(h, PluginUrn, Id, ["Pump.st"], new TargetComponent("Tcp", []))),
        ["add child"] = (host, h) => host.Get<IAddChildComponentToParentService>().Handle(new AddChildComponentCommand(h, PluginUrn, Id, new UartComponent(Guid.NewGuid()))),
        ["rename"] = (host, h) => host.Get<IRenameComponentService>().Handle(new RenameComponentCommand(h, PluginUrn, Id, "Motor")),
        ["save"] = (host, h) => host.Get<ISaveComponentService>().Handle(new SaveComponentCommand(h, PluginUrn, Id)),
        ["roll back"] = (host, h) => host.Get<IRollbackComponentChangesService>().Handle(new RollbackComponentChangesCommand(h, PluginUrn, Id)),
        ["remove"] = (host, h) => host.Get<IRemoveComponentService>().Handle(new RemoveComponentCommand(h, PluginUrn, Id)),
        ["build"] = (host, h) => host.Get<IBuildProjectComponentService>().Handle(new BuildProjectComponentCommand(h, PluginUrn, Id)),
        ["link"] = (host, h) => host.Get<ILinkProgramsToTaskService>().Handle(new LinkProgramsToTaskCommand(h, PluginUrn, Id, ["Main"], [1])),
        ["unlink"] = (host, h) => host.Get<IUnlinkProgramFromTaskService>().Handle(new UnlinkProgramFromTaskCommand(h, PluginUrn, Id, "Main", 1)),
        ["import tags"] = (host, h) => host.Get<IImportTagsService>().Handle(new LinkToDeviceCommand(h, PluginUrn, new Dictionary<string, string>(), Id, Id)),
        ["remove online variables"] = (host, h) => host.Get<IRemoveOnlineVariablesService>().Handle(new RemoveOnlineVariablesCommand(h, PluginUrn, Id, [])),
        ["remove debugger marker"] = (host, h) => host.Get<IRemoveDebuggerMarkerService>().Handle(new RemoveDebuggerMarkerCommand(h, PluginUrn, Id)),
        ["show debugger location"] = (host, h) => host.Get<IShowDebuggerLocationService>().Handle(new ShowDebuggerLocationCommand(h, PluginUrn)),
    };

    [Fact]
    public async Task SystemError_AnswersFailure_AndHandsTheExceptionOn()
    {
        var exception = new InvalidOperationException("The plug-in failed.");
        var host = new TestHost(ScriptedPlugin.Failing(new SystemErrorResult(exception)));

        // The dictionary key is the assertion message, so a failing check names its command.
        foreach (var (command, handle) in AnsweringFailure)
            Assert.False(Assert.IsAssignableFrom<BridgeResult>(await host.Run(h => handle(host, h))).IsSuccess, command);
        // Verify is called directly and its result task is kept in verified, because the test only
        // checks that no reply is ever sent.
        await host.Get<IVerifyComponentService>().Handle(new VerifyComponentCommand(host.Header(out var verified), PluginUrn, Id));

        Assert.False(verified.IsCompleted);
        // The expected count is Count − 1 = 14. The 15 entries, less the 2 that use the footer
        // (open and import tags), plus the verify call, each pass this same exception instance to
        // the error handler.
        Assert.Equal(AnsweringFailure.Count - 1, host.Errors.Of<InvalidOperationException>().Count(e => e == exception));
        // These two footer messages come from open and import tags, and each carries the
        // exception's message text.
        Assert.Equal(2, host.Bus.Of<AddMessageToFooter>().Count(m => m.Text == exception.Message));
    }

    [Fact]
    public async Task UserProjectErrors_AreShownOneMessageEach_WhereTheServiceHandlesThem()
    {
        var host = new TestHost(ScriptedPlugin.Failing(UserErrors));

        // Only these five services handle user project errors; the other ten are covered by the
        // next test.
        foreach (var command in new[] { "create", "rename", "build", "open", "import tags" })
            Assert.False(((BridgeResult)await host.Run(h => AnsweringFailure[command](host, h))).IsSuccess, command);

        var shown = host.Bus.Of<ShowMessageViewCommand>().Select(m => (m.Text, m.Header)).ToArray();
        // Create, rename and build each show one message view per error, so each error appears
        // three times. The error's third argument becomes the header, and where it is missing the
        // header stays null.
        Assert.Equal(3, shown.Count(m => m == ("Missing", "Pump")));
        Assert.Equal(3, shown.Count(m => m == ("Unknown type", null)));
        // Open and import tags write each error to the footer as code, colon and text, so 7 and
        // "Missing" give "7:Missing". That happens once per service, hence two.
        Assert.Equal(2, host.Bus.Of<AddMessageToFooter>().Count(m => m.Text == "7:Missing"));
        Assert.Equal(2, host.Bus.Of<AddMessageToFooter>().Count(m => m.Text == "8:Unknown type"));
        // User errors never reach the error handler, whichever of the two reporting routes a
        // service uses.
        Assert.Empty(host.Errors.Received);
    }

    [Fact]
    public async Task AnErrorKindTheServiceDoesNotHandle_Throws_AfterTheFailureIsSent()
    {
        var host = new TestHost(ScriptedPlugin.Failing(UserErrors));

        // These are the ten table entries outside the five above; their services throw on this
        // error kind yet must already have answered failure.
        foreach (var (command, handle) in AnsweringFailure.Where(c => c.Key is not ("create" or "rename" or "build" or "open" or "import tags")))
        {
            // The header is made before the call so that its result can still be awaited after the
            // exception escapes Handle.
            var header = host.Header(out var result);
            await Assert.ThrowsAsync<UnhandledErrorResultException>(() => handle(host, header));
            Assert.False(((BridgeResult)await result).IsSuccess, command);
        }
    }

    [Fact]
    public async Task ATakenName_AnswersFailure_AndShowsWhyWithoutAskingThePlugin()
    {
        // This plug-in answers success to anything, so any failure below must come from the bridge
        // itself.
        var plugin = new ScriptedPlugin(_ => new SuccessfulResult());
        var host = new TestHost(new StandInEditorPlugin(new Urn("urn:test:other")), plugin);
        // "Pump" is created in the plug-in at urn:test:other, while the three commands below
        // target PluginUrn, so the clash is found across plug-ins.
        await host.Create("Pump", new Urn("urn:test:other"));
        var componentUId = Guid.NewGuid();

        // componentUId was never created anywhere, and "PUMP", "pump" and "Pump" differ from the
        // taken name at most in letter case. Each command is therefore refused on the name alone.
        Assert.False((await host.Run<CreateComponentResult>(h => host.Get<ICreateNewComponentService>()
            .Handle(new CreateComponentCommand(h, PluginUrn, componentUId, "PUMP", "Application", [])))).IsSuccess);
        Assert.False((await host.Run<RenameComponentResult>(h => host.Get<IRenameComponentService>()
            .Handle(new RenameComponentCommand(h, PluginUrn, componentUId, "pump")))).IsSuccess);
        Assert.False((await host.Run<SyncComponentNameResult>(h => host.Get<ISyncComponentNameService>()
            .Handle(new SyncComponentNameCommand(h, PluginUrn, componentUId, "Pump")))).IsSuccess);

        // The scripted plug-in received none of the three commands, because the name check answers
        // before anything is sent.
        Assert.Empty(plugin.Received);
        // Each service reports the clash with its own icon: error for create, information for
        // rename and warning for sync, in that order.
        Assert.Equal(
            [(MessageIcon.Error, "A component named 'PUMP' already exists."), (MessageIcon.Information, "A component named 'pump' already exists."), (MessageIcon.Warning, "A component named 'Pump' already exists.")],
            host.Bus.Of<ShowMessageViewCommand>().Select(m => (m.Icon, m.Text)));
    }
}

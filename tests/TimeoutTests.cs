/*
 * Runs five single-plug-in services against a plug-in that never answers, capturing each result as
 * a task through its header. It checks which services answer failure after the timeout, which
 * never answer, and that each one logs exactly one no-response line. A second host, using the
 * default answering plug-in, runs a removal and must log nothing.
 */
using AgentModel.Contract;
using EditorModule.MessageSystem;
using PluginsBridge.Messages;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using UniformResourceName;

namespace PluginsBridge.Application.Tests;

/// <summary>
/// A plug-in that never answers: each single-plug-in service logs after its 5000 ms, and some
/// also answer failure. One that answers in time is not logged.
/// </summary>
public class TimeoutTests
{
    private static readonly Urn PluginUrn = TestHost.PluginUrn;

    [Fact]
    public async Task ASilentPlugin_IsLoggedAfterTheTimeout_AndSomeServicesAnswerFailure()
    {
        var host = new TestHost(ScriptedPlugin.Silent());
        var answered = new TestHost();
        // The component is created first so that its later removal gets a reply in time.
        var componentUId = await answered.Create("Pump");
        var id = Guid.NewGuid();

        await host.Get<IOpenComponentFromFileService>().Handle(new OpenComponentFromFileCommand(host.Header(out var opened), PluginUrn, id, ["Pump.st"], new TargetComponent("Tcp", [])));
        await host.Get<ISaveComponentService>().Handle(new SaveComponentCommand(host.Header(out var saved), PluginUrn, id));
        await host.Get<IImportTagsService>().Handle(new LinkToDeviceCommand(host.Header(out var linked), PluginUrn, new Dictionary<string, string>(), id, id));
        await host.Get<ICreateNewComponentService>().Handle(new CreateComponentCommand(host.Header(out var created), PluginUrn, id, "Pump", "Application", []));
        await host.Get<IRemoveComponentService>().Handle(new RemoveComponentCommand(host.Header(out var removed), PluginUrn, id));
        await answered.Run(h => answered.Get<IRemoveComponentService>().Handle(new RemoveComponentCommand(h, PluginUrn, componentUId)));

        // The open service answers after the timeout with the requested id, so the caller still
        // gets a result.
        Assert.Equal(id, Assert.IsType<OpenComponentFromFileResult>(await opened.WaitAsync(TimeSpan.FromSeconds(10))).ComponentUId);
        // Save and link both answer failure once the timeout passes.
        Assert.False(Assert.IsType<SaveComponentResult>(await saved.WaitAsync(TimeSpan.FromSeconds(10))).IsSuccess);
        Assert.False(Assert.IsType<LinkToDeviceResult>(await linked.WaitAsync(TimeSpan.FromSeconds(10))).IsSuccess);
        // A short pause before checking the two pending tasks and the log lines.
        await Task.Delay(500);

        // Create and remove give no result at all when the plug-in stays silent.
        Assert.False(created.IsCompleted || removed.IsCompleted);
        // The log lines are sorted, so the order in which the timeouts fire doesn't matter. Only
        // the link command's type sits in the Modbus namespace, hence the extra segment.
        Assert.Equal(
            new[] { "CreateComponentCommand", "LinkToDeviceCommand", "OpenComponentFromFileCommand", "RemoveComponentCommand", "SaveComponentCommand" }
                .Select(command => $"EditorModule.Messages.Commands.{(command == "LinkToDeviceCommand" ? "Modbus." : "")}{command} sent to plug-in {PluginUrn} got no response in time."),
            host.Logs.Of<LogMessage>().Select(log => log.ToString()).Order());
        // The plug-in answered in time, so nothing is logged.
        Assert.Empty(answered.Logs.Received);
    }
}

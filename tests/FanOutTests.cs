/*
 * Tests the services that send one command to every registered plug-in and combine the answers:
 * enable and disable online mode, poll breakpoints, remove all breakpoints and reset. The cases
 * are no plug-in registered for the command, one of two plug-ins answering a system error, an
 * error kind a service does not handle, and a plug-in that never answers. The outcomes differ by
 * service. Some services fail the combined result and some send no reply at all. Reset still
 * succeeds and leaves the event handler running.
 */
using AgentModel.Contract;
using EditorModule.MessageSystem;
using PluginsBridge.Application.Messages;
using PluginsBridge.Messages.CommandResults;
using PluginsBridge.Messages.Commands;
using Stubs;
using UniformResourceName;

namespace PluginsBridge.Application.Tests;

/// <summary>
/// The services that ask every registered plug-in: none registered, one that answers an error, and
/// one that never answers.
/// </summary>
public class FanOutTests
{
    private static readonly Urn PluginUrn = TestHost.PluginUrn;

    [Fact]
    public async Task WithNoRegisteredPlugin_EachAnswersAnEmptySuccessAtOnce_AndResetAnswersNothing()
    {
        // Built with registers: false, so the host has a plug-in but none registered for these
        // commands; the end of the test checks that it was sent nothing.
        var plugin = new ScriptedPlugin(_ => new SuccessfulResult(), registers: false);
        var host = new TestHost(plugin);

        // With nobody to ask, enable still answers success, and all three combined lists are
        // empty.
        var enabled = await host.Run<EnableOnlineModeResult>(h => host.Get<IEnableOnlineModeService>().Handle(new EnableOnlineModeCommand(h, [], Guid.NewGuid())));
        Assert.True(enabled.IsSuccess && enabled.ComponentUIds.IsEmpty && enabled.VariableChannels.IsEmpty && enabled.Breakpoints.IsEmpty);
        Assert.True((await host.Run<DisableOnlineModeResult>(h => host.Get<IDisableOnlineModeService>().Handle(new DisableOnlineModeCommand(h)))).IsSuccess);
        Assert.Empty((await host.Run<RequestBreakpointsResult>(h => host.Get<IPollBreakpointsService>().Handle(new RequestBreakpointsCommand(h)))).Breakpoints);
        Assert.True((await host.Run<RemoveAllBreakpointsResult>(h => host.Get<IRemoveAllBreakpointsService>().Handle(new RemoveAllBreakpointsCommand(h)))).IsSuccess);
        // Reset is given the plug-in list directly. With none registered it sends no reply at all,
        // unlike the four services above.
        await host.Get<IResetPluginService>().Handle(new ResetPluginsCommand(host.Header(out var reset)), host.Plugins);

        Assert.False(reset.IsCompleted);
        Assert.Empty(plugin.Received);
    }

    [Fact]
    public async Task OnePluginsError_FailsTheCombinedResult_ExceptForReset()
    {
        var exception = new InvalidOperationException("The plug-in failed.");
        var host = new TestHost(new StandInEditorPlugin(PluginUrn), ScriptedPlugin.Failing(new SystemErrorResult(exception), "urn:test:failing"));

        Assert.False((await host.Run<EnableOnlineModeResult>(h => host.Get<IEnableOnlineModeService>().Handle(new EnableOnlineModeCommand(h, [], Guid.NewGuid())))).IsSuccess);
        Assert.False((await host.Run<DisableOnlineModeResult>(h => host.Get<IDisableOnlineModeService>().Handle(new DisableOnlineModeCommand(h)))).IsSuccess);
        Assert.False((await host.Run<RequestBreakpointsResult>(h => host.Get<IPollBreakpointsService>().Handle(new RequestBreakpointsCommand(h)))).IsSuccess);
        Assert.False((await host.Run<RemoveAllBreakpointsResult>(h => host.Get<IRemoveAllBreakpointsService>().Handle(new RemoveAllBreakpointsCommand(h)))).IsSuccess);
        // Reset succeeds despite the failing plug-in.
        Assert.True((await host.Run<ResetPluginsResult>(h => host.Get<IResetPluginService>().Handle(new ResetPluginsCommand(h), host.Plugins))).IsSuccess);

        // The count is five because every service, reset included, passes the same exception to
        // the error handler, even where its result succeeds.
        Assert.Equal(5, host.Errors.Of<InvalidOperationException>().Count(e => e == exception));
    }

    [Fact]
    public async Task AnErrorKindTheServiceDoesNotHandle_Throws_AfterTheFailureIsSent()
    {
        // The list of user project errors is empty, but it is still an error kind that these two
        // services do not handle.
        var host = new TestHost(ScriptedPlugin.Failing(new UserProjectErrorResult([])));

        // Each header is made before its call so that the result can be awaited after Handle
        // throws.
        var enable = host.Header(out var enabled);
        await Assert.ThrowsAsync<NotSupportedException>(() => host.Get<IEnableOnlineModeService>().Handle(new EnableOnlineModeCommand(enable, [], Guid.NewGuid())));
        var remove = host.Header(out var removed);
        await Assert.ThrowsAsync<NotSupportedException>(() => host.Get<IRemoveAllBreakpointsService>().Handle(new RemoveAllBreakpointsCommand(remove)));

        // The ten-second cap on WaitAsync turns a reply that never comes into a TimeoutException
        // instead of a hung test.
        Assert.False(Assert.IsType<EnableOnlineModeResult>(await enabled.WaitAsync(TimeSpan.FromSeconds(10))).IsSuccess);
        Assert.False(Assert.IsType<RemoveAllBreakpointsResult>(await removed.WaitAsync(TimeSpan.FromSeconds(10))).IsSuccess);
    }

    [Fact]
    public async Task ASilentPlugin_IsLogged_AndCountsAsAnswered_FailedOrNotAtAll_ByService()
    {
        var host = new TestHost(new StandInEditorPlugin(PluginUrn), ScriptedPlugin.Silent("urn:test:silent"));

        // Each Handle call is awaited and its result task is kept, because for some of these
        // services that task never completes.
        await host.Get<IEnableOnlineModeService>().Handle(new EnableOnlineModeCommand(host.Header(out var enabled), [], Guid.NewGuid()));
        await host.Get<IDisableOnlineModeService>().Handle(new DisableOnlineModeCommand(host.Header(out var disabled)));
        await host.Get<IPollBreakpointsService>().Handle(new RequestBreakpointsCommand(host.Header(out var polled)));
        await host.Get<IRemoveAllBreakpointsService>().Handle(new RemoveAllBreakpointsCommand(host.Header(out var removed)));
        await host.Get<IResetPluginService>().Handle(new ResetPluginsCommand(host.Header(out var reset)), host.Plugins);

        // Disable and reset count the silent plug-in as answered and succeed, while poll counts it
        // as failed.
        Assert.True(Assert.IsType<DisableOnlineModeResult>(await disabled.WaitAsync(TimeSpan.FromSeconds(10))).IsSuccess);
        Assert.False(Assert.IsType<RequestBreakpointsResult>(await polled.WaitAsync(TimeSpan.FromSeconds(10))).IsSuccess);
        Assert.True(Assert.IsType<ResetPluginsResult>(await reset.WaitAsync(TimeSpan.FromSeconds(10))).IsSuccess);
        // This delay gives enable and remove-all time to reply if they were going to, so the check
        // below that they have not replied means something.
        await Task.Delay(200);

        Assert.False(enabled.IsCompleted || removed.IsCompleted);
        // One log entry per service has the silent plug-in's URN as its second argument: five
        // services, five entries.
        Assert.Equal(5, host.Logs.Of<LogMessage>().Count(log => log.Args[1].Equals(new Urn("urn:test:silent"))));
        // The reset must not leave the event handler paused, even though one plug-in never
        // answered.
        Assert.False(Assert.IsType<PluginEventHandler>(host.Get<IAgent<IPluginEventHandlerMessage>>()).IsPaused);
    }
}

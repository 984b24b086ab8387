/*
 * Checks the instance-name cache agent as resolved from a fresh TestHost. The tests send it add,
 * rename, remove and reset messages, then ask it questions about names and availability. Every
 * Send is awaited before the next message or question is sent. Two plug-in URNs and two component
 * ids let each fact tell the plug-in and component that own an entry apart from the ones asking
 * about it.
 */
using AgentModel.Contract;
using FunctionalProgramming;
using PluginsBridge.Application.Messages;
using UniformResourceName;

namespace PluginsBridge.Application.Tests;

/// <summary>
/// The instance-name cache as the module binds it, and the rules in its comments.
/// </summary>
public class NameCacheTests
{
    /// <summary>
    /// A is the plug-in that owns the entries in most facts, and B stands for a different plug-in
    /// asking about them.
    /// </summary>
    private static readonly Urn A = new("urn:test:a"), B = new("urn:test:b");
    /// <summary>
    /// xUnit builds a new instance of the class for each fact, so every fact gets its own host and
    /// an empty cache.
    /// </summary>
    private readonly IReplyAgent<IInstanceNameCacheMessage> _cache = new TestHost().Get<IReplyAgent<IInstanceNameCacheMessage>>();
    private readonly Guid _pump = Guid.NewGuid(), _valve = Guid.NewGuid();

    private Task<bool> Ask(IInstanceNameCacheMessage question) => _cache.Ask<bool>(question);

    /// <summary>
    /// The FList answer is spread into an array so it can be sorted and compared with array
    /// literals.
    /// </summary>
    private async Task<string[]> Names() => [.. await _cache.Ask<FList<string>>(new GetComponentNames())];

    [Fact]
    public async Task AddsRemovesRenamesAndResetsNames()
    {
        await _cache.Send(new AddComponentName("Pump", _pump, A));
        await _cache.Send(new AddComponentName("Valve", _valve, B));
        await _cache.Send(new RenameComponentName(_pump, "Motor"));
        // The names are sorted before comparing because these facts don't assert the cache's
        // listing order.
        Assert.Equal(["Motor", "Valve"], (await Names()).Order());

        await _cache.Send(new RemoveComponent(_valve));
        Assert.Equal(["Motor"], await Names());

        await _cache.Send(new ResetComponentNames());
        Assert.Empty(await Names());
    }

    [Fact]
    public async Task ContainsComponentName_IsTrueOnlyWhenAnotherPluginHoldsTheName_IgnoringCase()
    {
        await _cache.Send(new AddComponentName("Pump1", _pump, A));

        // The stored name is "Pump1" but the question uses "pump1", so a true answer shows the
        // match ignores case.
        Assert.True(await Ask(new ContainsComponentName("pump1", B)));
        // The same name asked by the plug-in that owns it counts as not contained.
        Assert.False(await Ask(new ContainsComponentName("pump1", A)));
        Assert.False(await Ask(new ContainsComponentName("Pump2", B)));
        // A name that is only whitespace is never reported as contained.
        Assert.False(await Ask(new ContainsComponentName(" ", B)));
    }

    [Fact]
    public async Task IsComponentNameAvailable_CountsNeitherBlankNamesNorTheAskingPluginOrComponent()
    {
        await _cache.Send(new AddComponentName("Pump", _pump, A));

        // "PUMP" is taken for another component in another plug-in, even though the stored name is
        // "Pump".
        Assert.False(await Ask(new IsComponentNameAvailable("PUMP", _valve, B)));
        // The name counts as available when the asking plug-in is the one that holds it.
        Assert.True(await Ask(new IsComponentNameAvailable("Pump", _valve, A)));
        // The name also counts as available when the asking component is the one that holds it.
        Assert.True(await Ask(new IsComponentNameAvailable("Pump", _pump, B)));
        Assert.True(await Ask(new IsComponentNameAvailable("", _valve, B)));
    }

    [Fact]
    public async Task BlankNamesAndUnknownComponentsLeaveNoEntry()
    {
        // Adding a whitespace-only name stores nothing, and renaming a component the cache doesn't
        // know adds nothing.
        await _cache.Send(new AddComponentName("  ", _pump, A));
        await _cache.Send(new RenameComponentName(_valve, "Valve"));
        Assert.Empty(await Names());

        await _cache.Send(new AddComponentName("Pump", _pump, A));
        // Renaming an existing entry to an empty name leaves no listed name at all.
        await _cache.Send(new RenameComponentName(_pump, ""));
        Assert.Empty(await Names());
    }

    [Fact]
    public async Task GetComponentNames_ListsANameHeldByTwoComponentsOnce_IgnoringCase()
    {
        await _cache.Send(new AddComponentName("Pump", _pump, A));
        await _cache.Send(new AddComponentName("PUMP", _valve, B));

        // Two components holding "Pump" and "PUMP" give a single listed name.
        Assert.Single(await Names());
    }
}

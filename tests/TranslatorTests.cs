/*
 * Checks the static Translator mappings between the editor message types (alias E) and the bridge
 * message types (alias P). From turns editor components into bridge ones, To goes the other way,
 * and built components carry parameters, properties and nested children. The facts only build
 * objects and inspect what comes back, with no host or agent involved.
 */
using System.Collections.Immutable;
using E = EditorModule.Messages;
using P = PluginsBridge.Messages;

namespace PluginsBridge.Application.Tests;

/// <summary>
/// The mappings Translator's comments document.
/// </summary>
public class TranslatorTests
{
    /// <summary>
    /// One id is shared by every object so that mapped ids can be compared against it.
    /// </summary>
    private static readonly Guid Id = Guid.NewGuid();

    [Fact]
    public void From_TakesTheFirstMatchingKind_AndKeepsOnlyTheIdOfAnUnknownOne()
    {
        Assert.IsType<P.ModbusMaster.Tcp.MasterComponent>(Translator.From(new E.ModbusMaster.Tcp.MasterComponent { UniqueId = Id }));
        // The generic Modbus master maps to the TCP master, just as the TCP master itself does.
        Assert.IsType<P.ModbusMaster.Tcp.MasterComponent>(Translator.From(new E.ModbusMaster.ModbusMasterComponent { UniqueId = Id }));
        // The generic Modbus slave maps to the TCP slave.
        Assert.IsType<P.ModbusMaster.Tcp.SlaveComponent>(Translator.From(new E.ModbusMaster.ModbusSlaveComponent { UniqueId = Id }));
        Assert.IsType<P.ModbusSlaveComponent>(Translator.From(new E.ModBusSlaveComponent { UniqueId = Id }));
        Assert.Equal("Pump", Assert.IsType<P.FunctionBlockComponent>(Translator.From(new E.FunctionBlockComponent { UniqueId = Id, Name = "Pump" })).Name);
        // A POU component matches none of the specific kinds checked here and comes out as a plain
        // ProjectComponent.
        var plain = Translator.From(new E.PouComponent { UniqueId = Id, Name = "Pump" });
        // The exact type is compared, which rules out any subclass, and the id is the only
        // property checked.
        Assert.Equal((typeof(P.ProjectComponent), Id), (plain.GetType(), plain.UniqueId));

        var task = Assert.IsType<P.CyclicTaskComponent>(Translator.From(new E.CyclicTaskComponent
        {
            UniqueId = Id,
            ProgramLinks = [new E.ProgramLink { ProgramName = "Main", Order = 2 }]
        }));
        // Exactly one link comes through, keeping both its program name and its order.
        Assert.Equal(("Main", 2), (Assert.Single(task.ProgramLinks).ProgramName, task.ProgramLinks.First().Order));
    }

    [Fact]
    public void To_MapsSixKinds_AndGivesACyclicTaskAnEmptyLinkList()
    {
        // The reverse mapping turns the TCP slave back into the generic editor slave.
        Assert.IsType<E.ModbusMaster.ModbusSlaveComponent>(Translator.To(new P.ModbusMaster.Tcp.SlaveComponent(Id)));
        Assert.IsType<E.ModbusMaster.Serial.UartComponent>(Translator.To(new P.ModbusMaster.Serial.UartComponent(Id)));
        // A program component maps to exactly ProjectComponent, not to a more specific editor
        // type.
        Assert.Equal(typeof(E.ProjectComponent), Translator.To(new P.ProgramComponent(Id, "Main")).GetType());
        var task = Assert.IsType<E.CyclicTaskComponent>(Translator.To(new P.CyclicTaskComponent(Id, FunctionalProgramming.FList<P.ProgramLink>.Empty)));
        // IsDefault false means the ImmutableArray is initialised, not a default struct, which
        // throws on most member access. The array is also empty.
        Assert.True(task.ProgramLinks is { IsDefault: false, IsEmpty: true });
    }

    [Fact]
    public void FromBuilt_TakesParametersElseProperties_AtEveryLevel_AndKeepsNestedNames()
    {
        // The top level has both Parameters and Properties, and the channels must come from
        // Parameters alone.
        var fromParameters = Assert.IsType<P.BuildedStandardComponent>(Translator.From(new E.BuildedStandardComponent
        {
            UniqueId = Id,
            Name = "Drive",
            Parameters = [new E.BitParameter { BitmaskId = Id, BitNumber = 3, Value = "1" }],
            Properties = [new E.Parameter { Id = Guid.NewGuid() }],
            Children = [new E.NamedBuildedNestedComponent
            {
                // The nested child has no Parameters, so its Properties are used, with the same id
                // reused as the channel id.
                TargetComponentId = Id,
                Name = "Axis",
                Properties = [new E.Parameter { Id = Id, Children = [new E.Parameter { Value = "5" }] }]
            }]
        }));

        var bit = Assert.IsType<P.BitChannelProperty>(Assert.Single(fromParameters.Channels));
        // BitmaskId becomes BitmaskChannelId, while the bit number and value carry over unchanged.
        Assert.Equal((Id, 3, "1"), (bit.BitmaskChannelId, bit.BitNumber, bit.Value));
        var nested = Assert.IsType<P.NamedBuildedNestedComponent>(Assert.Single(fromParameters.Children));
        var channel = Assert.IsType<P.ChannelProperty>(Assert.Single(nested.Channels));
        // The nested name survives, the property id becomes the channel id, and the property's
        // children become sub-channels.
        Assert.Equal(("Axis", Id, "5"), (nested.Name, channel.ChannelId, Assert.Single(channel.SubChannels).Value));
    }

    [Fact]
    public void FromBuilt_ProgramOrPouWithoutFileName_Throws()
    {
        // Built program and POU components with no file name set throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Translator.From(new E.BuildedProgramComponent { UniqueId = Id, Name = "Main" }));
        Assert.Throws<InvalidOperationException>(() => Translator.From(new E.BuildedPouComponent { UniqueId = Id, Name = "Pump" }));
    }
}

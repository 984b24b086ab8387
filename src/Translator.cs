/*
 * Maps messages between the editor's model and the plugin bridge's model in both directions.
 * Type-pattern switches send each concrete component kind to its counterpart, and anything
 * unrecognized falls back to a bare base component. Outbound, it converts project components,
 * built components, parameters and breakpoints; inbound, it converts components, target trees,
 * possible breakpoints and document ranges. Built components are converted recursively: standard,
 * task and nested components send their parameters through the parameter dispatcher and their
 * children through the nested-component converter, which calls itself for deeper levels. All
 * methods are static and keep no state.
 */
using EditorModule.Messages.OnlineMode;
using FunctionalProgramming;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using PluginsBridge.Messages;
namespace PluginsBridge.Application;

internal static class Translator
{
    /// <summary>
    /// Arms are tried top to bottom and the first matching type wins. Both the Tcp and the generic
    /// editor Modbus master become the bridge's Tcp MasterComponent, and both slave variants become
    /// its Tcp SlaveComponent, so the bridge cannot tell them apart afterwards. A cyclic task also
    /// carries its program links, each reduced to name and order. Any other kind becomes a plain
    /// bridge ProjectComponent that keeps only UniqueId, losing name and links.
    /// </summary>
    internal static PluginsBridge.Messages.ProjectComponent From(EditorModule.Messages.ProjectComponent component) => (component switch
    {
        EditorModule.Messages.FunctionBlockComponent c => new PluginsBridge.Messages.FunctionBlockComponent(c.UniqueId, c.Name),
        EditorModule.Messages.FunctionComponent c => new PluginsBridge.Messages.FunctionComponent(c.UniqueId, c.Name),
        EditorModule.Messages.ProgramComponent c => new PluginsBridge.Messages.ProgramComponent(c.UniqueId, c.Name),
        EditorModule.Messages.TcpServerComponent c => new PluginsBridge.Messages.TcpServerComponent(c.UniqueId),
        EditorModule.Messages.UartComponent c => new PluginsBridge.Messages.UartComponent(c.UniqueId),
        EditorModule.Messages.ModBusSlaveComponent c => new PluginsBridge.Messages.ModbusSlaveComponent(c.UniqueId),
        EditorModule.Messages.ModbusMaster.Tcp.MasterComponent c => new PluginsBridge.Messages.ModbusMaster.Tcp.MasterComponent(c.UniqueId),
        EditorModule.Messages.ModbusMaster.ModbusMasterComponent c => new PluginsBridge.Messages.ModbusMaster.Tcp.MasterComponent(c.UniqueId),
        EditorModule.Messages.ModbusMaster.Tcp.SlaveComponent c => new PluginsBridge.Messages.ModbusMaster.Tcp.SlaveComponent(c.UniqueId),
        EditorModule.Messages.ModbusMaster.ModbusSlaveComponent c => new PluginsBridge.Messages.ModbusMaster.Tcp.SlaveComponent(c.UniqueId),
        EditorModule.Messages.ModbusMaster.Serial.MasterComponent c => new PluginsBridge.Messages.ModbusMaster.Serial.MasterComponent(c.UniqueId),
        EditorModule.Messages.ModbusMaster.Serial.SlaveComponent c => new PluginsBridge.Messages.ModbusMaster.Serial.SlaveComponent(c.UniqueId),
        EditorModule.Messages.ModbusMaster.Serial.UartComponent c => new PluginsBridge.Messages.ModbusMaster.Serial.UartComponent(c.UniqueId),
        EditorModule.Messages.CyclicTaskComponent c => new PluginsBridge.Messages.CyclicTaskComponent(
                                               c.UniqueId,
                                               c.ProgramLinks.Select(From).ToFList()
                                       ),
        _ => new PluginsBridge.Messages.ProjectComponent(component.UniqueId)
    });

    /// <summary>
    /// Standard and task components take their channel list from Parameters, or from Properties
    /// when Parameters is default (never set). Each item is then converted through the
    /// BaseParameter dispatcher. Program and POU components must have a FileName; a null one throws
    /// InvalidOperationException. Unmatched kinds keep only UniqueId and Name.
    /// </summary>
    internal static PluginsBridge.Messages.BuildedProjectComponent From(EditorModule.Messages.BuildedProjectComponent component) => (component switch
    {
        EditorModule.Messages.BuildedStandardComponent c => new PluginsBridge.Messages.BuildedStandardComponent(
                                                               c.UniqueId,
                                                               c.Name,
                                                               c.Parameters.IsDefault
                                                                   ? [.. c.Properties.Select(From)]
                                                                   : [.. c.Parameters.Select(From)],
                                                               [.. c.Children.Select(From)]
                                                       ),
        EditorModule.Messages.BuildedProgramComponent c => new PluginsBridge.Messages.BuildedProgramComponent(
                                                               c.UniqueId,
                                                               c.Name,
                                                               c.FileName ?? throw new InvalidOperationException(),
                                                               c.SourceCode
                                                       ),
        EditorModule.Messages.BuildedPouComponent c => new PluginsBridge.Messages.BuildedPouComponent(
                                                               c.UniqueId,
                                                               c.Name,
                                                               c.FileName ?? throw new InvalidOperationException(),
                                                               c.SourceCode
                                                       ),
        EditorModule.Messages.BuildedTaskComponent c => new PluginsBridge.Messages.BuildedTaskComponent(
                                                               c.UniqueId,
                                                               c.Name,
                                                               c.Parameters.IsDefault
                                                                   ? [.. c.Properties.Select(From)]
                                                                   : [.. c.Parameters.Select(From)],
                                                               [.. c.LinkedPrograms.Select(From)]
                                                       ),
        _ => new PluginsBridge.Messages.BuildedProjectComponent(component.UniqueId, component.Name)
    });

    /// <summary>
    /// The inbound direction recognizes only six kinds; function, function block, program and
    /// master components fall into the default arm and come back as plain components with just
    /// UniqueId. A bridge Tcp slave becomes the editor's generic ModbusSlaveComponent. Program
    /// links of a cyclic task are not carried back; the list is set to an empty array rather than
    /// left default.
    /// </summary>
    internal static EditorModule.Messages.ProjectComponent To(PluginsBridge.Messages.ProjectComponent component) => (component switch
    {
        PluginsBridge.Messages.TcpServerComponent c => new EditorModule.Messages.TcpServerComponent { UniqueId = c.UniqueId },
        PluginsBridge.Messages.UartComponent c => new EditorModule.Messages.UartComponent { UniqueId = c.UniqueId },
        PluginsBridge.Messages.ModbusMaster.Tcp.SlaveComponent c => new EditorModule.Messages.ModbusMaster.ModbusSlaveComponent { UniqueId = c.UniqueId },
        PluginsBridge.Messages.CyclicTaskComponent c => new EditorModule.Messages.CyclicTaskComponent { UniqueId = c.UniqueId, ProgramLinks = ImmutableArray<EditorModule.Messages.ProgramLink>.Empty },
        PluginsBridge.Messages.ModbusMaster.Serial.SlaveComponent c => new EditorModule.Messages.ModbusMaster.Serial.SlaveComponent { UniqueId = c.UniqueId },
        PluginsBridge.Messages.ModbusMaster.Serial.UartComponent c => new EditorModule.Messages.ModbusMaster.Serial.UartComponent { UniqueId = c.UniqueId },
        _ => new EditorModule.Messages.ProjectComponent { UniqueId = component.UniqueId }
    });

    /// <summary>
    /// Rebuilds a target tree depth first: Content is copied and each child is converted by this
    /// same method, so recursion depth equals tree depth.
    /// </summary>
    internal static EditorModule.Messages.TargetComponent To(PluginsBridge.Messages.TargetComponent c)
    {
        EditorModule.Messages.TargetComponent component = new EditorModule.Messages.TargetComponent { Content = c.Content };
        component.Children = [.. c.Children.Select(To)];
        return component;
    }

    /// <summary>
    /// Copies the five fields one to one, with no validation or conversion of line number or
    /// offset.
    /// </summary>
    internal static PluginsBridge.Messages.Breakpoint From(EditorModule.Messages.OnlineMode.Breakpoint breakpoint)
    {
        return new PluginsBridge.Messages.Breakpoint(
                breakpoint.ComponentUId,
                breakpoint.FileName,
                breakpoint.LineNumber,
                breakpoint.Offset,
                breakpoint.IsEnabled
        );
    }

    /// <summary>
    /// Each range is converted through To(DocumentRange), keeping its order.
    /// </summary>
    internal static EditorModule.Messages.OnlineMode.PossibleBreakpoint To(PluginsBridge.Messages.PossibleBreakpoint breakpoint)
    {
        return new EditorModule.Messages.OnlineMode.PossibleBreakpoint
        {
            ComponentUId = breakpoint.ComponentUId,
            FileName = breakpoint.FileName,
            Ranges = [.. breakpoint.Ranges.Select(To)]
        };
    }

    internal static EditorModule.Messages.DocumentRange To(PluginsBridge.Messages.DocumentRange range)
    {
        return new EditorModule.Messages.DocumentRange
        {
            Start = To(range.Start),
            End = To(range.End)
        };
    }

    private static EditorModule.Messages.DocumentPosition To(PluginsBridge.Messages.DocumentPosition position)
    {
        return new EditorModule.Messages.DocumentPosition
        {
            Line = position.Line,
            Character = position.Offset
        };
    }


    /// <summary>
    /// Dispatches by parameter kind; any other subtype, or null, throws InvalidOperationException,
    /// which aborts the whole enclosing component conversion.
    /// </summary>
    private static BaseChannelProperty From(EditorModule.Messages.BaseParameter parameter) => (parameter switch
    {
        EditorModule.Messages.Parameter p => From(p),
        EditorModule.Messages.BitParameter p => From(p),
        _ => throw new InvalidOperationException()
    });

    /// <summary>
    /// Sub-channels use the same fallback as components: ChildrenParameters when set, otherwise
    /// Children, each converted recursively through the dispatcher, so nested parameter trees of
    /// any depth are copied.
    /// </summary>
    private static PluginsBridge.Messages.ChannelProperty From(EditorModule.Messages.Parameter p)
    {
        return new PluginsBridge.Messages.ChannelProperty
        {
            ChannelId = p.Id,
            DefaultValue = p.DefaultValue,
            SubChannels = p.ChildrenParameters.IsDefault
                               ? [.. p.Children.Select(From)]
                               : [.. p.ChildrenParameters.Select(From)],
            IsSwitchableAsInput = p.IsSwitchableAsInput,
            Value = p.Value
        };
    }

    /// <summary>
    /// Bit parameters carry a bitmask id and bit number instead of a channel id, and have no
    /// default value or sub-channels to copy.
    /// </summary>
    private static PluginsBridge.Messages.BitChannelProperty From(EditorModule.Messages.BitParameter p)
    {
        return new PluginsBridge.Messages.BitChannelProperty
        {
            BitmaskChannelId = p.BitmaskId,
            BitNumber = p.BitNumber,
            IsSwitchableAsInput = p.IsSwitchableAsInput,
            Value = p.Value
        };
    }

    /// <summary>
    /// Only the program name and execution order are kept.
    /// </summary>
    private static PluginsBridge.Messages.ProgramLink From(EditorModule.Messages.ProgramLink p)
    {
        return new PluginsBridge.Messages.ProgramLink(p.ProgramName, p.Order);
    }

    /// <summary>
    /// Because the input is typed as BuildedNestedComponent, the second arm matches every non-null
    /// value. The named arm must therefore stay first to keep Name, and the throwing arm is reached
    /// only for null. Children recurse through this method; channels use the
    /// Parameters-else-Properties fallback.
    /// </summary>
    private static BuildedNestedComponent From(EditorModule.Messages.BuildedNestedComponent c)
    {
        return c switch
        {
            EditorModule.Messages.NamedBuildedNestedComponent n => new PluginsBridge.Messages.NamedBuildedNestedComponent(
                    n.TargetComponentId,
                    [.. n.Children.Select(From)],
                    n.Parameters.IsDefault
                        ? [.. n.Properties.Select(From)]
                        : [.. n.Parameters.Select(From)],
                    n.Name),
            EditorModule.Messages.BuildedNestedComponent n => new PluginsBridge.Messages.BuildedNestedComponent(
                    n.TargetComponentId,
                    [.. n.Children.Select(From)],
                    n.Parameters.IsDefault
                        ? [.. n.Properties.Select(From)]
                        : [.. n.Parameters.Select(From)]),
            _ => throw new InvalidOperationException()
        };
    }
}

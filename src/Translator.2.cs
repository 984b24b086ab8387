using System;
using System.Collections.Immutable;
using System.Linq;
using FunctionalProgramming;
using modelFunctionBlockComponent = EditorModule.Messages.FunctionBlockComponent;
using modelFunctionComponent = EditorModule.Messages.FunctionComponent;
using modelProgramComponent = EditorModule.Messages.ProgramComponent;
using modelTcpServerComponent = EditorModule.Messages.TcpServerComponent;
using modelProjectComponent = EditorModule.Messages.ProjectComponent;
using modelUartComponent = EditorModule.Messages.UartComponent;
using modelModbusMasterComponent = EditorModule.Messages.ModbusMaster.ModbusMasterComponent;
using modelModbusSlaveComponent = EditorModule.Messages.ModBusSlaveComponent;
using modelModbusSlaveDeviceComponent = EditorModule.Messages.ModbusMaster.ModbusSlaveComponent;
using modelCyclicTaskComponent = EditorModule.Messages.CyclicTaskComponent;
using modelBuildedProjectComponent = EditorModule.Messages.BuildedProjectComponent;
using modelBuildedPouComponent = EditorModule.Messages.BuildedPouComponent;
using modelBuildedProgramComponent = EditorModule.Messages.BuildedProgramComponent;
using modelBuildedStandardComponent = EditorModule.Messages.BuildedStandardComponent;
using modelBuildedTaskComponent = EditorModule.Messages.BuildedTaskComponent;
using StandardComponent = PluginsBridge.Messages.BuildedStandardComponent;
using ProgramComponent = PluginsBridge.Messages.BuildedProgramComponent;
using CyclicTaskComponent = PluginsBridge.Messages.CyclicTaskComponent;
using PouComponent = PluginsBridge.Messages.BuildedPouComponent;
using ModbusMasterComponent = PluginsBridge.Messages.ModbusMasterComponent;
using ModbusSlaveComponent = PluginsBridge.Messages.ModbusSlaveComponent;
using ModbusSlaveDeviceComponent = PluginsBridge.Messages.ModbusSlaveDeviceComponent;
using FunctionBlockComponent = PluginsBridge.Messages.FunctionBlockComponent;
using FunctionComponent = PluginsBridge.Messages.FunctionComponent;
using TcpServerComponent = PluginsBridge.Messages.TcpServerComponent;
using UartComponent = PluginsBridge.Messages.UartComponent;
using ChannelProperty = PluginsBridge.Messages.ChannelProperty;
using modelParameter = EditorModule.Messages.Parameter;
using modelProgramLink = EditorModule.Messages.ProgramLink;
using BuildedNestedComponent = PluginsBridge.Messages.BuildedNestedComponent;
using modelBuildedNestedComponent = EditorModule.Messages.BuildedNestedComponent;
using NamedBuildedNestedComponent = PluginsBridge.Messages.NamedBuildedNestedComponent;
using modelNamedBuildedNestedComponent = EditorModule.Messages.NamedBuildedNestedComponent;
using ProgramLink = PluginsBridge.Messages.ProgramLink;

namespace PluginsBridge.Application
{
  /// <summary>
  /// Maps components both ways between the editor message model and the plugin message model. Each
  /// switch picks the first matching type, so a subtype must come before its base type, or it falls
  /// through to a more general case.
  /// </summary>
  internal static class Translator
  {
    internal static PluginsBridge.Messages.ProjectComponent From(modelProjectComponent component)
    {
      // The fallback keeps only UniqueId, so any model type with no case of its own loses its
      // other data, and a program's name survives only through the ProgramComponent case.
      return component switch
      {
        modelFunctionBlockComponent c => new FunctionBlockComponent(c.UniqueId),
        modelFunctionComponent c => new FunctionComponent(c.UniqueId),
        modelProgramComponent c => new PluginsBridge.Messages.ProgramComponent(c.UniqueId, c.Name),
        modelTcpServerComponent c => new TcpServerComponent(c.UniqueId),
        modelUartComponent c => new UartComponent(c.UniqueId),
        modelModbusSlaveComponent c => new ModbusSlaveComponent(c.UniqueId),
        modelModbusMasterComponent c => new ModbusMasterComponent(c.UniqueId),
        modelModbusSlaveDeviceComponent c => new ModbusSlaveDeviceComponent(c.UniqueId),
        modelCyclicTaskComponent c => new CyclicTaskComponent(c.UniqueId, c.ProgramLinks.Select(From).ToFList()),
        _ => new PluginsBridge.Messages.ProjectComponent(component.UniqueId)
      };
    }

    /// <summary>
    /// Built components carry their properties, children and source code. Standard and task
    /// components map their nested lists recursively through the private From overloads.
    /// </summary>
    internal static PluginsBridge.Messages.BuildedProjectComponent From(modelBuildedProjectComponent component)
    {
      // Program and POU components need a FileName. A null FileName throws
      // InvalidOperationException instead of sending a component without a file.
      return component switch
      {
        modelBuildedStandardComponent c => new StandardComponent(
          c.UniqueId,
          c.Name,
          c.Properties.Select(From).ToList().ToImmutableArray(),
          c.Children.Select(From).ToList().ToImmutableArray()),

        modelBuildedProgramComponent c => new ProgramComponent(
          c.UniqueId,
          c.Name,
          c.FileName ?? throw new InvalidOperationException(),
          c.SourceCode),

        modelBuildedPouComponent p => new PouComponent(
          p.UniqueId,
          p.Name,
          p.FileName ?? throw new InvalidOperationException(),
          p.SourceCode),

        modelBuildedTaskComponent t => new PluginsBridge.Messages.BuildedTaskComponent(
          t.UniqueId,
          t.Name,
          t.Properties.Select(From).ToList().ToImmutableArray(),
          t.LinkedPrograms.Select(From).ToList().ToImmutableArray()),

        _ => new PluginsBridge.Messages.BuildedProjectComponent(component.UniqueId, component.Name)
      };
    }

    /// <summary>
    /// Reverse mapping keeps only UniqueId. A cyclic task comes back with an empty ProgramLinks
    /// array, never null, and its links are not copied.
    /// </summary>
    internal static EditorModule.Messages.ProjectComponent To(PluginsBridge.Messages.ProjectComponent component)
    {
      return component switch
      {
        TcpServerComponent c => new modelTcpServerComponent { UniqueId = c.UniqueId },
        UartComponent c => new modelUartComponent { UniqueId = c.UniqueId },
        ModbusSlaveDeviceComponent c => new modelModbusSlaveDeviceComponent { UniqueId = c.UniqueId },
        CyclicTaskComponent c => new modelCyclicTaskComponent
        {
          UniqueId = c.UniqueId,
          ProgramLinks = Enumerable.Empty<modelProgramLink>().ToImmutableArray()
        },
        _ => new modelProjectComponent { UniqueId = component.UniqueId }
      };
    }

    /// <summary>
    /// Maps the target tree recursively. Each child goes through this same method, so the depth
    /// follows the depth of the source tree.
    /// </summary>
    internal static EditorModule.Messages.TargetComponent To(PluginsBridge.Messages.TargetComponent c)
    {
      return new EditorModule.Messages.TargetComponent
      {
        Content = c.Content,
        Children = [.. c.Children.Select(To)]
      };
    }

    /// <summary>
    /// Parameter children are passed as a lazy Select with no ToList, unlike the other collections
    /// here.
    /// </summary>
    private static ChannelProperty From(modelParameter p)
    {
      return new ChannelProperty(
        p.Value,
        p.DefaultValue,
        p.IsSwitchableAsInput,
        p.Children.Select(From),
        p.IsBitMask,
        p.Id);
    }

    private static ProgramLink From(modelProgramLink p)
    {
      return new ProgramLink(p.ProgramName, p.Order);
    }

    /// <summary>
    /// A named nested component must be matched before the base case, or its Name would be lost. A
    /// null entry throws instead of being mapped.
    /// </summary>
    private static BuildedNestedComponent From(modelBuildedNestedComponent c)
    {
      return c switch
      {
        modelNamedBuildedNestedComponent b => new NamedBuildedNestedComponent(b.TargetComponentId,
          b.Children.Select(From).ToList().ToImmutableArray(),
          b.Properties.Select(From).ToList().ToImmutableArray(),
          b.Name),
        null => throw new InvalidOperationException(),
        _ => new BuildedNestedComponent(
          c.TargetComponentId,
          c.Children.Select(From).ToList().ToImmutableArray(),
          c.Properties.Select(From).ToList().ToImmutableArray()),
      };
    }
  }
}

/*
 * Replacement for the IDE's PluginsBridge.Messages library, which is not available here: the
 * bridge's side of the message model, as plain data. Only the members the plug-in bridge uses.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using EditorModule.Messages.OnlineMode;
using EditorModule.MessageSystem;
using EditorModule.MessageSystem.CommandHeaders;
using FunctionalProgramming;
using UniformResourceName;

namespace PluginsBridge.Messages
{
    public class ProjectComponent(Guid uniqueId)
    {
        public Guid UniqueId { get; } = uniqueId;
    }

    public class FunctionBlockComponent(Guid uniqueId, string name) : ProjectComponent(uniqueId)
    {
        public string Name { get; } = name;
    }

    public class FunctionComponent(Guid uniqueId, string name) : ProjectComponent(uniqueId)
    {
        public string Name { get; } = name;
    }

    public class ProgramComponent(Guid uniqueId, string name) : ProjectComponent(uniqueId)
    {
        public string Name { get; } = name;
    }

    public class TcpServerComponent(Guid uniqueId) : ProjectComponent(uniqueId);

    public class UartComponent(Guid uniqueId) : ProjectComponent(uniqueId);

    public class ModbusSlaveComponent(Guid uniqueId) : ProjectComponent(uniqueId);

    public class CyclicTaskComponent(Guid uniqueId, FList<ProgramLink> programLinks) : ProjectComponent(uniqueId)
    {
        public FList<ProgramLink> ProgramLinks { get; } = programLinks;
    }

    public sealed class ProgramLink(string programName, int order)
    {
        public string ProgramName { get; } = programName;
        public int Order { get; } = order;
    }

    public sealed class TargetComponent(string content, IEnumerable<TargetComponent> children)
    {
        public string Content { get; } = content;
        public IEnumerable<TargetComponent> Children { get; } = children;
    }

    public sealed class Breakpoint(Guid componentUId, string fileName, int lineNumber, int offset, bool isEnabled)
    {
        public Guid ComponentUId { get; } = componentUId;
        public string FileName { get; } = fileName;
        public int LineNumber { get; } = lineNumber;
        public int Offset { get; } = offset;
        public bool IsEnabled { get; } = isEnabled;
    }

    public sealed class PossibleBreakpoint(Guid componentUId, string fileName, IEnumerable<DocumentRange> ranges)
    {
        public Guid ComponentUId { get; } = componentUId;
        public string FileName { get; } = fileName;
        public IEnumerable<DocumentRange> Ranges { get; } = ranges;
    }

    public sealed class DocumentRange(DocumentPosition start, DocumentPosition end)
    {
        public DocumentPosition Start { get; } = start;
        public DocumentPosition End { get; } = end;
    }

    public sealed class DocumentPosition(int line, int offset)
    {
        public int Line { get; } = line;
        public int Offset { get; } = offset;
    }

    public sealed class OnlineVariableChannel(Guid componentUId, Channel<OnlineVariable> channel)
    {
        public Guid ComponentUId { get; } = componentUId;
        public Channel<OnlineVariable> Channel { get; } = channel;
    }

    public class BuildedProjectComponent(Guid uniqueId, string name)
    {
        public Guid UniqueId { get; } = uniqueId;
        public string Name { get; } = name;
    }

    public class BuildedStandardComponent(Guid uniqueId, string name, ImmutableArray<BaseChannelProperty> channels, ImmutableArray<BuildedNestedComponent> children)
        : BuildedProjectComponent(uniqueId, name)
    {
        public ImmutableArray<BaseChannelProperty> Channels { get; } = channels;
        public ImmutableArray<BuildedNestedComponent> Children { get; } = children;
    }

    public class BuildedTaskComponent(Guid uniqueId, string name, ImmutableArray<BaseChannelProperty> channels, ImmutableArray<BuildedNestedComponent> linkedPrograms)
        : BuildedProjectComponent(uniqueId, name)
    {
        public ImmutableArray<BaseChannelProperty> Channels { get; } = channels;
        public ImmutableArray<BuildedNestedComponent> LinkedPrograms { get; } = linkedPrograms;
    }

    public class BuildedProgramComponent(Guid uniqueId, string name, string fileName, string sourceCode)
        : BuildedProjectComponent(uniqueId, name)
    {
        public string FileName { get; } = fileName;
        public string SourceCode { get; } = sourceCode;
    }

    public class BuildedPouComponent(Guid uniqueId, string name, string fileName, string sourceCode)
        : BuildedProjectComponent(uniqueId, name)
    {
        public string FileName { get; } = fileName;
        public string SourceCode { get; } = sourceCode;
    }

    public class BuildedNestedComponent(Guid targetComponentId, ImmutableArray<BuildedNestedComponent> children, ImmutableArray<BaseChannelProperty> channels)
    {
        public Guid TargetComponentId { get; } = targetComponentId;
        public ImmutableArray<BuildedNestedComponent> Children { get; } = children;
        public ImmutableArray<BaseChannelProperty> Channels { get; } = channels;
    }

    public class NamedBuildedNestedComponent(Guid targetComponentId, ImmutableArray<BuildedNestedComponent> children, ImmutableArray<BaseChannelProperty> channels, string name)
        : BuildedNestedComponent(targetComponentId, children, channels)
    {
        public string Name { get; } = name;
    }

    public abstract class BaseChannelProperty
    {
        public bool IsSwitchableAsInput { get; init; }
        public string? Value { get; init; }
    }

    public sealed class ChannelProperty : BaseChannelProperty
    {
        public Guid ChannelId { get; init; }
        public string? DefaultValue { get; init; }
        public ImmutableArray<BaseChannelProperty> SubChannels { get; init; }
    }

    public sealed class BitChannelProperty : BaseChannelProperty
    {
        public Guid BitmaskChannelId { get; init; }
        public int BitNumber { get; init; }
    }

    /// <summary>
    /// Only named by a using alias in the bridge.
    /// </summary>
    public sealed class InstantiateMessage;
}

namespace PluginsBridge.Messages.ModbusMaster.Tcp
{
    public class MasterComponent(Guid uniqueId) : ProjectComponent(uniqueId);

    public class SlaveComponent(Guid uniqueId) : ProjectComponent(uniqueId);
}

namespace PluginsBridge.Messages.ModbusMaster.Serial
{
    public class MasterComponent(Guid uniqueId) : ProjectComponent(uniqueId);

    public class SlaveComponent(Guid uniqueId) : ProjectComponent(uniqueId);

    public class UartComponent(Guid uniqueId) : ProjectComponent(uniqueId);
}

namespace PluginsBridge.Messages.Commands
{
    /// <summary>
    /// A bridge command for the plug-in named by PluginUrn.
    /// </summary>
    public abstract class PluginCommand(CommandHeader header, Urn pluginUrn) : Command(header)
    {
        public Urn PluginUrn { get; } = pluginUrn;
    }

    /// <summary>
    /// A bridge command for one component of the plug-in named by PluginUrn.
    /// </summary>
    public abstract class ComponentCommand(CommandHeader header, Urn pluginUrn, Guid componentUId) : PluginCommand(header, pluginUrn)
    {
        public Guid ComponentUId { get; } = componentUId;
    }

    public sealed class CreateComponentCommand(CommandHeader header, Urn pluginUrn, Guid componentUId, string componentName, string componentPath, IEnumerable<TargetComponent> targetComponents)
        : ComponentCommand(header, pluginUrn, componentUId)
    {
        public string ComponentName { get; } = componentName;
        public string ComponentPath { get; } = componentPath;
        public IEnumerable<TargetComponent> TargetComponents { get; } = targetComponents;
    }

    public sealed class CreateComponentByFileNamesCommand(CommandHeader header, Urn pluginUrn, Guid componentUId, ImmutableArray<string> fileNames, IEnumerable<TargetComponent> targetComponents)
        : ComponentCommand(header, pluginUrn, componentUId)
    {
        public ImmutableArray<string> FileNames { get; } = fileNames;
        public IEnumerable<TargetComponent> TargetComponents { get; } = targetComponents;
    }

    public sealed class AddChildComponentCommand(CommandHeader header, Urn pluginUrn, Guid parentComponentUId, ProjectComponent childComponent)
        : PluginCommand(header, pluginUrn)
    {
        public Guid ParentComponentUId { get; } = parentComponentUId;
        public ProjectComponent ChildComponent { get; } = childComponent;
    }

    public sealed class BuildProjectComponentCommand(CommandHeader header, Urn pluginUrn, Guid componentUId)
        : ComponentCommand(header, pluginUrn, componentUId);

    public sealed class RollbackComponentChangesCommand(CommandHeader header, Urn pluginUrn, Guid componentUId)
        : ComponentCommand(header, pluginUrn, componentUId);

    public sealed class OpenComponentFromFileCommand(CommandHeader header, Urn pluginUrn, Guid componentUId, ImmutableArray<string> fileNames, TargetComponent targetComponent)
        : ComponentCommand(header, pluginUrn, componentUId)
    {
        public ImmutableArray<string> FileNames { get; } = fileNames;
        public TargetComponent TargetComponent { get; } = targetComponent;
    }

    public sealed class RenameComponentCommand(CommandHeader header, Urn pluginUrn, Guid componentUId, string newName)
        : ComponentCommand(header, pluginUrn, componentUId)
    {
        public string NewName { get; } = newName;
    }

    public sealed class SyncComponentNameCommand(CommandHeader header, Urn pluginUrn, Guid componentUId, string newName)
        : ComponentCommand(header, pluginUrn, componentUId)
    {
        public string NewName { get; } = newName;
    }

    public sealed class SaveComponentCommand(CommandHeader header, Urn pluginUrn, Guid componentUid) : PluginCommand(header, pluginUrn)
    {
        public Guid ComponentUid { get; } = componentUid;
    }

    public sealed class RemoveComponentCommand(CommandHeader header, Urn pluginUrn, Guid componentUId)
        : ComponentCommand(header, pluginUrn, componentUId);

    public sealed class VerifyComponentCommand(CommandHeader header, Urn pluginUrn, Guid componentUId)
        : ComponentCommand(header, pluginUrn, componentUId);

    public sealed class LinkProgramsToTaskCommand(CommandHeader header, Urn pluginUrn, Guid taskComponentUId, ImmutableArray<string> programNames, ImmutableArray<int> programsExecutionOrder)
        : PluginCommand(header, pluginUrn)
    {
        public Guid TaskComponentUId { get; } = taskComponentUId;
        public ImmutableArray<string> ProgramNames { get; } = programNames;
        public ImmutableArray<int> ProgramsExecutionOrder { get; } = programsExecutionOrder;
    }

    public sealed class UnlinkProgramFromTaskCommand(CommandHeader header, Urn pluginUrn, Guid taskComponentUId, string programName, int programExecutionOrder)
        : PluginCommand(header, pluginUrn)
    {
        public Guid TaskComponentUId { get; } = taskComponentUId;
        public string ProgramName { get; } = programName;
        public int ProgramExecutionOrder { get; } = programExecutionOrder;
    }

    public sealed class LinkToDeviceCommand(CommandHeader header, Urn pluginUrn, IReadOnlyDictionary<string, string> tagMap, Guid externalDeviceUId, Guid slaveDeviceComponentUId)
        : PluginCommand(header, pluginUrn)
    {
        public IReadOnlyDictionary<string, string> TagMap { get; } = tagMap;
        public Guid ExternalDeviceUId { get; } = externalDeviceUId;
        public Guid SlaveDeviceComponentUId { get; } = slaveDeviceComponentUId;
    }

    public sealed class RemoveOnlineVariablesCommand(CommandHeader header, Urn pluginUrn, Guid componentUId, ImmutableArray<Guid> variableIds)
        : ComponentCommand(header, pluginUrn, componentUId)
    {
        public ImmutableArray<Guid> VariableIds { get; } = variableIds;
    }

    public sealed class RemoveDebuggerMarkerCommand(CommandHeader header, Urn pluginUrn, Guid componentUId)
        : ComponentCommand(header, pluginUrn, componentUId);

    public sealed class ShowDebuggerLocationCommand(CommandHeader header, Urn pluginUrn) : PluginCommand(header, pluginUrn);

    public sealed class EnableOnlineModeCommand(CommandHeader header, IEnumerable<PossibleBreakpoint> possibleBreakpoints, Guid sessionId) : Command(header)
    {
        public IEnumerable<PossibleBreakpoint> PossibleBreakpoints { get; } = possibleBreakpoints;
        public Guid SessionId { get; } = sessionId;
    }

    public sealed class DisableOnlineModeCommand(CommandHeader header) : Command(header);

    public sealed class RequestBreakpointsCommand(CommandHeader header) : Command(header);

    public sealed class RemoveAllBreakpointsCommand(CommandHeader header) : Command(header);

    public sealed class ResetPluginsCommand(CommandHeader header) : Command(header);
}

namespace PluginsBridge.Messages.CommandResults
{
    /// <summary>
    /// A bridge result: success or failure.
    /// </summary>
    public abstract class BridgeResult : CommandResult
    {
        public bool IsSuccess { get; init; }
    }

    /// <summary>
    /// A bridge result that carries nothing but its outcome.
    /// </summary>
    public abstract class BridgeResult<TSelf> : BridgeResult where TSelf : BridgeResult<TSelf>, new()
    {
        public static TSelf AsSuccess() => new() { IsSuccess = true };
        public static TSelf AsFailure() => new() { IsSuccess = false };
    }

    public sealed class AddChildComponentResult : BridgeResult<AddChildComponentResult>;
    public sealed class LinkToDeviceResult : BridgeResult<LinkToDeviceResult>;
    public sealed class RemoveComponentResult : BridgeResult<RemoveComponentResult>;
    public sealed class RemoveDebuggerMarkerResult : BridgeResult<RemoveDebuggerMarkerResult>;
    public sealed class RemoveOnlineVariablesResult : BridgeResult<RemoveOnlineVariablesResult>;
    public sealed class ResetPluginsResult : BridgeResult<ResetPluginsResult>;
    public sealed class RollbackComponentChangesResult : BridgeResult<RollbackComponentChangesResult>;
    public sealed class SaveComponentResult : BridgeResult<SaveComponentResult>;
    public sealed class ShowDebuggerLocationResult : BridgeResult<ShowDebuggerLocationResult>;
    public sealed class SyncComponentNameResult : BridgeResult<SyncComponentNameResult>;

    public sealed class DisableOnlineModeResult : BridgeResult<DisableOnlineModeResult>
    {
        public static DisableOnlineModeResult AsSuccessfully() => AsSuccess();
    }

    public sealed class RemoveAllBreakpointsResult : BridgeResult<RemoveAllBreakpointsResult>
    {
        public static RemoveAllBreakpointsResult AsSuccessfully() => AsSuccess();
    }

    public sealed class CreateComponentResult : BridgeResult
    {
        public Guid ComponentUId { get; init; }
        public ProjectComponent? Component { get; init; }
        public ImmutableArray<string> FileNames { get; init; }
        public ImmutableArray<string> TargetConnectionGroups { get; init; }

        public static CreateComponentResult AsSuccess(ProjectComponent component, ImmutableArray<string> fileNames, ImmutableArray<string> targetConnectionGroups) =>
            new() { IsSuccess = true, ComponentUId = component.UniqueId, Component = component, FileNames = fileNames, TargetConnectionGroups = targetConnectionGroups };

        public static CreateComponentResult AsFailure(Guid componentUId) => new() { ComponentUId = componentUId };
    }

    public sealed class OpenComponentFromFileResult : BridgeResult
    {
        public Guid ComponentUId { get; init; }
        public ProjectComponent? Component { get; init; }
        public ImmutableArray<string> TargetConnectionGroups { get; init; }

        public static OpenComponentFromFileResult AsSuccess(ProjectComponent component, ImmutableArray<string> targetConnectionGroups) =>
            new() { IsSuccess = true, ComponentUId = component.UniqueId, Component = component, TargetConnectionGroups = targetConnectionGroups };

        public static OpenComponentFromFileResult AsFailure(Guid componentUId) => new() { ComponentUId = componentUId };
    }

    public sealed class RenameComponentResult : BridgeResult<RenameComponentResult>
    {
        public string? NewName { get; init; }
        public Guid ComponentUId { get; init; }
        public ImmutableArray<string> FileNames { get; init; }
        public bool HasUnsavedChanges { get; init; }

        public static RenameComponentResult AsSuccess(string? newName, Guid componentUId, ImmutableArray<string> fileNames, bool hasUnsavedChanges) =>
            new() { IsSuccess = true, NewName = newName, ComponentUId = componentUId, FileNames = fileNames, HasUnsavedChanges = hasUnsavedChanges };
    }

    public sealed class BuildProjectComponentResult : BridgeResult<BuildProjectComponentResult>
    {
        public BuildedProjectComponent? Component { get; init; }

        public static BuildProjectComponentResult AsSuccess(BuildedProjectComponent component) =>
            new() { IsSuccess = true, Component = component };
    }

    public sealed class LinkProgramsToTaskResult : BridgeResult<LinkProgramsToTaskResult>
    {
        public Guid TaskComponentUId { get; init; }
        public ImmutableArray<string> ProgramNames { get; init; }
        public ImmutableArray<int> ProgramsExecutionOrder { get; init; }

        public static LinkProgramsToTaskResult AsSuccess(Guid taskComponentUId, ImmutableArray<string> programNames, ImmutableArray<int> programsExecutionOrder) =>
            new() { IsSuccess = true, TaskComponentUId = taskComponentUId, ProgramNames = programNames, ProgramsExecutionOrder = programsExecutionOrder };
    }

    public sealed class UnlinkProgramFromTaskResult : BridgeResult<UnlinkProgramFromTaskResult>
    {
        public Guid TaskComponentUId { get; init; }
        public string? ProgramName { get; init; }
        public int ProgramExecutionOrder { get; init; }

        public static UnlinkProgramFromTaskResult AsSuccess(Guid taskComponentUId, string programName, int programExecutionOrder) =>
            new() { IsSuccess = true, TaskComponentUId = taskComponentUId, ProgramName = programName, ProgramExecutionOrder = programExecutionOrder };
    }

    public sealed class EnableOnlineModeResult : BridgeResult<EnableOnlineModeResult>
    {
        public ImmutableArray<OnlineVariableChannel> VariableChannels { get; init; }
        public ImmutableArray<Guid> ComponentUIds { get; init; }
        public ImmutableArray<Breakpoint> Breakpoints { get; init; }

        public static EnableOnlineModeResult AsSuccess(ImmutableArray<OnlineVariableChannel> variableChannels, ImmutableArray<Guid> componentUIds, ImmutableArray<Breakpoint> breakpoints) =>
            new() { IsSuccess = true, VariableChannels = variableChannels, ComponentUIds = componentUIds, Breakpoints = breakpoints };
    }

    public sealed class RequestBreakpointsResult : BridgeResult<RequestBreakpointsResult>
    {
        public ImmutableArray<Breakpoint> Breakpoints { get; init; }

        public static RequestBreakpointsResult AsSuccess(ImmutableArray<Breakpoint> breakpoints) =>
            new() { IsSuccess = true, Breakpoints = breakpoints };
    }

    /// <summary>
    /// Sent only when the plug-in verified the component.
    /// </summary>
    public sealed class VerifyComponentResult(Guid componentUId) : CommandResult
    {
        public Guid ComponentUId { get; } = componentUId;
    }
}

/*
 * Replacement for the IDE's EditorModule.Messages library, which is not available here: the editor
 * plug-ins' side of the message model, as plain data. Only the members the plug-in bridge uses.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using EditorModule.Messages.OnlineMode;
using EditorModule.MessageSystem;
using EditorModule.MessageSystem.CommandHeaders;

namespace EditorModule.Messages
{
    public class ProjectComponent
    {
        public Guid UniqueId { get; init; }
    }

    /// <summary>
    /// A program organisation unit: a component with a name of its own.
    /// </summary>
    public class PouComponent : ProjectComponent
    {
        public string Name { get; init; } = "";
    }

    public class FunctionBlockComponent : PouComponent;

    public class FunctionComponent : PouComponent;

    public class ProgramComponent : PouComponent;

    public class TcpServerComponent : ProjectComponent;

    public class UartComponent : ProjectComponent;

    public class ModBusSlaveComponent : ProjectComponent;

    public class CyclicTaskComponent : ProjectComponent
    {
        public ImmutableArray<ProgramLink> ProgramLinks { get; init; }
    }

    public sealed class ProgramLink
    {
        public string ProgramName { get; init; } = "";
        public int Order { get; init; }
    }

    public sealed class TargetComponent
    {
        public string Content { get; init; } = "";
        public ImmutableArray<TargetComponent> Children { get; set; }
    }

    public sealed class DocumentRange
    {
        public DocumentPosition Start { get; init; } = new();
        public DocumentPosition End { get; init; } = new();
    }

    public sealed class DocumentPosition
    {
        public int Line { get; init; }
        public int Character { get; init; }
    }

    public class BuildedProjectComponent
    {
        public Guid UniqueId { get; init; }
        public string Name { get; init; } = "";
    }

    public class BuildedStandardComponent : BuildedProjectComponent
    {
        public ImmutableArray<BaseParameter> Parameters { get; init; }
        public IEnumerable<Parameter> Properties { get; init; } = [];
        public IEnumerable<BuildedNestedComponent> Children { get; init; } = [];
    }

    public class BuildedPouComponent : BuildedProjectComponent
    {
        public string? FileName { get; init; }
        public string SourceCode { get; init; } = "";
    }

    public class BuildedProgramComponent : BuildedPouComponent;

    public class BuildedTaskComponent : BuildedProjectComponent
    {
        public ImmutableArray<BaseParameter> Parameters { get; init; }
        public IEnumerable<Parameter> Properties { get; init; } = [];
        public IEnumerable<BuildedNestedComponent> LinkedPrograms { get; init; } = [];
    }

    public class BuildedNestedComponent
    {
        public Guid TargetComponentId { get; init; }
        public IEnumerable<BuildedNestedComponent> Children { get; init; } = [];
        public ImmutableArray<BaseParameter> Parameters { get; init; }
        public IEnumerable<Parameter> Properties { get; init; } = [];
    }

    public class NamedBuildedNestedComponent : BuildedNestedComponent
    {
        public string Name { get; init; } = "";
    }

    public abstract class BaseParameter
    {
        public bool IsSwitchableAsInput { get; init; }
        public string? Value { get; init; }
    }

    public class Parameter : BaseParameter
    {
        public Guid Id { get; init; }
        public string? DefaultValue { get; init; }
        public ImmutableArray<BaseParameter> ChildrenParameters { get; init; }
        public IEnumerable<Parameter> Children { get; init; } = [];
    }

    public class BitParameter : BaseParameter
    {
        public Guid BitmaskId { get; init; }
        public int BitNumber { get; init; }
    }
}

namespace EditorModule.Messages.ModbusMaster
{
    public class ModbusMasterComponent : ProjectComponent;

    public class ModbusSlaveComponent : ProjectComponent;
}

namespace EditorModule.Messages.ModbusMaster.Tcp
{
    public class MasterComponent : ModbusMasterComponent;

    public class SlaveComponent : ModbusSlaveComponent;
}

namespace EditorModule.Messages.ModbusMaster.Serial
{
    public class MasterComponent : ProjectComponent;

    public class SlaveComponent : ProjectComponent;

    public class UartComponent : ProjectComponent;
}

namespace EditorModule.Messages.OnlineMode
{
    public sealed class Breakpoint
    {
        public Guid ComponentUId { get; init; }
        public string FileName { get; init; } = "";
        public int LineNumber { get; init; }
        public int Offset { get; init; }
        public bool IsEnabled { get; init; }
    }

    public sealed class PossibleBreakpoint
    {
        public Guid ComponentUId { get; init; }
        public string FileName { get; init; } = "";
        public ImmutableArray<DocumentRange> Ranges { get; init; }
    }

    /// <summary>
    /// The value of one variable read from the running program.
    /// </summary>
    public sealed class OnlineVariable(Guid variableUId, string? value)
    {
        public Guid VariableUId { get; } = variableUId;
        public string? Value { get; } = value;
    }
}

namespace EditorModule.Messages.Commands
{
    public sealed class CreateComponentCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
        public string ComponentName { get; init; } = "";
        public string ComponentPath { get; init; } = "";
        public ImmutableArray<TargetComponent> TargetComponents { get; init; }
    }

    public sealed class CreateComponentByFileNamesCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
        public ImmutableArray<string> FileNames { get; init; }
        public ImmutableArray<TargetComponent> TargetComponents { get; init; }
    }

    public sealed class OpenComponentFromFileCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
        public ImmutableArray<string> FileNames { get; init; }
        public ImmutableArray<TargetComponent> TargetComponents { get; init; }
    }

    public sealed class AddChildComponentCommand(CommandHeader header) : Command(header)
    {
        public Guid ParentComponentUId { get; init; }
        public ProjectComponent ChildComponent { get; init; } = new();
    }

    public sealed class RenameComponentCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
        public string NewName { get; init; } = "";
    }

    public sealed class SyncComponentNameCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
        public string NewName { get; init; } = "";
    }

    public sealed class SaveComponentCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
    }

    public sealed class RollbackComponentChangesCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
    }

    public sealed class RemoveComponentCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
    }

    public sealed class VerifyComponentCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
    }

    public sealed class BuildProjectComponentCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
    }

    public sealed class LinkProgramsToTaskCommand(CommandHeader header) : Command(header)
    {
        public Guid TaskComponentUId { get; init; }
        public ImmutableArray<string> ProgramNames { get; init; }
        public ImmutableArray<int> ProgramsExecutionOrder { get; init; }
    }

    public sealed class UnlinkProgramFromTaskCommand(CommandHeader header) : Command(header)
    {
        public Guid TaskComponentUId { get; init; }
        public string ProgramName { get; init; } = "";
        public int ProgramExecutionOrder { get; init; }
    }

    public sealed class ResetCommand(CommandHeader header) : Command(header);
}

namespace EditorModule.Messages.Commands.Modbus
{
    public sealed class LinkToDeviceCommand(CommandHeader header) : Command(header)
    {
        public IReadOnlyDictionary<string, string> TagMap { get; init; } = new Dictionary<string, string>();
        public Guid ExternalDeviceUId { get; init; }
        public Guid SlaveDeviceComponentUId { get; init; }
    }
}

namespace EditorModule.Messages.Commands.OnlineMode
{
    public sealed class EnableOnlineModeCommand(CommandHeader header) : Command(header)
    {
        public ImmutableArray<PossibleBreakpoint> PossibleBreakpoints { get; init; }
        public Guid SessionId { get; init; }
    }

    public sealed class DisableOnlineModeCommand(CommandHeader header) : Command(header);

    public sealed class RequestBreakpointsCommand(CommandHeader header) : Command(header);

    public sealed class RemoveAllBreakpointsCommand(CommandHeader header) : Command(header);

    public sealed class RemoveDebuggerMarkerCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
    }

    public sealed class RemoveOnlineVariablesCommand(CommandHeader header) : Command(header)
    {
        public Guid ComponentUId { get; init; }
        public ImmutableArray<Guid> VariableUIds { get; init; }
    }

    public sealed class ShowDebuggerLocationCommand(CommandHeader header) : Command(header);
}

namespace EditorModule.Messages.CommandResults
{
    public sealed class CreateComponentResult : SuccessfulResult
    {
        public ProjectComponent Component { get; init; } = new();
        public ImmutableArray<string> FileNames { get; init; }
        public ImmutableArray<string> TargetConnectionGroups { get; init; }
    }

    public sealed class OpenComponentFromFileResult : SuccessfulResult
    {
        public ProjectComponent Component { get; init; } = new();
        public ImmutableArray<string> TargetConnectionGroups { get; init; }
    }

    public sealed class RenameComponentResult : SuccessfulResult
    {
        public string? NewName { get; init; }
        public Guid ComponentUId { get; init; }
        public ImmutableArray<string> FileNames { get; init; }
        public bool HasUnsavedChanges { get; init; }
    }

    public sealed class RollbackComponentChangesResult : SuccessfulResult
    {
        public ProjectComponent Component { get; init; } = new();
    }

    public sealed class BuildProjectComponentResult : SuccessfulResult
    {
        public BuildedProjectComponent Component { get; init; } = new();
    }
}

namespace EditorModule.Messages.CommandResults.OnlineMode
{
    public sealed class EnableOnlineModeResult : SuccessfulResult
    {
        public IEnumerable<Guid> ComponentUIds { get; init; } = [];
        public Channel<OnlineVariable> VariableChannel { get; init; } = Channel.CreateUnbounded<OnlineVariable>();
        public IEnumerable<Breakpoint> Breakpoints { get; init; } = [];
    }

    public sealed class DisableOnlineModeResult : SuccessfulResult;

    public sealed class RemoveAllBreakpointsResult : SuccessfulResult;

    public sealed class RemoveDebuggerMarkerResult : SuccessfulResult;

    public sealed class RequestBreakpointsResult : SuccessfulResult
    {
        public IEnumerable<Breakpoint> Breakpoints { get; init; } = [];
    }
}

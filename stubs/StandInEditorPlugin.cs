/*
 * A plain stand-in for an editor plug-in of the IDE, which is not available here. It keeps its
 * components in memory and answers every editor command it registers on the command's header, from
 * the command's own data, as a plug-in would. A command about a component it does not hold gets a
 * SystemErrorResult.
 */
using System.Threading.Channels;
using EditorModule.Messages;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.CommandResults.OnlineMode;
using EditorModule.Messages.Commands;
using EditorModule.Messages.Commands.Modbus;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.Messages.OnlineMode;
using EditorModule.MessageSystem;
using UniformResourceName;

namespace Stubs
{
    /// <summary>
    /// Answers each command synchronously under a lock on the component map and only then sends the
    /// result on the command header's channel, so answers never overlap. Components live in a
    /// working map and a saved map: creating or opening one puts the same entry in both, saving
    /// copies the working entry into the saved one, and rolling back copies it back. Renaming
    /// replaces the working entry with a new program component of the new name. Breakpoints from
    /// enabling online mode pile up across calls until all are removed or a reset clears them along
    /// with both maps.
    /// </summary>
    public sealed class StandInEditorPlugin(Urn pluginUrn) : IMessageConsumer
    {
        private static readonly HashSet<Type> Registered =
        [
            typeof(CreateComponentCommand), typeof(CreateComponentByFileNamesCommand), typeof(OpenComponentFromFileCommand),
            typeof(AddChildComponentCommand), typeof(RenameComponentCommand), typeof(SyncComponentNameCommand),
            typeof(SaveComponentCommand), typeof(RollbackComponentChangesCommand), typeof(RemoveComponentCommand),
            typeof(VerifyComponentCommand), typeof(BuildProjectComponentCommand), typeof(LinkProgramsToTaskCommand),
            typeof(UnlinkProgramFromTaskCommand), typeof(LinkToDeviceCommand), typeof(ResetCommand),
            typeof(EnableOnlineModeCommand), typeof(DisableOnlineModeCommand), typeof(RequestBreakpointsCommand),
            typeof(RemoveAllBreakpointsCommand), typeof(RemoveDebuggerMarkerCommand), typeof(RemoveOnlineVariablesCommand),
            typeof(ShowDebuggerLocationCommand)
        ];

        private readonly Dictionary<Guid, ProjectComponent> _components = new();
        private readonly Dictionary<Guid, ProjectComponent> _saved = new();
        private readonly List<Breakpoint> _breakpoints = [];

        public Urn PluginUrn { get; } = pluginUrn;

        public bool IsRegistered<TCommand>() where TCommand : Command => Registered.Contains(typeof(TCommand));

        public Task SendMessage(Command command)
        {
            CommandResult result;
            lock (_components)
                result = Answer(command);
            return command.Header.ResultChannel.Send(result);
        }

        private CommandResult Answer(Command command) => command switch
        {
            CreateComponentCommand c => new CreateComponentResult
            {
                Component = Add(c.ComponentUId, c.ComponentName),
                FileNames = [FileName(c.ComponentName)],
                TargetConnectionGroups = [.. c.TargetComponents.Select(target => target.Content)]
            },
            CreateComponentByFileNamesCommand c => new CreateComponentResult
            {
                Component = Add(c.ComponentUId, Path.GetFileNameWithoutExtension(c.FileNames[0])),
                FileNames = c.FileNames,
                TargetConnectionGroups = [.. c.TargetComponents.Select(target => target.Content)]
            },
            OpenComponentFromFileCommand c => new OpenComponentFromFileResult
            {
                Component = Add(c.ComponentUId, Path.GetFileNameWithoutExtension(c.FileNames[0])),
                TargetConnectionGroups = [.. c.TargetComponents.Select(target => target.Content)]
            },
            AddChildComponentCommand c => Known(c.ParentComponentUId, _ => Successful(() => _components[c.ChildComponent.UniqueId] = c.ChildComponent)),
            RenameComponentCommand c => Known(c.ComponentUId, _ => new RenameComponentResult
            {
                NewName = Rename(c.ComponentUId, c.NewName),
                ComponentUId = c.ComponentUId,
                FileNames = [FileName(c.NewName)],
                HasUnsavedChanges = true
            }),
            SyncComponentNameCommand c => Known(c.ComponentUId, _ => Successful(() => Rename(c.ComponentUId, c.NewName))),
            SaveComponentCommand c => Known(c.ComponentUId, component => Successful(() => _saved[c.ComponentUId] = component)),
            RollbackComponentChangesCommand c => Known(c.ComponentUId, _ => new RollbackComponentChangesResult
            {
                Component = _components[c.ComponentUId] = _saved[c.ComponentUId]
            }),
            RemoveComponentCommand c => Known(c.ComponentUId, _ => Successful(() => _components.Remove(c.ComponentUId))),
            VerifyComponentCommand c => Known(c.ComponentUId, _ => new SuccessfulResult()),
            BuildProjectComponentCommand c => Known(c.ComponentUId, component => new BuildProjectComponentResult
            {
                Component = new BuildedPouComponent
                {
                    UniqueId = component.UniqueId,
                    Name = NameOf(component),
                    FileName = FileName(NameOf(component)),
                    SourceCode = $"PROGRAM {NameOf(component)}\nEND_PROGRAM"
                }
            }),
            LinkProgramsToTaskCommand or UnlinkProgramFromTaskCommand or LinkToDeviceCommand or ShowDebuggerLocationCommand => new SuccessfulResult(),
            RemoveOnlineVariablesCommand c => Known(c.ComponentUId, _ => new SuccessfulResult()),
            ResetCommand => Successful(() =>
            {
                _components.Clear();
                _saved.Clear();
                _breakpoints.Clear();
            }),
            EnableOnlineModeCommand c => EnableOnlineMode(c),
            DisableOnlineModeCommand => new DisableOnlineModeResult(),
            RequestBreakpointsCommand => new RequestBreakpointsResult { Breakpoints = [.. _breakpoints] },
            RemoveAllBreakpointsCommand => Successful(_breakpoints.Clear, new RemoveAllBreakpointsResult()),
            RemoveDebuggerMarkerCommand c => Known(c.ComponentUId, _ => new RemoveDebuggerMarkerResult()),
            _ => new SystemErrorResult(new NotSupportedException($"{command.GetType().Name} is not registered."))
        };

        /// <summary>
        /// Every component of this plug-in goes online; a breakpoint is set at the start of the first
        /// range of each possible breakpoint in one of its components.
        /// </summary>
        private EnableOnlineModeResult EnableOnlineMode(EnableOnlineModeCommand c)
        {
            _breakpoints.AddRange(c.PossibleBreakpoints
                .Where(possible => _components.ContainsKey(possible.ComponentUId) && !possible.Ranges.IsDefaultOrEmpty)
                .Select(possible => new Breakpoint
                {
                    ComponentUId = possible.ComponentUId,
                    FileName = possible.FileName,
                    LineNumber = possible.Ranges[0].Start.Line,
                    Offset = possible.Ranges[0].Start.Character,
                    IsEnabled = true
                }));
            return new EnableOnlineModeResult
            {
                ComponentUIds = [.. _components.Keys],
                VariableChannel = Channel.CreateUnbounded<OnlineVariable>(),
                Breakpoints = [.. _breakpoints]
            };
        }

        private PouComponent Add(Guid componentUId, string name)
        {
            var component = new ProgramComponent { UniqueId = componentUId, Name = name };
            _components[componentUId] = _saved[componentUId] = component;
            return component;
        }

        private string Rename(Guid componentUId, string newName)
        {
            _components[componentUId] = new ProgramComponent { UniqueId = componentUId, Name = newName };
            return newName;
        }

        private CommandResult Known(Guid componentUId, Func<ProjectComponent, CommandResult> answer) =>
            _components.TryGetValue(componentUId, out var component)
                ? answer(component)
                : new SystemErrorResult(new KeyNotFoundException($"No component {componentUId} in {PluginUrn}."));

        private static CommandResult Successful(Action change, SuccessfulResult? result = null)
        {
            change();
            return result ?? new SuccessfulResult();
        }

        private static string NameOf(ProjectComponent component) => (component as PouComponent)?.Name ?? component.UniqueId.ToString();

        private static string FileName(string name) => $"{name}.st";
    }
}

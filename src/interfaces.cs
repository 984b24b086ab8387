/*
 * Declares the asynchronous service contracts for the plugins bridge, most taking one command from
 * PluginsBridge.Messages.Commands and returning a Task for the handling. VerifyComponentService
 * above implements IVerifyComponentService, and ITimeoutProvider supplies timeouts that report
 * failures through an exception agent.
 */
using AgentModel;
using AgentModel.Contract;
using PluginsBridge.Messages.Commands;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EditorModule.MessageSystem;

namespace PluginsBridge.Application
{
  public interface IAddChildComponentToParentService
  {
    Task Handle(AddChildComponentCommand command);
  }

  public interface IBuildProjectComponentService
  {
    Task Handle(BuildProjectComponentCommand command);
  }

  public interface ICreateNewComponentService
  {
    /// <summary>
    /// Two overloads let a component be created from an ordinary creation command or from a command
    /// carrying file names.
    /// </summary>
    Task Handle(CreateComponentCommand command);
    Task Handle(CreateComponentByFileNamesCommand command);
  }

  public interface ILinkProgramsToTaskService
  {
    Task Handle(LinkProgramsToTaskCommand command);
  }

  public interface IOpenComponentFromFileService
  {
    Task Handle(OpenComponentFromFileCommand command);
  }

  public interface IRemoveComponentService
  {
    Task Handle(RemoveComponentCommand c);
  }

  public interface IRenameComponentService
  {
    Task Handle(RenameComponentCommand command);
  }

  public interface IResetPluginService
  {
    /// <summary>
    /// Unlike the other handlers, this one also receives a read-only collection of plugin message
    /// consumers alongside the command.
    /// </summary>
    Task Handle(ResetPluginsCommand c, IReadOnlyCollection<IMessageConsumer> plugins);
  }

  public interface ISaveComponentService
  {
    Task Handle(SaveComponentCommand command);
  }

  public interface ITimeoutProvider
  {
    /// <summary>
    /// Returns a Timeout handle. onTimeout is an asynchronous callback, and errorHandler is an
    /// exception agent of the same kind VerifyComponentService uses for system errors.
    /// </summary>
    Timeout Start(int timeout, Func<Task> onTimeout, IAgent<Exception> errorHandler);
  }

  public interface IUnlinkProgramFromTaskService
  {
    Task Handle(UnlinkProgramFromTaskCommand command);
  }

  public interface IVerifyComponentService
  {
    Task Handle(VerifyComponentCommand command);
  }

  public interface ISyncComponentNameService
  {
    Task Handle(SyncComponentNameCommand command);
  }

  public interface IImportTagsService
  {
    /// <summary>
    /// Tag import is driven by LinkToDeviceCommand.
    /// </summary>
    Task Handle(LinkToDeviceCommand command);
  }

  public interface IRollbackComponentChangesService
  {
    Task Handle(RollbackComponentChangesCommand command);
  }

  public interface IEnableOnlineModeService
  {
    Task Handle(EnableOnlineModeCommand command);
  }

  public interface IDisableOnlineModeService
  {
    Task Handle(DisableOnlineModeCommand command);
  }

  public interface IRemoveOnlineVariablesService
  {
    Task Handle(RemoveOnlineVariablesCommand command);
  }

  public interface IPollBreakpointsService
  {
    /// <summary>
    /// Breakpoint polling is triggered by RequestBreakpointsCommand.
    /// </summary>
    Task Handle(RequestBreakpointsCommand command);
  }

  public interface IRemoveAllBreakpointsService
  {
    Task Handle(RemoveAllBreakpointsCommand command);
  }

  public interface IRemoveDebuggerMarkerService
  {
    Task Handle(RemoveDebuggerMarkerCommand command);
  }

  public interface IShowDebuggerLocationService
  {
    Task Handle(ShowDebuggerLocationCommand command);
  }
}

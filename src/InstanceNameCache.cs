/*
 * Tracks which plugin owns each component name, keyed by name plus component id. Tell messages
 * add, remove, rename and reset entries. Ask messages answer name-conflict queries and list the
 * names. All handlers are registered in the constructor on the reply agent base, and every name
 * comparison ignores case.
 */
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using PluginsBridge.Application.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using UniformResourceName;

namespace PluginsBridge.Application;

internal sealed class InstanceNameCache : BaseReplyAgent<IInstanceNameCacheMessage>
{
    /// <summary>
    /// The key includes the component id, so one name can be held by several components. Key
    /// equality compares names case-sensitively, so "Pump" and "pump" on one component are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<OwnerName, Urn> _ownerByName = new();

    public InstanceNameCache(IAgent<System.Exception> errorHandler)
    : base(errorHandler)
    {
        RegisterHandler<AddComponentName>(Handle);
        RegisterHandler<RemoveComponent>(Handle);
        RegisterHandler<RenameComponentName>(Handle);
        RegisterHandler<ResetComponentNames>(Handle);

        RegisterAskHandler<ContainsComponentName, bool>(Handle);
        RegisterAskHandler<IsComponentNameAvailable, bool>(Handle);
        RegisterAskHandler<GetComponentNames, FList<string>>(Handle);
    }

    /// <summary>
    /// Blank names are ignored. Re-adding the same name and id overwrites the owner.
    /// </summary>
    private void Handle(AddComponentName c)
        => Prelude
            .Some()
            .Where(_ => !string.IsNullOrWhiteSpace(c.Name))
            .Tap(_ =>
                _ownerByName[new OwnerName(c.Name, c.ComponentUId)] = c.PluginUrn);

    private void Handle(RemoveComponent c)
        => RemoveOwnerName(c.ComponentUId);

    /// <summary>
    /// Does nothing for an unknown component. Otherwise it drops every entry of the component and
    /// then adds the new name. A blank new name leaves the component with no entry.
    /// </summary>
    private void Handle(RenameComponentName c)
        => GetOwnerPluginUrn(c.ComponentUId)
        .Bind
        (
            pluginUrn =>
                Prelude.Some()
                .Tap(_ => RemoveOwnerName(c.ComponentUId))
                .Where(_ => !string.IsNullOrWhiteSpace(c.NewName))
                .Tap(_ =>
                    _ownerByName[new OwnerName(c.NewName, c.ComponentUId)] = pluginUrn)
        );

    private void Handle(ResetComponentNames _) => _ownerByName.Clear();

    /// <summary>
    /// True only when a different plugin holds the name. If plugin A owns "Pump1", asking "pump1"
    /// from plugin B gives true, and from A gives false.
    /// </summary>
    private bool Handle(ContainsComponentName msg)
        => !string.IsNullOrWhiteSpace(msg.Name)
        && _ownerByName.Any
            (kv =>
                IsSameName(kv.Key.Name, msg.Name)
                && kv.Value != msg.PluginUrn);

    /// <summary>
    /// Blank names are always available. Entries from the asking plugin or the asking component
    /// never count as conflicts.
    /// </summary>
    private bool Handle(IsComponentNameAvailable msg)
        => string.IsNullOrWhiteSpace(msg.Name)
        || !_ownerByName.Any
            (kv =>
                IsSameName(kv.Key.Name, msg.Name)
                && kv.Value != msg.PluginUrn
                && kv.Key.ComponentUId != msg.SelfComponentUId);

    private FList<string> Handle(GetComponentNames c)
        => _ownerByName
        .Select(kv => kv.Key.Name)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToFList();

    /// <summary>
    /// The keys are copied to a list first, because removing entries while enumerating the
    /// dictionary would throw.
    /// </summary>
    private void RemoveOwnerName(Guid componentUId)
        => _ownerByName
        .Where(kv => kv.Key.ComponentUId == componentUId)
        .Select(kv => kv.Key)
        .ToList()
        .ForEach(ownerName => _ownerByName.Remove(ownerName));

    /// <summary>
    /// When no entry exists, FirstOrDefault yields a default pair with an empty id, which the
    /// filter turns into None.
    /// </summary>
    private Option<Urn> GetOwnerPluginUrn(Guid componentUId)
        => Prelude.Some
            (
                _ownerByName
                .FirstOrDefault(kv => kv.Key.ComponentUId == componentUId)
            )
            .Where(kv => kv.Key.ComponentUId != Guid.Empty)
            .Map(kv => kv.Value);

    private static bool IsSameName(string name, string other)
        => string.Equals(name, other, StringComparison.OrdinalIgnoreCase);

    internal readonly record struct OwnerName(string Name, Guid ComponentUId)
    {
        public string Name { get; init; } = Name;
        public Guid ComponentUId { get; init; } = ComponentUId;
    }
}

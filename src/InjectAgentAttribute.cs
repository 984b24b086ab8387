/*
 * Ninject constraint that accepts a binding only when the binding's metadata, stored under this
 * attribute type's full name, equals the given agent type.
 */
using Ninject;
using Ninject.Activation;
using Ninject.Planning.Bindings;

namespace PluginsBridge.Application;

public class InjectAgentAttribute : ConstraintAttribute
{
    public InjectAgentAttribute(InjectingAgentType agentType)
    {
        _agentType = agentType;
    }

    public override bool Matches(IBindingMetadata metadata)
    {
        // A binding with no such metadata entry never matches.
        return !metadata.Has(GetType().FullName!)
            ? false
            : metadata.Get<InjectingAgentType>(GetType().FullName!) == _agentType;
    }

    private InjectingAgentType _agentType;
}

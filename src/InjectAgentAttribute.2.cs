using Ninject;
using Ninject.Planning.Bindings;

namespace PluginsBridge.Application
{
	public class InjectAgentAttribute : ConstraintAttribute
	{
		private InjectingAgentType _agentType;
		public InjectAgentAttribute(InjectingAgentType agentType)
		{
			_agentType = agentType;
		}

		public override bool Matches(IBindingMetadata metadata)
		{
			// A binding matches only if its metadata has a key named after this attribute's full
			// type name and that value equals the requested agent type; untagged bindings never
			// match.
			return metadata.Has(GetType().FullName)
				   && metadata.Get<InjectingAgentType>(GetType().FullName) == _agentType;
		}
	}
}

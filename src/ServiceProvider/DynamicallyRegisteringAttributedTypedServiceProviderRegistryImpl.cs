/*
 * Abstract registry whose construction starts the inherited attribute-driven registration step.
 */
using System;

namespace Common.ServiceProvider
{
	public abstract class DynamicallyRegisteringAttributedTypedServiceProviderRegistryImpl <LOAD_ATTR_TYPE, ATTR_TYPE, KEY> : AttributedTypedServiceProviderRegistryImpl <LOAD_ATTR_TYPE, ATTR_TYPE, KEY>
        where LOAD_ATTR_TYPE : Attribute
        where ATTR_TYPE : Attribute
	{
		protected DynamicallyRegisteringAttributedTypedServiceProviderRegistryImpl()
		{
			// This runs before any derived constructor body, so fields those bodies assign still
			// hold their defaults during this call.
			DynamicallyRegisterInstancesFromAttributes();
		}
    }
}

using System;
using Common.Attributes;
using Common.Utility;

namespace Common.ServiceProvider
{
	/// <summary>Manages the association between two object types</summary>
	/// <remarks>
	/// <para>The TypeHandlerRegistry allows the creation of a singleton object that serves as a central
	/// registry for the mapping of a main entity type to an object that is used to handle behavior
	/// on such types. This pattern works extremely well for scenarios where behavior is segregated
	/// from data. For example, consider a simple :::database: table definition object, and an object
	/// that manages all of the queries and updates against that table. In this scenario, given
	/// a definition to the table, the :::database: manager object can be retrieved. In effect,
	/// the type handler registry lets us construct a registration between the table object type
	/// and a database access instance.</para>
	/// <para>You instantiate a TypeHandlerRegistry derived object once somewhere in your application
	/// logic to create a singleton type object that serves as the registry holding type-to-instance
	/// mappings. From that point on, you call <tt>SetInstanceForType()</tt> when you need to perform
	/// the registration of an instance to a type, and <tt>GetInstanceForType()</tt> when you need
	/// to retrieve the instance mapped to the type.</para>
	/// <para>The TypeHandlerRegistry is a specialization of the AttributedTypedServiceProviderRegistryImpl.
	/// The attribute used to load and type-to-instance mappings is HandlerToTypeMappingAttribute.</para>
	/// </remarks>
	/// <example>
	/// Here's an example of a definition object being registered to an instance that will handle behavior
	/// on entities defined by the definition:
	/// <code>public MyDBer : TypeHandlerRegistry
	/// {
	/// }
	///
	/// public class Entity
	/// {
	/// }
	///
	/// public class EntityDBer
	/// {
	/// }
	///
	/// public class Program
	/// {
	///    public static void Main(string[] args)
	///    {
	///      MyDBer dber = new MyDBer();
	///
	///      EntityDBer eDBer = new EntityDBer();
	///
	///      dber.SetInstanceForType(typeof(Entity), eDBer);
	///
	///      EntityDBer eDBer2 = (EntityDBer) dber.GetInstanceForType(typeof(Entity));
	///
	///      System.Diagnostics.Debug.Assert(eDBer == eDBer2);
	///    }
	///}</code>
	/// </example>
	/// <seealso cref="Common.ServiceProvider.AttributedTypedServiceProviderRegistryImpl"/>
	public abstract class TypeHandlerRegistry<RT> : DynamicallyRegisteringAttributedTypedServiceProviderRegistryImpl<HandlerToTypeMappingAttribute, HandlerToTypeMappingAttribute, Type>
		where RT : TypeHandlerRegistry<RT>
	{
		/// <summary>
		/// Holds whichever RT instance was constructed last; stays null until a derived registry is
		/// first constructed.
		/// </summary>
		static private RT sProviderManager = null;

		private bool mRecursiveSearch;

		/// <summary>Constructor</summary>
		protected TypeHandlerRegistry()
		{
            // Each new instance replaces the static one, so constructing a second registry
            // silently redirects GetInstance to it.
            sProviderManager = this as RT;
			mRecursiveSearch = true;
		}

		public static RT GetInstance()
		{
			return TypeHandlerRegistry<RT>.Providers;
		}

		public static RT Providers
		{
			get
			{
				return TypeHandlerRegistry<RT>.sProviderManager;
			}
		}

		/// <summary>
		/// The load attribute doubles as the provider attribute, so one
		/// HandlerToTypeMappingAttribute supplies both the key and the handler type.
		/// </summary>
		protected override HandlerToTypeMappingAttribute GetServiceProviderAttribute(
			HandlerToTypeMappingAttribute pLoadAttr,
			Type pType)
		{
			return pLoadAttr;
		}

		protected override Type GetAttributeInstanceKey(HandlerToTypeMappingAttribute pAttribute)
		{
			return pAttribute.MappedType;
		}

		protected override Type GetLoadAttributeTypeToConstruct(HandlerToTypeMappingAttribute pLoadAttribute)
		{
			return pLoadAttribute.HandlerType;
		}

		/// <summary>
		/// Never a singleton, so each mapping attribute gets its own constructed handler instance.
		/// </summary>
		protected override bool GetLoadAttributeIsSingleton(HandlerToTypeMappingAttribute pLoadAttribute)
		{
			return false;
		}

        public override T TryQueryProvider<T>(Type pKey)
        {
            return RecursiveProviderQuery<T>(pKey, new ParameterizedReturnDelegate<T, Type>(this.BaseTryQueryProvider<T>));
        }

        public override T QueryProvider<T>(Type pKey)
        {
            return RecursiveProviderQuery<T>(pKey, new ParameterizedReturnDelegate<T, Type>(this.BaseQueryProvider<T>));
        }

        private T BaseTryQueryProvider<T>(Type pKey) where T : class
        {
            return base.TryQueryProvider<T>(pKey);
        }

        private T BaseQueryProvider<T>(Type pKey) where T : class
        {
            return base.QueryProvider<T>(pKey);
        }

        /// <summary>
        /// Tries the exact type first, then each base class in turn, and returns the first non-null
        /// hit. For a key C deriving from B deriving from object, the lookup order is C, B, object.
        /// Interfaces are never searched.
        /// </summary>
        protected T RecursiveProviderQuery<T>(Type pKey, ParameterizedReturnDelegate<T, Type> pQueryDel)
        {
            T lReturn = pQueryDel(pKey);

            if (!mRecursiveSearch)
            {
                return lReturn;
            }

            Type lBaseType = null;

            // A null key is passed to the query once and never walked further.
            if (lReturn == null && pKey != null)
            {
                lBaseType = pKey.BaseType;
            }

            while (lReturn == null && lBaseType != null)
            {
                lReturn = pQueryDel(lBaseType);
                lBaseType = lBaseType.BaseType;
            }

            return lReturn;
        }
	}
}

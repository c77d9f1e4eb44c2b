/*
 * Keeps providers in a keyed map that starts in a cheap mode, where each map call only bumps an
 * access counter. It switches for good to full locking the first time a thread other than the
 * owning thread registers a provider. Register, query and enumerate all check which mode is active
 * before touching the map. The attributed subclass reads load attributes on every assembly, and on
 * assemblies loaded later, builds the named types by reflection and registers them under the key
 * from their provider attribute. The string-keyed class takes that key, the type and the singleton
 * flag from the two attributes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Common.Attributes;
using Common.Logging;

namespace Common.ServiceProvider
{
    /// Implementation for registering and querying service providers
    /// Typed version of the ServiceProviderRegistry
    public abstract class TypedServiceProviderRegistryImpl <KEY>
    {
        /// <summary>
        /// Factory for the instance to register; ConstructAndRegister calls it only when no
        /// provider is already stored under the type's key.
        /// </summary>
        public delegate T ConstructDelegate<T>() where T : class;

        protected TypedServiceProviderRegistryImpl()
        {
            // The constructing thread becomes the owning thread; only its registrations may use
            // the unlocked, counted path.
            mRunningThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
        
        /// <summary>
        /// Throws ServiceProviderRegistryException for a null key or a key already in use, and the
        /// existing entry is kept.
        /// </summary>
        public virtual void RegisterProvider<T>(KEY pKey, T pProvider) where T : class
        {
            bool lIsRunningOnMainThread = true;
            int lCurrentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            if (null == mRunningThreadId)
            {
                mRunningThreadId = lCurrentThreadId;
            }
            else
            {
                lIsRunningOnMainThread = mRunningThreadId == lCurrentThreadId;
            }

            // The switch happens once: the flag is raised with Interlocked, so readers on other
            // threads start taking the lock. The lock is then held until every unlocked access
            // still counted in mIsInMapAccess has finished, so locked writes never overlap it.
            if ((false == lIsRunningOnMainThread) && (0 == mIsLockingRequired))
            {
                System.Threading.Interlocked.Exchange(ref mIsLockingRequired, 1);
                lock (mProviderMapLock)
                {
                    while (0 != mIsInMapAccess)
                    {
                        // Polls with a short sleep between checks, because unlocked readers hold
                        // no lock that could be waited on.
                        Common.Threading.ApplicationWaiter.GetInstance().CurrentThreadSleep(1);
                    }
                }
            }
            // Nothing here clears the flag, so once it is set every later call goes through
            // mProviderMapLock.
            if (0 != mIsLockingRequired)
            {
                lock (mProviderMapLock)
                {
                    InsertIntoDictionary(pKey, pProvider);
                }
            }
            else
            {
                // The guard is built from an increment and a decrement of mIsInMapAccess, so the
                // counter marks an unlocked access in progress for the switching thread to wait
                // on.
                using (MapAccessGuard)
                {
                    InsertIntoDictionary(pKey, pProvider);
                }
            }
        }

        private void InsertIntoDictionary(KEY pKey, object pProvider)
        {
            if (null == pKey)
            {
                throw new ServiceProviderRegistryException("Provider of Type " + pProvider.GetType().AssemblyQualifiedName + " cannot be registered with " + (null == pKey ? "null" : "blank") + " name");
            }
            object lRegisteredProvider = null;
            // The duplicate check comes before the write, so the indexer assignment below acts
            // like Add and never replaces a provider.
            if (mProviderMap.TryGetValue(pKey, out lRegisteredProvider))
            {
                throw new ServiceProviderRegistryException("Provider with name " + pKey.ToString() + " is already registered as Type " + lRegisteredProvider.GetType().AssemblyQualifiedName);
            }
            mProviderMap[pKey] = pProvider;
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException from the dictionary indexer. A provider that
        /// is not a T yields null through the as cast, for example a string provider queried as
        /// ILog.
        /// </summary>
        public virtual T QueryProvider<T>(KEY pKey) where T : class
        {
            if (0 != mIsLockingRequired)
            {
                lock (mProviderMapLock)
                {
                    return mProviderMap[pKey] as T;
                }
            }
            using (MapAccessGuard)
            {
                return mProviderMap[pKey] as T;
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a provider of another type. The cast is done
        /// after the guarded section, since it only uses the local reference.
        /// </summary>
        public virtual T TryQueryProvider<T>(KEY pKey) where T : class
        {
            object lProvider = null;
            if (0 != mIsLockingRequired)
            {
                lock (mProviderMapLock)
                {
                    if (false == mProviderMap.TryGetValue(pKey, out lProvider))
                    {
                        return default(T);
                    }
                }
            }
            else
            {
                using (MapAccessGuard)
                {
                    if (false == mProviderMap.TryGetValue(pKey, out lProvider))
                    {
                        return default(T);
                    }
                }
            }
            return lProvider as T;
        }

        /// <summary>
        /// An untyped lookup through QueryProvider, so a missing key throws here too.
        /// </summary>
        public object this[KEY pKey]
        {
            get
            {
                return QueryProvider<object>(pKey);
            }
        }

        /// <summary>
        /// Copies the entries into a new list while the map is guarded, so callers iterate a
        /// snapshot. An entry whose value is not a VALUE still appears, paired with null.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<KEY, VALUE>> GetAllProviders<VALUE>() where VALUE : class
        {
            List<KeyValuePair<KEY, VALUE>> lProviders = new List<KeyValuePair<KEY, VALUE>>();
            if (0 != mIsLockingRequired)
            {
                lock (mProviderMapLock)
                {
                    foreach (KeyValuePair<KEY, object> lEntry in mProviderMap)
                    {
                        lProviders.Add(new KeyValuePair<KEY, VALUE>(lEntry.Key, lEntry.Value as VALUE));
                    }
                }
            }
            else
            {
                using (MapAccessGuard)
                {
                    foreach (KeyValuePair<KEY, object> lEntry in mProviderMap)
                    {
                        lProviders.Add(new KeyValuePair<KEY, VALUE>(lEntry.Key, lEntry.Value as VALUE));
                    }
                }
            }
            return lProviders;
        }

        /// <summary>
        /// Each read creates a new guard, which must be disposed through using so that the
        /// decrement runs. Locking that was switched on after the caller checked the flag but
        /// before the increment is seen here, and the access then takes the lock instead.
        /// </summary>
        private IDisposable MapAccessGuard
        {
            get
            {
                bool lLocked = false;
                return new Common.Utility.OperationScopeGuard(() =>
                {
                    System.Threading.Interlocked.Increment(ref mIsInMapAccess);
                    if (0 != mIsLockingRequired)
                    {
                        System.Threading.Interlocked.Decrement(ref mIsInMapAccess);
                        System.Threading.Monitor.Enter(mProviderMapLock);
                        lLocked = true;
                    }
                }, () =>
                {
                    if (lLocked) { System.Threading.Monitor.Exit(mProviderMapLock); }
                    else { System.Threading.Interlocked.Decrement(ref mIsInMapAccess); }
                });
            }
        }

        private Dictionary<KEY, object> mProviderMap = new Dictionary<KEY, object>();
        private object mProviderMapLock = new object();
        /// <summary>
        /// Kept as an int holding 0 or 1 so that it can be set with Interlocked.Exchange.
        /// </summary>
        private int mIsLockingRequired = 0;
        /// <summary>
        /// Number of unlocked map accesses currently running on the owning thread.
        /// </summary>
        private int mIsInMapAccess = 0;
        private int? mRunningThreadId = null;
    }

    /// Extension of TypedServiceProviderRegistryImpl that constructs default instances and registers
    /// service providers by querying the Assembly for Attributes
    public abstract class AttributedTypedServiceProviderRegistryImpl<LOAD_ATTR_TYPE, ATTR_TYPE, KEY> : TypedServiceProviderRegistryImpl<KEY>
        where LOAD_ATTR_TYPE : System.Attribute
        where ATTR_TYPE : System.Attribute
    {
        protected abstract KEY GetAttributeInstanceKey(ATTR_TYPE pAttribute);

        protected abstract Type GetLoadAttributeTypeToConstruct(LOAD_ATTR_TYPE pLoadAttribute);

        protected abstract bool GetLoadAttributeIsSingleton(LOAD_ATTR_TYPE pLoadAttribute);

        /// Generic method that constructs and register an instance the default 
        /// constructor
        public virtual T ConstructAndRegister<T>() where T : class
        {
            return ConstructAndRegister<T>(DefaultConstructDel<T>);
        }

        /// Generic method that constructs and register an instance contructed
        /// by the passed-in constructor delegate
        public virtual T ConstructAndRegister<T>(ConstructDelegate<T> pConstructDel) where T : class
        {
            T retVal = default(T);
            // Only attributes declared on T itself count, not those on its base classes.
            object[] attributes = typeof(T).GetCustomAttributes(typeof(ATTR_TYPE), false);

            if (attributes.Length > 0)
            {
                ATTR_TYPE attr = attributes[0] as ATTR_TYPE;
                KEY attrInstanceKey = GetAttributeInstanceKey(attr);
                retVal = TryQueryProvider<T>(attrInstanceKey);
                if (retVal != null)
                    return retVal;
                retVal = pConstructDel();
                RegisterProvider<T>(attrInstanceKey, retVal);
            }
            else
            {
                retVal = pConstructDel();
            }
            return retVal;
        }

        /// Private helper method that uses reflection to construct
        /// an instance of a type
        private static T DefaultConstructDel<T>() where T : class
        {
            // T must declare a parameterless instance constructor; GetConstructor returns null
            // when there is none.
            ConstructorInfo constructor = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[0], null);
            return constructor.Invoke(null) as T;
        }

        /// Registers singleton and other instances that specify the ConstructOnLoadAttribute.
        protected void DynamicallyRegisterInstancesFromAttributes()
        {
            // Subscribing before the scan means an assembly that loads while the scan is running
            // is still processed. Nothing removes the handler.
            AppDomain.CurrentDomain.AssemblyLoad += delegate(object sender, AssemblyLoadEventArgs args)
            {
                DynamicallyRegisterInstancesFromAttributesLoadEvent(args.LoadedAssembly);
            };

            // GetAssemblies returns the assemblies loaded at this moment; later ones arrive
            // through the handler above.
            System.Reflection.Assembly[] allLoadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (System.Reflection.Assembly assembly in allLoadedAssemblies)
            {
                DynamicallyRegisterInstancesFromAttributes(assembly);
            }
        }

        protected void DynamicallyRegisterInstancesFromAttributesLoadEvent(System.Reflection.Assembly pAssembly)
        {
            DynamicallyRegisterInstancesFromAttributes(pAssembly);
        }

        /// Registers singleton and other instances that specify the ConstructOnLoadAttribute.
        protected void DynamicallyRegisterInstancesFromAttributes(Assembly pAssembly)
        {
            // Each assembly-level load attribute names one type to build.
            Attribute[] constructOnLoadAttrs = Attribute.GetCustomAttributes(pAssembly, typeof(LOAD_ATTR_TYPE), true);
            foreach (Attribute attrTmp in constructOnLoadAttrs)
            {
                LOAD_ATTR_TYPE constructOnLoadAttr = (LOAD_ATTR_TYPE)attrTmp;
                System.Type type = GetLoadAttributeTypeToConstruct(constructOnLoadAttr);
                // Built once and handed to a constructor that takes the registry itself as its
                // only argument.
                object[] constructorParams = new object[] { this };
                object retVal = null;
                // For a singleton whose provider key is already registered, the stored instance is
                // kept and no new one is built.
                if (GetLoadAttributeIsSingleton(constructOnLoadAttr))
                {
                    ATTR_TYPE providerAttribute = GetServiceProviderAttribute(constructOnLoadAttr, type);
                    // With no provider attribute the key is default(KEY), which is null for string
                    // keys, and the lookup is skipped.
                    KEY instanceKey = null != providerAttribute ? GetAttributeInstanceKey(providerAttribute) : default(KEY);
                    if (null != providerAttribute && null != instanceKey)
                    {
                        retVal = TryQueryProvider<object>(instanceKey);
                    }
                }

                //If not already constructed, use reflection to construct an instance 
                //using one of the parameterized constructors. Test for supported parameterized
                //constructors first (i.e. the instance's constructor is delcared to takes
                //an instance as a parameter e.g. an ApplicationController instance), otherwise
                //try just the default constructor.
                if (null == retVal)
                {
                    // Tries the constructor that takes the registry first. MissingMethodException
                    // means no such constructor exists, so the parameterless one is tried next.
                    // Any other exception leaves the loop and stops the scan of this assembly.
                    try
                    {
                        retVal = type.InvokeMember(null, BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, constructorParams);
                        if (cLog.IsDebugEnabled)
                        {
                            cLog.DebugFormat("Dynamically constructed {0} instance using constructor with ApplicationController parameter", null, type.AssemblyQualifiedName);
                        }
                    }
                    catch (MissingMethodException)
                    {
                        retVal = null;
                    }

                    if (null == retVal)
                    {
                        // If the type has no parameterless constructor either,
                        // MissingMethodException propagates.
                        retVal = type.InvokeMember(null, BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, new object[] { });
                        if (cLog.IsDebugEnabled)
                        {
                            cLog.DebugFormat("Dynamically constructed {0} instance using default constructor", null, type.AssemblyQualifiedName);
                        }
                    }

                    // Only types that carry the provider attribute are registered; any other
                    // instance is built and not stored here.
                    if (null != retVal)
                    {
                        ATTR_TYPE serviceProviderAttribute = GetServiceProviderAttribute(constructOnLoadAttr, type);
                        if (null != serviceProviderAttribute)
                        {
                            KEY attrInstanceKey = GetAttributeInstanceKey(serviceProviderAttribute);
                            RegisterProvider<object>(attrInstanceKey, retVal);
                            if (cLog.IsDebugEnabled)
                            {
                                cLog.DebugFormat("Added {0} instance as \"{1}\" service provider", null, type.AssemblyQualifiedName, attrInstanceKey.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first provider attribute declared directly on the type, or null when there
        /// is none. This default ignores pLoadAttr, which overrides may use.
        /// </summary>
        protected virtual ATTR_TYPE GetServiceProviderAttribute(LOAD_ATTR_TYPE pLoadAttr, Type pType)
        {
            ATTR_TYPE[] serviceAttributes = AttributeHelper<ATTR_TYPE>.GetCustomAttributes(pType, false);
            return (serviceAttributes.Length > 0)
                ? serviceAttributes[0]
                : default(ATTR_TYPE);
        }

        /// <summary>
        /// Being static in a generic class, each closed type combination gets its own logger field.
        /// </summary>
        private static readonly ILog cLog = LogFactory.GetLogger(typeof(AttributedTypedServiceProviderRegistryImpl<LOAD_ATTR_TYPE, ATTR_TYPE, KEY>));
    }

    /// Default implementation for registering and querying service providers
    public abstract class ServiceProviderRegistryImpl : AttributedTypedServiceProviderRegistryImpl<ConstructOnLoadAttribute, ServiceProviderAttribute, string>
    {
        /// <summary>
        /// The key is the attribute's Name, so a null Name makes registration throw.
        /// </summary>
        protected override string GetAttributeInstanceKey(ServiceProviderAttribute pAttribute)
        {
            return pAttribute.Name;
        }

        protected override Type GetLoadAttributeTypeToConstruct(ConstructOnLoadAttribute pLoadAttribute)
        {
            return pLoadAttribute.Type;
        }

        protected override bool GetLoadAttributeIsSingleton(ConstructOnLoadAttribute pLoadAttribute)
        {
            return pLoadAttribute.Singleton;
        }
    }
}

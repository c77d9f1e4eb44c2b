using System;
using System.Collections;
using System.Reflection;
using System.Threading;

using Microsoft.Practices.EnterpriseLibrary.Configuration;

using Common.Threading;

namespace Common.Configuration
{
	/// <summary>
	/// Base class for configuration subsystem objects.
	/// Functionality provided is:
	///  - Thread safe access
	///  - Reader/writer lock mechanism
	///  - Add new configuration types by inheriting from this class
	///  - Load/store object to config storage
	/// </summary>
	public abstract class ConfigRootObject<T> where T : class
	{
		#region --------------------- PROTECTED methods ---------------------

		/// <summary>
		/// Derived classes must provide a key for storage.
		/// </summary>
		protected abstract string getConfigKey();
		#endregion

		#region --------------------- PUBLIC methods ------------------------
		/// <summary>
		/// Construct a ConfigRootObject.
		/// </summary>
		public ConfigRootObject()
		{
			this.mAccessLock = new ReaderWriterLock();

			// Each instance registers itself under its runtime type. A later instance of the same
			// type replaces the earlier one in the cache.
			using(new ReaderWriterLockGuard(ConfigRootObject<T>.mConfigCacheLock, ReaderWriterLockGuard.LockType.ForWriting))
			{
				ConfigRootObject<T>.mConfigCache[this.GetType()] = this;
			}
		}

		/// <summary>
		/// Access the private static field cConfigKey.
		/// </summary>
		protected static string getConfigKey_static()
		{
			// This reads a private static field named cConfigKey on T by reflection. If T has no
			// such field, lclFI is null and this throws NullReferenceException.
			FieldInfo lclFI = typeof(T).GetField(ConfigRootObject<T>.cConfigKeyFieldName, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
			return (string)lclFI.GetValue(null);
		}

		/// <summary>
		/// Called after the object is loaded or reloaded.
		/// </summary>
		protected virtual void OnLoaded()
		{
		}

		/// <summary>
		/// Lock the object for reading common variables.
		/// </summary>
		/// <returns></returns>
		public ReaderWriterLockGuard LockForReading()
		{
			return new ReaderWriterLockGuard(this.mAccessLock, ReaderWriterLockGuard.LockType.ForReading);
		}

		/// <summary>
		/// Lock the object for writing common variables.
		/// </summary>
		/// <returns></returns>
		public ReaderWriterLockGuard LockForWriting()
		{
			return new ReaderWriterLockGuard(this.mAccessLock, ReaderWriterLockGuard.LockType.ForWriting);
		}

		/// <summary>
		/// Write to the configuration.
		/// </summary>
		public void save()
		{
			// A read lock is enough because saving only reads the object's fields. It keeps out
			// concurrent writers but not other readers.
			using(this.LockForReading())
			{
				ConfigurationManager.getInstance().writeConfiguration(this.getConfigKey(), this);
			}
		}

		/// <summary>
		/// Load a configuration object.
		/// </summary>
		public static T load()
		{
			ConfigRootObject<T> lclConfigObj = null;

			using(new ReaderWriterLockGuard(mConfigCacheLock, ReaderWriterLockGuard.LockType.ForReading))
			{
				if(ConfigRootObject<T>.mConfigCache.ContainsKey(typeof(T)))
				{
					// The cache is keyed by type. An instance's runtime type must equal T for this
					// lookup to find it.
					lclConfigObj = (ConfigRootObject<T>)ConfigRootObject<T>.mConfigCache[typeof(T)];
				}
			}

			string lclKey;
			if(lclConfigObj != null)
			{
				lclKey = lclConfigObj.getConfigKey();
			}
			else
			{
				// No instance of T is cached yet, so the key comes from the static field instead
				// of the virtual method.
				lclKey = ConfigRootObject<T>.getConfigKey_static();
			}

			ConfigRootObject<T> realConfigObj = (ConfigRootObject<T>)ConfigurationManager.getInstance().getConfiguration(lclKey);

			// OnLoaded runs only when the configuration system returns a different object than the
			// cached one. When the same cached instance comes back, it is assumed to have been
			// loaded already.
			if(lclConfigObj != realConfigObj) // then the object was new'd, otherwise OnLoad would have been called.
			{
				realConfigObj.OnLoaded();
			}

			// If the loaded object is not a T, the "as" cast returns null instead of throwing.
			return realConfigObj as T;
		}

		/// <summary>
		/// Discard the cached version of the configuration and load a fresh one.
		/// </summary>
		public static T reload()
		{
			string lclKey = ConfigRootObject<T>.getConfigKey_static();
			// After the configuration system's cache is cleared, load builds a fresh object, which
			// then differs from the cached instance, so OnLoaded runs.
			ConfigurationManager.getInstance().clearSingletonSectionCache(lclKey);

			return ConfigRootObject<T>.load();
		}

		/// <summary>
		/// Cancel watch of the configuration
		/// </summary>
		/// <param name="pWatchCookie"></param>
		public static void unWatch(Object pWatchCookie)
		{
			ConfigurationManager.getInstance().unWatchConfiguration(pWatchCookie);
		}

		/// <summary>
		/// Watch for changes in the configuration object
		/// </summary>
		/// <param name="pWatcher">Thing to inform when an object changes</param>
		/// <returns>A key, to be used to remove the watch</returns>
		public static Object watch(IConfigurationChangedWatcher pWatcher)
		{
			string lclKey = ConfigRootObject<T>.getConfigKey_static();

			return ConfigurationManager.getInstance().watchConfiguration(lclKey, pWatcher);
		}
		#endregion

		/// <summary>
		/// Entries are added by constructors and never removed.
		/// </summary>
		static private Hashtable mConfigCache = new Hashtable();  // Object cache - holds Obj on first load only
		static private ReaderWriterLock mConfigCacheLock = new ReaderWriterLock();

		#region --------------------- PRIVATE fields --------------------------
		/// <summary>
		/// Each object has its own lock, so readers and writers of one configuration do not block
		/// others. mConfigCacheLock guards only the shared cache.
		/// </summary>
		private ReaderWriterLock mAccessLock;                                 // We have a lock inside the object so the locking can be on a fine grain level

		/// <summary>
		/// Name of the field that serves as the key in the configuration subsystem
		/// </summary>
		private const string cConfigKeyFieldName = "cConfigKey";
		#endregion
	}
}

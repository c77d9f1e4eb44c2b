using System;
using System.Collections;

using Microsoft.Practices.EnterpriseLibrary.Configuration;

namespace Common.Configuration
{
	/// <summary>
	/// Adapter class to the Configuration Application block provided with the Enterprise Library Starder version 3.1.
	/// 
	/// This class adds the functionality to:
	///	- Rather than a single watcher, this allows multiple watchers to be attached.
	/// </summary>
	public class ConfigurationManager
	{
		#region --------------------- PRIVATE fields --------------------------
		static private ConfigurationManager aConfigMgr = new ConfigurationManager();  // Singleton instance
		#endregion

		#region --------------------- PRIVATE methods -------------------------
		private ConfigurationManager()
		{
			// The singleton subscribes once to the static library event and passes each change on
			// to every matching watcher.
			Microsoft.Practices.EnterpriseLibrary.Configuration.ConfigurationManager.ConfigurationChanged += new ConfigurationChangedEventHandler(ConfigurationManager_ConfigurationChanged);
		}

		private void ConfigurationManager_ConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
		{
			// Watchers are called while the list is locked. A watcher that calls
			// watchConfiguration or unWatchConfiguration from another thread inside onChanged
			// would deadlock. A call on the same thread modifies the list during enumeration and
			// throws.
			lock(this.aWatchedKeyCol)
			{
				foreach(Pair lclPair in this.aWatchedKeyCol)
				{
					if(lclPair.aKey.Equals(e.SectionName))
					{
						// The cache is cleared once for every matching pair, so a key with several
						// watchers is cleared several times.
						this.clearSingletonSectionCache(lclPair.aKey);

						// A pair with a null watcher still clears the cache for its key.
						if(lclPair.aWatcher != null)
						{
							lclPair.aWatcher.onChanged(e.SectionName);
						}
					}
				}
			}
		}
		#endregion

		#region --------------------- PUBLIC methods --------------------------
		/// <summary>
		/// Get the singleton instance of this object.
		/// </summary>
		/// <returns></returns>
		static public ConfigurationManager getInstance()
		{
			return ConfigurationManager.aConfigMgr;
		}

		/// <summary>
		/// Load a configuration section based on key.
		/// </summary>
		/// <param name="pKey">Key of configuration storage</param>
		/// <returns>Configuration section</returns>
		public object getConfiguration(string pKey)
		{
			return Microsoft.Practices.EnterpriseLibrary.Configuration.ConfigurationManager.GetConfiguration(pKey);
		}

		/// <summary>
		/// Write a configuration section based on key.
		/// </summary>
		/// <param name="pKey">Key of configuration storage</param>
		/// <param name="pConfig">Passed in configuration object to write.  This object may or may not be the same one that is returned from a read</param>
		public void writeConfiguration(string pKey, object pConfig)
		{
			Microsoft.Practices.EnterpriseLibrary.Configuration.ConfigurationManager.WriteConfiguration(pKey, pConfig);
		}

		/// <summary>
		/// Clear the configuration object for the specified key.
		/// </summary>
		/// <param name="pKey">key used</param>
		public void clearSingletonSectionCache(string pKey)
		{
			Microsoft.Practices.EnterpriseLibrary.Configuration.ConfigurationManager.ClearSingletonSectionCache(pKey);
		}

		/// <summary>
		/// When a configuration changes, an IConfigurationChangedWatcher will be called.  Use this method to remove the
		/// watcher.
		/// </summary>
		/// <param name="pCookie">Unique key based on the key,watcher pair provided when a watch was created</param>
		public void unWatchConfiguration(Object pCookie)
		{
			// A null cookie is ignored, so callers can pass an unset cookie.
			if(pCookie == null)
			{
				return;
			}

			lock(this.aWatchedKeyCol)
			{
				// Remove compares by reference, and each watch returns its own Pair, so only that
				// one watch is removed. Unknown cookies are ignored.
				this.aWatchedKeyCol.Remove(pCookie);
			}
		}

		/// <summary>
		/// When a configuration changes, the IConfigurationChangedWatcher.onChanged method ios called.
		/// </summary>
		/// <param name="pKey">key that is used to ask for configuration </param>
		/// <param name="pWatcher">an object that implements IConfigurationChangedWatcher</param>
		/// <returns>Unique key based on the key,watcher pair provided </returns>
		public Object watchConfiguration(string pKey, IConfigurationChangedWatcher pWatcher)
		{
			Pair lclPair;

			lock(this.aWatchedKeyCol)
			{
				// A new Pair is created on every call, so watching the same key with the same
				// watcher twice gives two entries, two callbacks and two separate cookies.
				lclPair = new Pair(pKey, pWatcher);

				aWatchedKeyCol.Add(lclPair);
			}

			// The Pair itself is the cookie, so it must be kept to unwatch later.
			return lclPair;
		}
		#endregion

		#region ------------- PRIVATE Subclass ---------
		
		/// <summary>
		/// Class used exclusively by the watch system to map key to wathcer.
		/// i.e. You can have one key / multiple watchers
		///      You can have one watcher / multiple keys
		///      
		/// This pairing provides the mapping.
		/// </summary>
		private class Pair
		{
			#region --------------------- PRIVATE methods -------------------------
			public Pair()
			{
				this.aKey = "";
				this.aWatcher = null;
			}

			public Pair(string pKey, IConfigurationChangedWatcher pWatcher)
			{
				this.aKey = pKey;
				this.aWatcher = pWatcher;
			}
			#endregion

			#region --------------------- PRIVATE fields --------------------------
			public string aKey;
			public IConfigurationChangedWatcher aWatcher;
			#endregion
		}
		#endregion

		#region --------------------- PRIVATE fields --------------------------
		private ArrayList aWatchedKeyCol = new ArrayList();  // Watchers already created
		#endregion
	}
}

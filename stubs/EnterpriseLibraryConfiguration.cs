// Stand-in for the configuration block of the Enterprise Library
// (namespace Microsoft.Practices.EnterpriseLibrary.Configuration), which no package registry serves.
// It has only the members src/Configuration/ConfigurationManager.cs calls. Each section is kept as
// the file "<section name>.xml" in the application's base folder, written by XmlSerializer together
// with the name of its type; a section's object is cached until its cache is cleared or it is written.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Microsoft.Practices.EnterpriseLibrary.Configuration
{
	/// <summary>
	/// Called when a configuration section has been written.
	/// </summary>
	public delegate void ConfigurationChangedEventHandler(object sender, ConfigurationChangedEventArgs e);

	/// <summary>
	/// Names the configuration section that changed.
	/// </summary>
	public class ConfigurationChangedEventArgs : EventArgs
	{
		private string mSectionName;

		public ConfigurationChangedEventArgs(string pSectionName)
		{
			this.mSectionName = pSectionName;
		}

		/// <summary>
		/// Name of the section that changed.
		/// </summary>
		public string SectionName
		{
			get { return this.mSectionName; }
		}
	}

	/// <summary>
	/// Reads, caches and writes configuration sections.
	/// </summary>
	public static class ConfigurationManager
	{
		private const string cSectionElement = "configurationSection";
		private const string cTypeAttribute = "type";

		private static Dictionary<string, object> sSectionCache = new Dictionary<string, object>();  // Section name -> object read
		private static object sLock = new object();

		/// <summary>
		/// Raised after a section has been written.
		/// </summary>
		public static event ConfigurationChangedEventHandler ConfigurationChanged;

		/// <summary>
		/// Get a section's object: the cached one, else the one read from its file.
		/// </summary>
		public static object GetConfiguration(string pSectionName)
		{
			lock(sLock)
			{
				object lclConfig;
				if(sSectionCache.TryGetValue(pSectionName, out lclConfig))
				{
					return lclConfig;
				}

				string lclPath = GetSectionPath(pSectionName);
				if(!File.Exists(lclPath))
				{
					throw new ConfigurationErrorsException("Configuration section '" + pSectionName + "' has never been written.");
				}

				using(XmlReader lclReader = XmlReader.Create(lclPath))
				{
					lclReader.MoveToContent();
					Type lclType = Type.GetType(lclReader.GetAttribute(cTypeAttribute), true);
					lclReader.ReadStartElement(cSectionElement);
					lclReader.MoveToContent();
					lclConfig = new XmlSerializer(lclType).Deserialize(lclReader);
				}

				sSectionCache[pSectionName] = lclConfig;
				return lclConfig;
			}
		}

		/// <summary>
		/// Write a section's object to its file, drop its cached object and raise ConfigurationChanged.
		/// </summary>
		public static void WriteConfiguration(string pSectionName, object pConfig)
		{
			lock(sLock)
			{
				XmlWriterSettings lclSettings = new XmlWriterSettings();
				lclSettings.Indent = true;
				using(XmlWriter lclWriter = XmlWriter.Create(GetSectionPath(pSectionName), lclSettings))
				{
					lclWriter.WriteStartElement(cSectionElement);
					lclWriter.WriteAttributeString(cTypeAttribute, pConfig.GetType().AssemblyQualifiedName);
					new XmlSerializer(pConfig.GetType()).Serialize(lclWriter, pConfig);
					lclWriter.WriteEndElement();
				}

				sSectionCache.Remove(pSectionName);
			}

			ConfigurationChangedEventHandler lclHandler = ConfigurationChanged;
			if(lclHandler != null)
			{
				lclHandler(null, new ConfigurationChangedEventArgs(pSectionName));
			}
		}

		/// <summary>
		/// Drop a section's cached object, so the next GetConfiguration reads its file again.
		/// </summary>
		public static void ClearSingletonSectionCache(string pSectionName)
		{
			lock(sLock)
			{
				sSectionCache.Remove(pSectionName);
			}
		}

		private static string GetSectionPath(string pSectionName)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pSectionName + ".xml");
		}
	}
}

// Stand-in for the COMAdmin interop types of the COM+ admin catalog (COMAdmin.COMAdminCatalog),
// which only Windows has: one in-memory catalog per process, holding only what is saved into it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace COMAdmin
{
	/// <summary>
	/// The COM+ admin catalog.
	/// </summary>
	public interface COMAdminCatalog
	{
		object GetCollection(string pCollectionName);
		void ShutdownApplication(string pApplicationIdOrName);
		void CreateServiceForApplication(string pApplicationIdOrName, string pServiceName, string pStartType, string pErrorControl, string pDependencies, string pRunAs, string pPassword, bool pDesktopOk);
		void DeleteServiceForApplication(string pApplicationIdOrName);
	}

	/// <summary>
	/// A collection of catalog objects, read by Populate and written back by SaveChanges.
	/// </summary>
	public interface COMAdminCatalogCollection : IEnumerable
	{
		void Populate();
		void SaveChanges();
		object GetCollection(string pCollectionName, object pParentKey);
		object Add();
		void Remove(int pIndex);
	}

	/// <summary>
	/// An object of a catalog collection.
	/// </summary>
	public interface COMAdminCatalogObject
	{
		object get_Value(string pPropertyName);
		void set_Value(string pPropertyName, object pValue);
		object Key { get; }
		object Name { get; }
	}

	/// <summary>
	/// The catalog: every instance shares the one saved catalog of the process.
	/// </summary>
	public class COMAdminCatalogClass : COMAdminCatalog
	{
		// Saved objects' values by collection name and parent key; service names by application.
		private static readonly Dictionary<string, List<Dictionary<string, object>>> cCollections = new Dictionary<string, List<Dictionary<string, object>>>();
		private static readonly Dictionary<string, string> cServices = new Dictionary<string, string>();

		public object GetCollection(string pCollectionName)
		{
			return new CatalogCollection(pCollectionName, null);
		}

		public void ShutdownApplication(string pApplicationIdOrName)
		{
		}

		public void CreateServiceForApplication(string pApplicationIdOrName, string pServiceName, string pStartType, string pErrorControl, string pDependencies, string pRunAs, string pPassword, bool pDesktopOk)
		{
			lock (cServices)
			{
				cServices[pApplicationIdOrName] = pServiceName;
			}
		}

		public void DeleteServiceForApplication(string pApplicationIdOrName)
		{
			lock (cServices)
			{
				if (!cServices.Remove(pApplicationIdOrName))
				{
					throw new COMException("No service exists for application " + pApplicationIdOrName);
				}
			}
		}

		/// <summary>
		/// Copies of the saved objects' values of a collection.
		/// </summary>
		internal static List<Dictionary<string, object>> Load(string pCollectionId)
		{
			lock (cCollections)
			{
				List<Dictionary<string, object>> lclSaved;
				cCollections.TryGetValue(pCollectionId, out lclSaved);
				return (lclSaved ?? new List<Dictionary<string, object>>()).ConvertAll(pValues => new Dictionary<string, object>(pValues));
			}
		}

		/// <summary>
		/// Removes the objects of the given keys from a collection, then saves copies of the given
		/// objects' values in place of any saved object of the same key.
		/// </summary>
		internal static void Save(string pCollectionId, List<object> pRemovedKeys, List<Dictionary<string, object>> pChanged)
		{
			lock (cCollections)
			{
				List<Dictionary<string, object>> lclSaved;
				if (!cCollections.TryGetValue(pCollectionId, out lclSaved))
				{
					lclSaved = new List<Dictionary<string, object>>();
					cCollections[pCollectionId] = lclSaved;
				}
				lclSaved.RemoveAll(pValues => pRemovedKeys.Contains(pValues["ID"]));
				foreach (Dictionary<string, object> lclValues in pChanged)
				{
					lclSaved.RemoveAll(pValues => pValues["ID"].Equals(lclValues["ID"]));
					lclSaved.Add(new Dictionary<string, object>(lclValues));
				}
			}
		}
	}

	internal class CatalogCollection : COMAdminCatalogCollection
	{
		private readonly string mId;		// collection name and parent key
		private readonly List<CatalogObject> mObjects = new List<CatalogObject>();
		private readonly List<object> mRemovedKeys = new List<object>();

		public CatalogCollection(string pName, object pParentKey)
		{
			mId = pName + "|" + pParentKey;
		}

		public void Populate()
		{
			mObjects.Clear();
			mRemovedKeys.Clear();
			foreach (Dictionary<string, object> lclValues in COMAdminCatalogClass.Load(mId))
			{
				mObjects.Add(new CatalogObject(lclValues, false));
			}
		}

		public void SaveChanges()
		{
			List<CatalogObject> lclChanged = mObjects.FindAll(pObject => pObject.mChanged);
			COMAdminCatalogClass.Save(mId, mRemovedKeys, lclChanged.ConvertAll(pObject => pObject.mValues));
			lclChanged.ForEach(pObject => pObject.mChanged = false);
			mRemovedKeys.Clear();
		}

		public object GetCollection(string pCollectionName, object pParentKey)
		{
			return new CatalogCollection(pCollectionName, pParentKey);
		}

		public object Add()
		{
			Dictionary<string, object> lclValues = new Dictionary<string, object>();
			lclValues["ID"] = Guid.NewGuid().ToString("B").ToUpperInvariant();
			CatalogObject lclObject = new CatalogObject(lclValues, true);
			mObjects.Add(lclObject);
			return lclObject;
		}

		public void Remove(int pIndex)
		{
			mRemovedKeys.Add(mObjects[pIndex].Key);
			mObjects.RemoveAt(pIndex);
		}

		public IEnumerator GetEnumerator()
		{
			return mObjects.GetEnumerator();
		}
	}

	internal class CatalogObject : COMAdminCatalogObject
	{
		internal readonly Dictionary<string, object> mValues;
		internal bool mChanged;

		public CatalogObject(Dictionary<string, object> pValues, bool pChanged)
		{
			mValues = pValues;
			mChanged = pChanged;
		}

		public object get_Value(string pPropertyName)
		{
			object lclValue;
			mValues.TryGetValue(pPropertyName, out lclValue);
			return lclValue;
		}

		public void set_Value(string pPropertyName, object pValue)
		{
			mValues[pPropertyName] = pValue;
			mChanged = true;
		}

		public object Key
		{
			get { return mValues["ID"]; }
		}

		public object Name
		{
			get { return get_Value("Name"); }
		}
	}
}

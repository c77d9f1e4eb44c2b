using System;
using COMAdmin;

namespace Common.ComPlusUtil
{
	/// <summary>
	/// This class provides us with an easy interface to our ComPlus components and interfaces.
	/// </summary>
	public class ComPlusApplication
	{
		#region Private Data Members ..............................................
		private COMAdminCatalogObject mCatAppObj;						//Object pointer to the currnet application.
		private COMAdminCatalogCollection mCatAppCol;					//Collection Class to hold current iterated object.

		#endregion

		#region Public Properties .................................................
		/// <summary>
		/// Activation property for the COM+ application.
		/// </summary>
		public ActivationEnum Activation
		{
			get
			{
				object value = this.mCatAppObj.get_Value("Activation");

				// The catalog stores 0 for in-process and 1 for local activation, while
				// ActivationEnum uses 1 and 2, so the values are mapped here rather than cast.
				if	(value.Equals(0))
				{
					return	ActivationEnum.eInproc;
				}
				else
				{
					if	(value.Equals(1))
					{
						return ActivationEnum.eLocal;
					}
					else
					{
						// Any catalog value other than 0 or 1 reads back as eUndefined.
						return	ActivationEnum.eUndefined;
					}
				}
			}
			set
			{
				// eUndefined matches no case, so assigning it leaves the catalog value unchanged.
				switch	(value)
				{
				case	ActivationEnum.eInproc:
					// Changes stay pending in the owning collection until Update calls
					// SaveChanges.
					this.mCatAppObj.set_Value("Activation", 0);
					break;
				case	ActivationEnum.eLocal:
					this.mCatAppObj.set_Value("Activation", 1);
					break;
				}
			}
		}
		#endregion

		#region Public Methods ....................................................

		/// <summary>
		/// This constructor is private so that class methods have to
		/// be used to query for application data. 
		/// </summary>
		/// <param name="pCatAppObj">Object to setup.</param>
		/// <param name="pCatAppCol">Catalog Object.</param>
		private ComPlusApplication(COMAdminCatalogObject pCatAppObj, COMAdminCatalogCollection pCatAppCol)
		{
			this.mCatAppObj = pCatAppObj;
			// The collection is kept because changes to the object are only persisted by saving
			// the collection it came from.
			this.mCatAppCol = pCatAppCol;
		}

		/// <summary>
		/// This method iterates the catalog to find the specified (by ID) 
		/// COM+ application. This method returns a ComPlusApplication object
		/// for the specified application.
		/// </summary>
		/// <param name="pAppId">GUID for the Application item being searched for.</param>
		/// <returns>ComPlusApplication class definition.</returns>
		public static ComPlusApplication FindApplication(string pAppId)
		{
			// Create instances of the required dotnet clases.

			COMAdminCatalog lclCatalog = new COMAdminCatalogClass();					// Access to Com ADMIN catalog object 
			COMAdminCatalogCollection lclCatAppCol = null;								// Access to Catelog Collection Object
			
			// The Guid constructor throws FormatException if pAppId or an application key is not a
			// valid GUID string.
			lclCatAppCol = (COMAdminCatalogCollection) lclCatalog.GetCollection("Applications");
			lclCatAppCol.Populate();

			// Convert the incoming application id (string) to a GUID object This object is used
			// to compart GUIDs from some of the ComPlus items.
			Guid lclAppGuid = new Guid(pAppId);

			// Iterate the application collection to search for the specified id given by
			// pAppId application id paramter.
			
			foreach (COMAdminCatalogObject lclCatAppObj in lclCatAppCol)
			{
				string lclId = (string) lclCatAppObj.Key;
				// Keys are compared as Guid values, so differences in case or brace formatting
				// between the two strings do not matter.
				Guid lclTempGuid = new Guid(lclId);

				// If we find the specified application, return a new ComPlusApplication object.

				if	(lclTempGuid.Equals(lclAppGuid))
				{
					return	new ComPlusApplication(lclCatAppObj, lclCatAppCol);
				}

			}

			// application id NOT found. Return a NULL object 
			return null;
		}
		
		/// <summary>
		/// Update or save the modified data to the Application
		/// </summary>
		public void Update()
		{
			// This saves every pending change in the applications collection, not only the changes
			// to this application.
			this.mCatAppCol.SaveChanges();
		}

		#endregion

		// This enum describes all possible activation (client Invoke) values for a specific application.
		public enum ActivationEnum
		{
			/// <summary>
			/// These numbers are not the catalog's own Activation values; see the getter for the
			/// mapping.
			/// </summary>
			eUndefined = 0,
			eInproc = 1,
			eLocal = 2,
		};
	}
}

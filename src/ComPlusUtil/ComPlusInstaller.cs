using System;
using System.Reflection;
using System.ServiceProcess;
using System.Runtime.InteropServices;

using COMAdmin;

using Common.Logging;

namespace Common.ComPlusUtil
{
	/// <summary>
	/// This class is for installation purposes of a ComPlus Service Application
	/// </summary>
	public class ComPlusInstaller
	{
		#region Private Member Data and Static Class members......................
		private static readonly ILog cLog = LogFactory.GetLogger(typeof(ComPlusInstaller));
			
		#region Constants

		//	for	change	service	calls
		private	const	int	SC_MANAGER_ALL_ACCESS						=	983103;		// full access to servicew mgr database
		/// <summary>
		/// These are the Win32 access mask values for full service control manager and full service
		/// access.
		/// </summary>
		private	const	int	SERVICE_ALL_ACCESS							=	983551;		// full access to service object
		private	const	int	SERVICE_CONFIG_DESCRIPTION					=	0x00000001;
		private	const	int	SERVICE_CONFIG_FAILURE_ACTIONS				=	0x00000002;
		/// <summary>
		/// Passing this value for a service type, start type or error control field tells
		/// ChangeServiceConfig to keep the current setting.
		/// </summary>
		private	const	uint	SERVICE_NO_CHANGE = 0xffffffff;
		private	const	int	ERROR_ACCESS_DENIED							=	0x5;
		private	const	int	SERVICE_CHANGE_CONFIG = 0x00000002;

		/// <summary>
		/// Win32 error code returned when a service with the requested name is already installed.
		/// </summary>
		public	const	int	ERROR_SERVICE_EXISTS						=	1073;
		#endregion
			
		#region DLL Imports
		[DllImport("advapi32.dll",EntryPoint="OpenSCManager", SetLastError=true)] 
		private static extern IntPtr OpenSCManager(string lpMachineName,string lpDatabaseName, int dwDesiredAccess);
			
		[DllImport("advapi32.dll",EntryPoint="OpenService")] 
		private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

		[DllImport("advapi32.dll",EntryPoint="ChangeServiceConfig", SetLastError=true)] 
		 private static extern bool ChangeServiceConfig(
			 IntPtr hService, 
			 uint dwServiceType, 
			 uint dwStartType,
			 uint dwErrorControl, 
			 string lpBinaryPathName, 
			 string lpLoadOrderGroup, 
			 IntPtr	lpdwTagId,
			 string lpDependencies,      
			 string lpServiceStartName, 
			 string lpPassword,
			 string lpDisplayName
			 );
			
		[DllImport("advapi32.dll",EntryPoint="LockServiceDatabase", SetLastError=true)] 
		private	static	extern	IntPtr	LockServiceDatabase(IntPtr hSCManager);
						
		[DllImport("advapi32.dll",EntryPoint="CloseServiceHandle")] 
		private static extern	bool	CloseServiceHandle(IntPtr	hSCObject);

		[DllImport("advapi32.dll",EntryPoint="UnlockServiceDatabase")] 
		private static extern	bool	UnlockServiceDatabase(IntPtr	hSCManager);

		[DllImport("advapi32.dll", EntryPoint="ChangeServiceConfig2", SetLastError=true)]  
		public static extern bool ChangeServiceDescription(IntPtr hService, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref SERVICE_DESCRIPTION lpInfo);

		[DllImport("kernel32.dll",EntryPoint="GetLastError")] 
		static extern Int32 GetLastError();

		[DllImport("kernel32.dll",EntryPoint="CloseHandle")] 
		static extern	bool	CloseHandle(IntPtr	hndl);		
		#endregion

		#region Class Structures
		//	service	description - for change service desc	
		public	struct	SERVICE_DESCRIPTION {
			public	String	 lpDescription;
		}
		#endregion

		#endregion

		#region Public Methods ....................................................
		/// <summary>
		/// This constructor is private so that class methods have to be used to call the methods.
		/// </summary>
		ComPlusInstaller()
		{

		}

		/// <summary>
		/// This service deletes the ComPlus Service Application with the specified
		/// Id for us. It is a good idea to call this before installing new code on
		/// any server or admin machine since versioning doesn't work well with
		/// ComPlus except to cause all sorts of problems for you app deployment
		/// plan.
		/// </summary>
		/// <param name="pAppId">Application id string</param>
		public static void DeleteService(string pAppId)
		{
			try
			{
				//	create objects
				COMAdminCatalog catalog = new COMAdminCatalogClass();
				// Any failure is logged and swallowed, so callers proceed even when no service
				// existed to delete.
				catalog.DeleteServiceForApplication(pAppId);

			}
			catch(Exception exc)
			{
				cLog.Error("Exception in DeleteService()", exc);
			}
		}

		/// <summary>
		/// This method returns true/false if a COM+ application exists for
		/// specified application guid.
		/// </summary>
		/// <param name="pAppId">GUID of application.</param>
		/// <returns>True if application exists, false if it doesn't.</returns>
		public static bool ApplicationExists(string pAppId)
		{
			COMAdminCatalog lclCatalog = new COMAdminCatalogClass();
			COMAdminCatalogCollection lclApps = null;

			lclApps = (COMAdminCatalogCollection) lclCatalog.GetCollection("Applications");
			// The catalog is queried again on every call; nothing is cached between calls.
			lclApps.Populate();

			// Convert the incoming application id (string) to a GUID object This object is used
			// to compart GUIDs from some of the ComPlus items.
			Guid lclAppGuid = new Guid(pAppId);

			foreach (COMAdminCatalogObject lclCatAppObj in lclApps)
			{
				string lclId = (string) lclCatAppObj.Key;
				Guid lclTempGuid = new Guid(lclId);

				// If we find the specified application, report that it exists.

				if	(lclTempGuid.Equals(lclAppGuid))
				{
					return	true;
				}
			}
			return	false;
		}

		/// <summary>
		/// This is a general operations method - Not for public OOP use (ruins the OOP part).
		/// This method assigns the role and role description to the users that need
		/// access to our service.
		/// </summary>
		/// <param name="pCatCol">Catalog Collection object pointer.</param>
		/// <param name="pCatObj">Catalog Object pointer.</param>
		/// <param name="pRoleName">Role to be used.</param>
		/// <param name="pRoleDescription">Description for the ROLE we are assigning.</param>
		/// <param name="pUsersInRole">Array of string Users</param>
		public static void AssignRole(
			COMAdminCatalogCollection pCatCol,
			COMAdminCatalogObject pCatObj, 
			string pRoleName, 
			string pRoleDescription,
			string[] pUsersInRole)
		{
			// Get the users collection object.

			object lclUsersColObj = pCatCol.GetCollection("Roles", pCatObj.Key);

			if	(lclUsersColObj != null)
			{
				COMAdminCatalogCollection lclRoleCol = (COMAdminCatalogCollection) lclUsersColObj;
				lclRoleCol.Populate();

				// Before adding a new role remove any prior instances that match the
				// incoming role.
				int iRemove = 0;
				// iRemove tracks the position of the matching role so it can be removed by index.
				// Only the first match is removed, and the loop stops at once because the
				// collection has changed.
				foreach(COMAdminCatalogObject tmpRoleObj in lclRoleCol)
				{
					if(tmpRoleObj.Name.Equals(pRoleName))
					{
						lclRoleCol.Remove(iRemove);
						lclRoleCol.SaveChanges();
						break;
					}
					iRemove++;
				}

				// Add a role
				COMAdminCatalogObject lclRoleObj = (COMAdminCatalogObject)lclRoleCol.Add();

				// setup some role inforamtion
				lclRoleObj.set_Value("Name", pRoleName);
				lclRoleObj.set_Value("Description", pRoleDescription);

				// Save the modified data to the catalog collection.

				lclRoleCol.SaveChanges();

				// Get the users collection object.

				lclUsersColObj = lclRoleCol.GetCollection("UsersInRole", lclRoleObj.Key);
				
				// If possible create an intance of a good user.

				if	( lclUsersColObj != null)
				{
                    COMAdminCatalogCollection lclUsers = (COMAdminCatalogCollection)lclUsersColObj;
					lclUsers.Populate();

					// Add users to the Role collection

					foreach(string sUser in pUsersInRole)
					{
                        // Add a User to the role and Add some user info
                        COMAdminCatalogObject AddedObj = (COMAdminCatalogObject)lclUsers.Add();
                        AddedObj.set_Value("User", sUser);
					}
					
					// Save the modified data to the catalog collection.

					lclUsers.SaveChanges();
				}
			}
		}

		/// <summary>
		/// This method is here so that your services can be installed as services
		/// by means of the program itself.
		/// </summary>
		/// <param name="pAppId">Application id.</param>
		/// <param name="pServiceName">Service Name string.</param>
		/// <param name="pDisplayName">Display Name for service.</param>
		/// <param name="pDescription">Display Description  for service.</param>
		/// <param name="pExecutableAssembly">Assembly executable punt to assembly path.</param>
		/// <param name="pAccount">Userid das count.</param>
		/// <param name="pUserName">Username for user account.</param>
		/// <param name="pPassword">Password in plain text.</param>
		/// <param name="pLeaveRunningWhenIdle">Leave running forever?</param>
		/// <param name="pRoleName">Role we are using.</param>
		/// <param name="pRoleDescription">General description for role.</param>
		/// <param name="pUsersWithAccess">All users that are allowed to use this service.</param>
		public static void InstallAsService(
			string pAppId, 
			string pServiceName, 
			string pDisplayName, 
			string pDescription, 
			Assembly pExecutableAssembly, 
			ServiceAccount pAccount, 
			string pUserName, 
			string pPassword, 
			bool pLeaveRunningWhenIdle, 
			string pRoleName,
			string pRoleDescription,
			string[] pUsersWithAccess)
		{
			IntPtr hSCMan = IntPtr.Zero;
			IntPtr hSvc = IntPtr.Zero;
			IntPtr   hBuf = IntPtr.Zero;
			IntPtr hLock = IntPtr.Zero;

			try
			{
				//	If there is a service defined for this component, delete it first
				COMAdminCatalog lclCatalog = new COMAdminCatalogClass();
				// The application is shut down first so that its existing service can be deleted.
				// DeleteService ignores failures, so a missing service does not stop installation.
				lclCatalog.ShutdownApplication(pAppId);
				ComPlusInstaller.DeleteService(pAppId);

					// define which user account for new service
				string lclUserName = ".\\LocalSystem";
				// Any ServiceAccount value not listed keeps the ".\\LocalSystem" default. Only the
				// User case uses pUserName.
				switch (pAccount)
				{
					case ServiceAccount.LocalSystem:
						lclUserName = ".\\LocalSystem";
					break;

					case ServiceAccount.LocalService:
						lclUserName = "NT AUTHORITY\\LocalService";
					break;

					case ServiceAccount.NetworkService:
						lclUserName = "NT AUTHORITY\\NetworkService";
					break; 

					case ServiceAccount.User:
						lclUserName = pUserName;
					break;
				}
				
				COMAdminCatalogCollection lclApps = null;
				COMAdminCatalogObject lclAppObj = null;

				Guid lclAppGuid = new Guid(pAppId);
				lclApps = (COMAdminCatalogCollection) lclCatalog.GetCollection("Applications");
				lclApps.Populate();
				foreach (COMAdminCatalogObject tmpObj in lclApps)
				{
					string lclId = (string) tmpObj.Key;
					Guid lclTempGuid = new Guid(lclId);

					// If we find the specified application, keep its catalog object.

					if	(lclTempGuid.Equals(lclAppGuid))
					{
						// If no application matches, lclAppObj stays null and the RunForever and
						// role steps below are skipped without error.
						lclAppObj = tmpObj;
						break;
					}
				}
				//	construct a service for this component
				lclCatalog.CreateServiceForApplication( 
					pAppId,     // application id
					pServiceName, 
					"SERVICE_DEMAND_START", 
					"SERVICE_ERROR_NORMAL", 
					"", 
					lclUserName,
					pPassword,
					false);

				if	( pLeaveRunningWhenIdle && lclAppObj != null)
				{
					lclAppObj.set_Value("RunForever", true);
					// Saving the whole collection also saves any pending changes on other
					// applications.
					lclApps.SaveChanges();
				}

				// Here, assign the role and its users to the application

				if	(pRoleName != null &&
					pRoleName.Length > 0)
				{
					// lclApps is always assigned above, so this reload and the search below only
					// run if that earlier code changes.
					if	(lclApps == null)
					{
						lclApps = (COMAdminCatalogCollection) lclCatalog.GetCollection("Applications");
						lclApps.Populate();
					}

					if	(lclAppObj == null)
					{
						lclAppGuid = new Guid(pAppId);
						foreach (COMAdminCatalogObject tmpObj in lclApps)
						{
							string lclId = (string) tmpObj.Key;
							Guid lclTempGuid = new Guid(lclId);

							// If we find the specified application, keep its catalog object.

							if	(lclTempGuid.Equals(lclAppGuid))
							{
								lclAppObj = tmpObj;
								break;
							}
						}
					}

					if (lclApps != null && lclAppObj != null)
					{
						ComPlusInstaller.AssignRole(lclApps, lclAppObj, pRoleName, pRoleDescription, pUsersWithAccess);
					}
				}

				//	open our service manager
				hSCMan = OpenSCManager(null,null, SC_MANAGER_ALL_ACCESS);
					
				//	let everyone know that we can't be updated whilew  working
				if(hSCMan == IntPtr.Zero)
				{
					throw new System.Runtime.InteropServices.COMException(
						"Error calling OpenSCManager()",
						System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
				}

				// The service database stays locked until the finally block unlocks it, whether
				// the method succeeds or fails.
				hLock = LockServiceDatabase(hSCMan);
				if(hLock == IntPtr.Zero)
				{
					throw new System.Runtime.InteropServices.COMException(
						"Error calling LockServiceDatabase()",
						System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
				}
			
				// Only SERVICE_CHANGE_CONFIG access is requested, which is all the two
				// configuration calls below need.
				hSvc = OpenService(hSCMan, pServiceName, SERVICE_CHANGE_CONFIG);

					//	get new executable path
				string strPath;
				if(pExecutableAssembly == null)
				{
					// GetCallingAssembly is the assembly that called InstallAsService, so wrappers
					// in other assemblies change which path is registered.
					strPath = Assembly.GetCallingAssembly().Location;
				}
				else
				{
					strPath = pExecutableAssembly.Location;
				}

				//	set our args
				bool bResult = ComPlusInstaller.ChangeServiceConfig(
					hSvc, 
					SERVICE_NO_CHANGE,
					SERVICE_NO_CHANGE,
					SERVICE_NO_CHANGE,
					strPath, // pBinaryPathName,
					null, //pLoadOrderGroup,
					IntPtr.Zero, //pdwTagId,
					null, //pDependencies,
					null, //pwstrNames,
					null, //pPassword,
					pDisplayName 					// display name
					);
				if(!bResult)
				{
					throw new System.Runtime.InteropServices.COMException(
						"Error calling ChangeServiceConfig()",
						System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
				}

				//	now for the description
				ComPlusInstaller.SERVICE_DESCRIPTION lpService;
				lpService.lpDescription = pDescription;
				bResult = ComPlusInstaller.ChangeServiceDescription(
					hSvc, 
					ComPlusInstaller.SERVICE_CONFIG_DESCRIPTION, 
					ref lpService
					);
				if(!bResult)
				{
					throw new System.Runtime.InteropServices.COMException(
						"Error calling ChangeServiceDescription()",
						System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
				}
			}

			catch(Exception exc)
			{
				cLog.Error("Exception in InstallAsService()", exc);
				// The exception is logged and rethrown, so callers still see it. DeleteService, by
				// contrast, swallows its errors.
				throw;
			}
			finally
			{
				if(hSCMan != IntPtr.Zero)
				{
					// need to do this unlock in case SC manager has an exception so
					// service won't stay locked
					if(hLock != IntPtr.Zero)
					{
						// The lock is released before the manager handle it belongs to is closed.
						UnlockServiceDatabase(hLock);
						hLock = IntPtr.Zero;
					}

					CloseServiceHandle(hSCMan);
					hSCMan = IntPtr.Zero;
				}

				if(hSvc != IntPtr.Zero)
				{
					CloseServiceHandle(hSvc);
					hSvc = IntPtr.Zero;
				}

				if(hBuf != IntPtr.Zero)
				{
					// hBuf is never assigned, so this branch does not run.
					Marshal.FreeHGlobal(hBuf);
					hBuf = IntPtr.Zero;
				}
			}
		}
		#endregion
	}
}

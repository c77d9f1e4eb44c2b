/*
 * Tests ComPlusApplication and ComPlusInstaller against the COM+ admin catalog. Each test first
 * adds and saves its own application through the catalog, calls the code under test, and then
 * reads the catalog back with fresh Populate calls. It therefore checks only what was actually
 * saved. Keys are new GUIDs, so one test's applications, roles and services never match another's,
 * even though all of them share one process-wide catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using COMAdmin;
using Common.ComPlusUtil;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Common.Tests
{
	/// <summary>
	/// Test classes in one xUnit collection run one after another. These tests share the static
	/// catalog dictionaries and the service list, so they must not run in parallel.
	/// </summary>
	[Collection("ComPlus")]
	public class ComPlusTests
	{
		// Saved applications of the process-wide catalog, read afresh.
		private static COMAdminCatalogCollection Applications()
		{
			COMAdminCatalogCollection lclApps = (COMAdminCatalogCollection) new COMAdminCatalogClass().GetCollection("Applications");
			// A new collection is empty until Populate. Populate loads copies of the saved
			// objects, so edits made through the collection stay local until SaveChanges.
			lclApps.Populate();
			return lclApps;
		}

		private static COMAdminCatalogObject Find(COMAdminCatalogCollection pCol, string pKey)
		{
			// Single throws unless exactly one object has this key. Key compares by string value,
			// so pKey must use the stored spelling: braced, upper-case "B" GUID format.
			return pCol.Cast<COMAdminCatalogObject>().Single(pObj => pObj.Key.Equals(pKey));
		}

		// Adds and saves an application; gives its key.
		private static string AddApplication()
		{
			COMAdminCatalogCollection lclApps = Applications();
			COMAdminCatalogObject lclApp = (COMAdminCatalogObject) lclApps.Add();
			// A GUID in the name keeps names unique across tests and runs.
			lclApp.set_Value("Name", "App " + Guid.NewGuid());
			lclApps.SaveChanges();
			// Add set the key on creation, so it is already known before SaveChanges. It has the
			// form "{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}" in upper case.
			return (string) lclApp.Key;
		}

		private static COMAdminCatalogCollection Children(string pName, object pKey)
		{
			// Child collections are stored under "name|parentKey", for example "Roles|{...}". Only
			// objects saved under this application's key come back.
			COMAdminCatalogCollection lclCol = (COMAdminCatalogCollection) Applications().GetCollection(pName, pKey);
			lclCol.Populate();
			return lclCol;
		}

		[Fact]
		public void FindApplicationMatchesTheIdAsAGuid()
		{
			string lclId = AddApplication();

			// Another spelling of the same GUID finds it too.
			Assert.NotNull(ComPlusApplication.FindApplication(new Guid(lclId).ToString("D")));
			// A random key that was never saved must give null, not throw.
			Assert.Null(ComPlusApplication.FindApplication(Guid.NewGuid().ToString("B")));
		}

		[Theory]
		[InlineData(ComPlusApplication.ActivationEnum.eInproc)]
		[InlineData(ComPlusApplication.ActivationEnum.eLocal)]
		public void ActivationIsSavedByUpdateAndKeptOnUndefined(ComPlusApplication.ActivationEnum pActivation)
		{
			string lclId = AddApplication();
			ComPlusApplication lclApp = ComPlusApplication.FindApplication(lclId);
			lclApp.Activation = pActivation;
			lclApp.Update();
			Assert.Equal(pActivation, ComPlusApplication.FindApplication(lclId).Activation);

			// eUndefined must leave the saved activation alone. Running both theory cases shows
			// the kept value is the one set earlier and not some default.
			lclApp.Activation = ComPlusApplication.ActivationEnum.eUndefined;
			lclApp.Update();
			Assert.Equal(pActivation, ComPlusApplication.FindApplication(lclId).Activation);
		}

		[Fact]
		public void ApplicationExistsOnlyForASavedApplication()
		{
			Assert.True(ComPlusInstaller.ApplicationExists(AddApplication()));
			// A "D"-format random GUID that was never saved must report false.
			Assert.False(ComPlusInstaller.ApplicationExists(Guid.NewGuid().ToString()));
		}

		[Fact]
		public void AssignRoleReplacesTheRoleOfTheSameName()
		{
			string lclId = AddApplication();
			COMAdminCatalogCollection lclApps = Applications();
			COMAdminCatalogObject lclApp = Find(lclApps, lclId);
			ComPlusInstaller.AssignRole(lclApps, lclApp, "Readers", "old", new[] { "alice" });
			ComPlusInstaller.AssignRole(lclApps, lclApp, "Writers", "old", new[] { "bob" });

			// The second assignment of "Readers" must replace the first, not add a duplicate role.
			// "Writers" must be left untouched.
			ComPlusInstaller.AssignRole(lclApps, lclApp, "Readers", "new", new[] { "carol", "dave" });

			List<COMAdminCatalogObject> lclRoles = Children("Roles", lclId).Cast<COMAdminCatalogObject>().ToList();
			Assert.Equal(new[] { "Writers", "Readers" }, lclRoles.Select(pRole => pRole.Name));
			// The order assertion above makes index 1 the Readers role.
			Assert.Equal("new", lclRoles[1].get_Value("Description"));
			// Only the new users are listed, so "alice" from the first Readers assignment was not
			// carried over.
			Assert.Equal(new[] { "carol", "dave" },
				Children("UsersInRole", lclRoles[1].Key).Cast<COMAdminCatalogObject>().Select(pUser => pUser.get_Value("User")));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void InstallAsServiceCreatesTheServiceAndAssignsTheRole(bool pRunForever)
		{
			string lclId = AddApplication();

			ComPlusInstaller.InstallAsService(lclId, "Svc" + Guid.NewGuid().ToString("N"), "Display", "Description",
				null, ServiceAccount.LocalService, null, null, pRunForever, "Users", "may call", new[] { "alice" });

			// get_Value gives null for a property that was never set. So when pRunForever is
			// false, the install must not write RunForever at all.
			Assert.Equal(pRunForever ? (object) true : null, Find(Applications(), lclId).get_Value("RunForever"));
			COMAdminCatalogObject lclRole = Children("Roles", lclId).Cast<COMAdminCatalogObject>().Single();
			Assert.Equal("Users", lclRole.Name);
			Assert.Equal("alice", Children("UsersInRole", lclRole.Key).Cast<COMAdminCatalogObject>().Single().get_Value("User"));
			// The service exists: deleting it succeeds once.
			new COMAdminCatalogClass().DeleteServiceForApplication(lclId);
			// The catalog throws COMException when no service is registered for the application. A
			// second delete therefore fails, which proves the first one removed the service.
			Assert.ThrowsAny<Exception>(() => new COMAdminCatalogClass().DeleteServiceForApplication(lclId));
		}

		/// <summary>
		/// These Win32 service-manager calls are used only to hold the service database lock for
		/// the next test.
		/// </summary>
		[DllImport("advapi32.dll")]
		private static extern IntPtr OpenSCManager(string pMachineName, string pDatabaseName, int pDesiredAccess);

		[DllImport("advapi32.dll")]
		private static extern IntPtr LockServiceDatabase(IntPtr pManager);

		[DllImport("advapi32.dll")]
		private static extern bool UnlockServiceDatabase(IntPtr pLock);

		[Fact]
		public void InstallAsServiceFailsWhileTheServiceDatabaseIsLocked()
		{
			IntPtr lLock = LockServiceDatabase(OpenSCManager(null, null, 983103));
			// The lock is taken before InstallAsService runs and is held for all of it.
			try
			{
				// A COMException on Windows; Mono's GetHRForLastWin32Error throws NotImplementedException.
				Assert.ThrowsAny<Exception>(() => ComPlusInstaller.InstallAsService(AddApplication(),
					"Svc" + Guid.NewGuid().ToString("N"), "Display", "Description", null, ServiceAccount.LocalService,
					null, null, false, null, null, null));
			}
			finally
			{
				// Released in finally, so a failing assertion cannot leave the database locked for
				// later tests or processes.
				UnlockServiceDatabase(lLock);
			}
		}

		[Fact]
		public void DeleteServiceLogsAndSwallowsAMissingService()
		{
			// The appender is attached to ComPlusInstaller's own logger, so only that class's
			// events are captured.
			Hierarchy lclHierarchy = (Hierarchy) log4net.LogManager.GetRepository(typeof(ComPlusInstaller).Assembly);
			Logger lclLogger = (Logger) log4net.LogManager.GetLogger(typeof(ComPlusInstaller)).Logger;
			MemoryAppender lclAppender = new MemoryAppender();
			// log4net treats an unconfigured repository as disabled, and without this line no
			// event would reach the appender.
			lclHierarchy.Configured = true;
			lclLogger.AddAppender(lclAppender);
			try
			{
				ComPlusInstaller.DeleteService(Guid.NewGuid().ToString("B"));
			}
			finally
			{
				// Detached in finally, so the shared logger does not keep capturing events in
				// other tests.
				lclLogger.RemoveAppender(lclAppender);
			}

			// A fresh GUID has no service. The call must return normally and leave exactly one
			// logged event that carries the exception.
			Assert.NotNull(lclAppender.GetEvents().Single().ExceptionObject);
		}
	}
}

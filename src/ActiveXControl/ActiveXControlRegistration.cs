/*
 * Writes and removes the extra registry entries that mark a COM-registered Windows Forms control
 * class as an ActiveX control, under its CLSID key in HKEY_CLASSES_ROOT. Register adds Control,
 * MiscStatus, TypeLib and Version subkeys to a CLSID key that it opens rather than creates, so
 * that key has to exist already. Unregister deletes the whole CLSID key tree. Both check the type
 * first, then log any failure to the console and rethrow it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ActiveXControl
{
    public static class ActiveXControlRegistration
    {
        public static void Register(Type t)
        {
            try
            {
                if (t == null)
                {
                    throw new ArgumentNullException("t");
                }
                if (!typeof(Control).IsAssignableFrom(t))
                {
                    throw new ArgumentException(string.Format("Type {0} does not derive from {1}", t, typeof(Control)));
                }

                // The "B" format gives the braced GUID form that CLSID key names use.
                string subKeyName = @"CLSID\" + t.GUID.ToString("B");
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(subKeyName, true))
                {
                    // The Control subkey stays empty; its presence is the marker.
                    using (RegistryKey controlSubKey = key.CreateSubKey("Control")) { }
                    using (RegistryKey miscStatusSubKey = key.CreateSubKey("MiscStatus"))
                        miscStatusSubKey.SetValue("", "131473", RegistryValueKind.String);
                    using (RegistryKey typeLibSubKey = key.CreateSubKey("TypeLib"))
                    {
                        Guid typeLibId = Marshal.GetTypeLibGuidForAssembly(t.Assembly);
                        typeLibSubKey.SetValue("", typeLibId.ToString("B"), RegistryValueKind.String);
                    }
                    using (RegistryKey versionSubKey = key.CreateSubKey("Version"))
                    {
						int major, minor;
						Marshal.GetTypeLibVersionForAssembly(t.Assembly, out major, out minor);
						// For example, type library version 1 and 0 is stored as "1.0".
						versionSubKey.SetValue("", string.Format("{0}.{1}", major, minor));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"ActiveXControl Registration failed for type {0}: {1}", t, ex);
                // A bare throw keeps the original stack trace, so the caller still sees the real
                // failure after the console log.
                throw;
            }
        }

        public static void Unregister(Type t)
        {
            try
            {
                if (t == null)
                {
                    throw new ArgumentNullException("t");
                }
                if (!typeof(Control).IsAssignableFrom(t))
                {
                    throw new ArgumentException(string.Format("Type {0} does not derive from {1}", t, typeof(Control)));
                }

                string subKeyName = @"CLSID\" + t.GUID.ToString("B");
                // Removes the key together with every subkey Register wrote and any other values
                // under it.
                Registry.ClassesRoot.DeleteSubKeyTree(subKeyName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"ActiveXControl Unregister failed for type {0}: {1}", t, ex);
                throw;
            }
        }
    }
}

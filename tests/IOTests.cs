/*
 * Tests the Common.IO helpers and ActiveX control registration. It covers DesfireStream's files,
 * applications and permissions after a card type is set, PathExpander's relative path expansion,
 * StreamWrapper as a COM IStream over a .NET stream, and ActiveXControlRegistration's argument
 * checks and registry cleanup. The StreamWrapper test writes into unmanaged memory to see exactly
 * which bytes the COM count outputs touch. The last test creates a CLSID key under
 * HKEY_CLASSES_ROOT itself, so it needs write access to that hive.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ActiveXControl;
using Common.IO;
using Microsoft.Win32;
using Xunit;

namespace Common.Tests
{
    public class IOTests
    {
        [Fact]
        public void DesfireStreamReadsBackFilesAndTracksChangesAndPermissions()
        {
            var lStream = new DesfireStream();
            // After the card type is set, Length is 3 and no application IDs are listed yet; the
            // first file holds 1024 bytes and has ID 1.
            lStream.SetSmartCardType(DesfireCardType.Desfire4KCard);
            Assert.Equal(3, lStream.Length);
            Assert.Empty(lStream.GetAvailableDesfireAIDs());
            Assert.Equal(1024, lStream.GetFileSize(0));
            Assert.Equal(1, lStream.GetFileID(0));

            // Bytes written with the same two trailing arguments read back unchanged. After the
            // writes, two application numbers become available.
            lStream.Write(new byte[] { 1, 2, 3 }, 1, 0);
            var lBuffer = new byte[3];
            Assert.Equal(3, lStream.Read(lBuffer, 1, 0));
            Assert.Equal(new byte[] { 1, 2, 3 }, lBuffer);
            lStream.WriteDesfireFile(new byte[] { 9 }, 2, 0);
            Assert.Equal(new byte[] { 9 }, lStream.ReadDesfireFile(2, 0).Data);
            Assert.Equal(new[] { 16027378, 16027379 }, lStream.GetAvailableDesfireAIDs().Select(a => a.No));

            // WritePermission drops -1 and keeps 2, but an index of 3 throws
            // IndexOutOfRangeException.
            lStream.WritePermission(new[] { -1, 2 }, true);
            Assert.Equal(new[] { 2 }, lStream.GetPermission());
            Assert.Throws<IndexOutOfRangeException>(() => lStream.WritePermission(new[] { 3 }, true));
        }

        [Fact]
        public void DesfireBioscryptLayoutReplacesTheCardUntilTheTypeIsSetAgain()
        {
            var lStream = new DesfireStream();
            lStream.SetSmartCardType(DesfireCardType.Desfire8KCard);
            lStream.Write(new byte[] { 1 }, 0, 0);
            // The Bioscrypt layout replaces the card's layout with one application numbered 0x10,
            // holding one 64-byte file with ID 7, permission on entry 0 and no available AIDs.
            lStream.SetBioscryptApplications(0x10, 7, 64);
            Assert.Equal(1, lStream.Length);
            Assert.Equal(0x10, lStream.ReadDesfireApplication(0).No);
            Assert.Equal(7, lStream.GetFileID(0));
            Assert.Equal(64, lStream.ReadDesfireFile(0, 0).Data.Length);
            Assert.Equal(new[] { 0 }, lStream.GetPermission());
            Assert.Empty(lStream.GetAvailableDesfireAIDs());

            // Setting the card type again restores the three-entry layout and clears the
            // permissions.
            lStream.SetSmartCardType(DesfireCardType.Desfire8KCard);
            Assert.Equal(3, lStream.Length);
            Assert.Empty(lStream.GetPermission());
        }

        [Fact]
        public void PathExpanderReplacesOnlyALeadingDot()
        {
            // Only a leading dot is replaced by the base directory. Other relative paths pass
            // unchanged, and an empty path throws ArgumentNullException.
            Assert.Equal("/opt/prog/blah.bin", PathExpander.ExpandRelativePath("./blah.bin", "/opt/prog"));
            Assert.Equal("relative/blah.bin", PathExpander.ExpandRelativePath("relative/blah.bin", "/opt/prog"));
            Assert.Throws<ArgumentNullException>(() => PathExpander.ExpandRelativePath("", "/opt/prog"));
        }

        [Fact]
        public void StreamWrapperServesTheStreamThroughIStream()
        {
            var lInner = new MemoryStream();
            var lWrapper = new StreamWrapper(lInner);
            IStream lCom = lWrapper;
            // Sixteen bytes leave room for both a 32-bit count and the 64-bit position that Seek
            // writes.
            IntPtr lCount = Marshal.AllocHGlobal(16);
            try
            {
                // The byte counts are ULONGs: the four bytes after them must stay untouched.
                Marshal.WriteInt64(lCount, -1);
                // All eight bytes were set to -1 first, so any write to the upper four would show.
                lCom.Write(new byte[] { 1, 2, 3, 4, 5 }, 5, lCount);
                Assert.Equal(5, Marshal.ReadInt32(lCount));
                Assert.Equal(-1, Marshal.ReadInt32(lCount, 4));

                // Origin 0 is STREAM_SEEK_SET; the new position, 1, is written as a 64-bit value.
                lCom.Seek(1, 0, lCount);
                Assert.Equal(1L, Marshal.ReadInt64(lCount));

                Marshal.WriteInt64(lCount, -1);
                var lBuffer = new byte[8];
                // Reading 8 bytes from position 1 of a 5-byte stream yields 4 bytes, and the rest
                // of the buffer stays zero.
                lCom.Read(lBuffer, 8, lCount);
                Assert.Equal(4, Marshal.ReadInt32(lCount));
                Assert.Equal(-1, Marshal.ReadInt32(lCount, 4));
                Assert.Equal(new byte[] { 2, 3, 4, 5, 0, 0, 0, 0 }, lBuffer);

                // Origin 2 is STREAM_SEEK_END: 5 − 2 = 3, and the byte at position 3 is 4.
                // IntPtr.Zero is accepted when no count is wanted.
                lCom.Seek(-2, 2, IntPtr.Zero);
                lCom.Read(lBuffer, 8, IntPtr.Zero);
                Assert.Equal(4, lBuffer[0]);

                System.Runtime.InteropServices.ComTypes.STATSTG lStat;
                lCom.Stat(out lStat, 0);
                Assert.Equal(5L, lStat.cbSize);
            }
            finally { Marshal.FreeHGlobal(lCount); }

            // Disposing the wrapper must also dispose the inner stream, which makes CanRead false.
            lWrapper.Dispose();
            Assert.False(lInner.CanRead);
        }

        [Theory]
        [InlineData(true, null, typeof(ArgumentNullException))]
        [InlineData(true, typeof(string), typeof(ArgumentException))]
        [InlineData(false, null, typeof(ArgumentNullException))]
        [InlineData(false, typeof(string), typeof(ArgumentException))]
        public void ActiveXControlRegistrationRefusesTypesThatAreNotControls(bool pRegister, Type pType, Type pExpected)
        {
            // Register and Unregister both reject null with ArgumentNullException and a type that
            // is not a control, such as string, with ArgumentException.
            Action lCall = pRegister ? (Action)(() => ActiveXControlRegistration.Register(pType)) : () => ActiveXControlRegistration.Unregister(pType);
            Assert.Throws(pExpected, () => lCall());
        }

        [Fact]
        public void ActiveXControlUnregisterDeletesTheClsidKey()
        {
            // UserControl serves as a real control type; its GUID names the CLSID key that
            // Unregister removes.
            Type lControl = Type.GetType("System.Windows.Forms.UserControl, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);
            string lKey = @"CLSID\" + lControl.GUID.ToString("B");
            // The key with a Control subkey is created here so that Unregister has something to
            // delete.
            Registry.ClassesRoot.CreateSubKey(lKey + @"\Control").Close();

            ActiveXControlRegistration.Unregister(lControl);
            Assert.Null(Registry.ClassesRoot.OpenSubKey(lKey));
            // Once the key is gone, a second Unregister throws ArgumentException.
            Assert.Throws<ArgumentException>(() => ActiveXControlRegistration.Unregister(lControl));
        }
    }
}

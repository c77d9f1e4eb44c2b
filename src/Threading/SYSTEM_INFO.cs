namespace Common.Threading
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Win32 SYSTEM_INFO structure filled by Util.GetSystemInfo; wProcessorArchitecture and
    /// wReserved overlay the older dwOemId.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_INFO
    {
        public ushort wProcessorArchitecture;
        public ushort wReserved;
        public uint dwPageSize;
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        public UIntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;
    }
}

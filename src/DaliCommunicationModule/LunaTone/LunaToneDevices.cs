using System;
using System.Runtime.InteropServices;

namespace DaliCommunicationModule.LunaTone
{
    /// <summary>
    /// The list that the native Scan returns: the number of devices and a pointer to their entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceListInfo
    {
        public int NumberOfDevices;
        public IntPtr DeviceInfos;
    }

    /// <summary>
    /// One entry of the native device list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string SerialNumber;
    }
}

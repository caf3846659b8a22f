/*
 * Declares cdecl entry points of the native LunaTone wrapper library and turns its device scan
 * into a list of serial numbers. FindDeviceSerialNumbers calls Scan and hands the returned native
 * pointer to ParseDevices. ParseDevices reads a DeviceListInfo header from that pointer, then
 * walks its DeviceInfos array and copies each SerialNumber into a managed list. The native list is
 * passed to FreeFoundDevicesWin32 before ParseDevices returns or throws from its checks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DaliCommunicationModule.LunaTone;

// ReSharper disable once CheckNamespace
// ReSharper disable InconsistentNaming

internal static class LunaToneNative {
    internal const string IMPORT_LIBRARY = "LunaToneWrapperWin32.dll";

	[DllImport(IMPORT_LIBRARY, EntryPoint = "GetDLLVersionString", CallingConvention = CallingConvention.Cdecl)]
	internal static extern void GetDllVersionString(System.Text.StringBuilder stringReply);

	[DllImport(IMPORT_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
	internal static extern bool OpenDevice(string serialNumber);
		
	[DllImport(IMPORT_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
	internal static extern bool CloseDevice();

	[DllImport(IMPORT_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int SendData(uint command, uint data, ushort address, bool sendTwice);

	[DllImport(IMPORT_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SetBusPower(bool on);

	[DllImport(IMPORT_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void GetDeviceInformation(System.Text.StringBuilder deviceName, System.Text.StringBuilder manufacturer);

	[DllImport(IMPORT_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr Scan();

    [DllImport(IMPORT_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FreeFoundDevicesWin32(IntPtr properties);

    /// <summary>
    /// The pointer from Scan is passed to ParseDevices unchecked, and ParseDevices is responsible
    /// for releasing it.
    /// </summary>
    internal static List<string> FindDeviceSerialNumbers() {
        var pointer = Scan();
        return ParseDevices(pointer);
    }

    private static List<string> ParseDevices(IntPtr pointer) {
        var result = Marshal.PtrToStructure(pointer, typeof(DeviceListInfo));
        if (result == null) {
            FreeFoundDevicesWin32(pointer);
            throw new ContextMarshalException("Cannot parse data.");
        }

        var parsedResult = (DeviceListInfo) result;

        var size = parsedResult.NumberOfDevices;

        var next = parsedResult.DeviceInfos;

        var devices = new List<string>();

        // Reads NumberOfDevices consecutive records; a count of zero or less yields an empty list.
        for (var i = 0; i < size; i++) {
            var properties = Marshal.PtrToStructure(next, typeof(DeviceInfo));

            if (properties == null) {
                FreeFoundDevicesWin32(pointer);
                throw new ContextMarshalException("Cannot parse data.");
            }

            var deviceInfo = (DeviceInfo)properties;

            devices.Add(deviceInfo.SerialNumber);

            // Record i sits at DeviceInfos + i * SizeOf(DeviceInfo), so the managed struct layout
            // must match the native record's size.
            next = next + Marshal.SizeOf(typeof(DeviceInfo));
        }

        // The list is released only after every serial number has been copied into managed
        // strings.
        FreeFoundDevicesWin32(pointer);

        return devices;
    }
}

/*
 * Operations of the bus layer: listing and selecting interfaces and ports, connecting, sending
 * commands, reading and writing memory banks, scanning and commissioning, sniffing, power and
 * version queries. The four events carry log lines, sniffed frames, and discover and commissioning
 * progress. Transfers return CommunicationData, which holds the bytes and a CommunicationResult.
 */
using System;
using System.Collections.Generic;
using CommLayerInterface;

namespace DaliCommunicationModule
{
    /// <summary>
    /// The lower layer of the plug-in: bus access through the detected interface.
    /// </summary>
    public interface IDaliCommunicationModule
    {
        event EventHandler<LoggingEventArgs> OnLoggingEvent;
        event EventHandler<SniffingEventArgs> OnSniffingDataEvent;
        event EventHandler<DiscoverEventArgs> OnDiscoverEvent;
        event EventHandler<DiscoverEventArgs> OnCommissioningEvent;

        string SelectedInterface { get; set; }
        bool IsConnected { get; }
        bool SniffingAvailable { get; }
        bool PowerSwitchable { get; }

        void ShowSettingsWindow();
        Dictionary<string, string> GetAvailableInterfaces();
        Dictionary<string, string> GetAvailablePorts(string daliInterface);
        void Connect();
        void Disconnect();
        CommunicationData CommandSend(byte shortAddress, int cmdId, byte data);
        CommunicationData Read(byte shortAddress, ushort memoryBank, byte address, byte nrOfBytes);
        CommunicationData Write(byte shortAddress, ushort memoryBank, byte address, byte[] data);
        void ResetDtr();
        /// <summary>
        /// Reports only whether zero, one or several devices answered, as a NumberOfDevices value.
        /// customAddress defaults to 255 when omitted.
        /// </summary>
        NumberOfDevices ScanByRandomAddress(byte customAddress = 255);
        DiscoveredDevices ScanByShortAddress();
        byte? ScanSingleDeviceByShortAddress();
        byte? CommissionSingleDevice();
        List<byte> CommissionAllDevices();
        List<byte> CommissionUncommissionedDevices();
        List<byte> CommissionUncommissionedDevicesAndDevicesOnShortAddress(List<byte> shortAddresses);
        bool CompleteReset();
        Commands GetCommands();
        bool StartSniffing();
        void StopSniffing();
        void SwitchPowerSupply(bool on);
        string GetApplication();
        string GetApplicationUniqueId(int? id = null);
        string GetVersion();
        byte? GetHardwareVersion();
        void Blink(byte shortAddress);
        CommunicationData RemoveFromGroup(byte shortAddress, int groupNumber);
        CommunicationData AddToGroup(byte shortAddress, int groupNumber);
        void SetGlitchFilter(bool enabled);
        bool IsUsbInterfaceDetected();
    }
}

/*
 * Contracts for the parts that reach the bus hardware. CommLayerBase covers one interface's
 * connection, settings, sniffing, power and commissioning; CommandModule sends a DALI command by
 * id; MemoryBankModule reads and writes memory banks. Both modules return CommunicationData, which
 * holds the bytes plus a CommunicationResult. QueryDevice and SendCommand on the base layer return
 * the driver's DaliResults instead, and DaliResultHelper maps those to the same result type.
 */
using System;
using System.Collections.Generic;
using DraviRix.Dali;

namespace DaliCommunicationModule
{
    /// <summary>
    /// One bus interface handler. Detected marks the handler that serves the current selection.
    /// </summary>
    internal interface CommLayerBase
    {
        event EventHandler<LoggingEventArgs> Logged;
        event EventHandler<SniffingEventArgs> SniffingDataReceived;
        event EventHandler<DiscoverEventArgs> CommissioningProgress;

        bool Detected { get; }
        bool SnifferAvailable { get; }
        bool PowerSwitchable { get; }
        bool IsConnected { get; }
        string SelectedInterface { get; set; }

        void ShowSettingsWindow();
        Dictionary<string, string> GetKnownInterfaces();
        Dictionary<string, string> GetPorts(string selectedInterface);
        void ConnectToBus();
        void DisconnectBus();
        CommLayerInterface.Commands GetCommands();
        bool StartSniffing();
        void ResetSniffingState();
        void SetBusPower(bool on);
        void SetGlitchFilter(bool on);
        string GetApplicationName();
        string GetApplicationUniqueId(int? id = null);
        string GetVersion();
        byte? GetHardwareVersion();
        bool IsDeviceAvailable();
        /// <summary>
        /// The answer comes back through data, so callers pass a variable whose value the call may
        /// overwrite. The return value only tells how the exchange ended.
        /// </summary>
        DaliResults QueryDevice(byte shortAddress, IDaliObject cmd, ref byte data);
        DaliResults SendCommand(byte shortAddress, IDaliObject cmd, byte data);
        List<byte> CommissionOneDevice();
        List<byte> CommissionDevices(bool keepShortAddress, bool automatic);
    }

    /// <summary>
    /// Sends one DALI command by its command id.
    /// </summary>
    internal interface CommandModule
    {
        CommunicationData SendDaliCommand(byte shortAddress, int cmdId, byte data);
    }

    /// <summary>
    /// Reads and writes memory banks.
    /// </summary>
    internal interface MemoryBankModule
    {
        CommunicationData ReadMemoryBank(byte shortAddress, ushort memoryBank, byte address, byte nrOfBytes);
        CommunicationData WriteMemorybank(byte shortAddress, ushort memoryBank, byte address, byte[] data);
        void ResetDataTransferRegister();
    }
}

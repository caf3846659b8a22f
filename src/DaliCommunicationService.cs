/*
 * Gives one entry point for DALI bus work over a list of interface handlers, a command module, a
 * memory-bank module and a discovery module. Most hardware calls go to the first handler whose
 * Detected flag is set, while choosing an interface and disconnecting go to every handler.
 * Commands, memory-bank reads and writes, discovery and commissioning are passed straight to their
 * modules. Group membership and blinking are built on the command path. Logging, sniffing,
 * discover and commissioning events from the handlers and the discovery module are raised again
 * with this service as sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommLayerInterface;
using DaliCommunicationModule;

internal class DaliCommunicationService : IDaliCommunicationModule
{
    private const int MAX_LEVEL_COMMAND = 5;
    private const int MIN_LEVEL_COMMAND = 6;
    private const int QUERY_ACTUAL_LEVEL = 160;
    private const int DIRECT_ARC_POWER_CONTROL = -1;
    private const int ADD_TO_GROUP_0_CMD = 96;
    private const int REMOVE_FROM_GROUP_0_CMD = 112;
    private const byte BROADCAST_ADDRESS = 255;
    /// <summary>
    /// Handlers are kept in list order, and First(x =&gt; x.Detected) picks the active one, so the
    /// order decides which handler wins when more than one is detected.
    /// </summary>
    private readonly List<CommLayerBase> _daliIoHandlers;
    private readonly MemoryBankModule _mbModule;
    private readonly DaliDeviceDiscovery _discovery;
    private readonly CommandModule _command;
    /// <summary>
    /// Blink sets this before the thread starts, and BlinkLoop clears it after the level is
    /// restored. _stopBlinking asks a running loop to end after its current cycle.
    /// </summary>
    private bool _blinking;
    private bool _stopBlinking;
    private Thread _blinkThread;
    public event EventHandler<LoggingEventArgs> OnLoggingEvent;
    public event EventHandler<SniffingEventArgs> OnSniffingDataEvent;
    public event EventHandler<DiscoverEventArgs> OnDiscoverEvent;
    public event EventHandler<DiscoverEventArgs> OnCommissioningEvent;

    internal DaliCommunicationService(List<CommLayerBase> daliIoHandlers, CommandModule command, MemoryBankModule mbModule, DaliDeviceDiscovery discovery)
    {
        _daliIoHandlers = daliIoHandlers;
        _command = command;
        _mbModule = mbModule;
        _discovery = discovery;

        // Subscribing here makes the events fire from construction on, whether or not any handler
        // is detected yet.
        foreach (var daliIoHandler in _daliIoHandlers)
        {
            daliIoHandler.Logged += HandleLoggingEvent;
            daliIoHandler.SniffingDataReceived += HandleSniffingEvent;
        }
        _discovery.DiscoverFinished += HandleDiscoverEvent;
        _discovery.CommissioningFinished += HandleCommissioningEvent;
    }

    public string SelectedInterface
    {
        // Throws InvalidOperationException when no handler is detected. The same holds for every
        // member here that calls First(x => x.Detected).
        get { return _daliIoHandlers.First(x => x.Detected).SelectedInterface; }
        // The setter writes the value to every handler, detected or not, so all handlers hold the
        // same choice.
        set { _daliIoHandlers.ForEach(x => x.SelectedInterface = value); }
    }

    public bool IsConnected { get { return _daliIoHandlers.First(x => x.Detected).IsConnected; } }
    public bool SniffingAvailable { get { return _daliIoHandlers.First(x => x.Detected).SnifferAvailable; } }
    public bool PowerSwitchable { get { return _daliIoHandlers.First(x => x.Detected).PowerSwitchable; } }
    public void ShowSettingsWindow() { _daliIoHandlers.First(x => x.Detected).ShowSettingsWindow(); }
    public Dictionary<string, string> GetAvailableInterfaces()
    {
        var availableInterfaces = new Dictionary<string, string>();
        foreach (var daliIoHandler in _daliIoHandlers)
            availableInterfaces = availableInterfaces.Union(daliIoHandler.GetKnownInterfaces()).ToDictionary(k => k.Key, v => v.Value);
        return availableInterfaces;
    }

    /// <summary>
    /// Routes by interface name. When the name equals a resource string, the first handler of that
    /// dedicated type lists the ports; otherwise the first DaliCommunicator does. Neither branch
    /// checks Detected, and First throws if no handler of the chosen type is in the list.
    /// </summary>
    public Dictionary<string, string> GetAvailablePorts(string daliInterface) { return daliInterface.Equals(ResourceStrings.GetString(36468)) ? _daliIoHandlers.First(y => y is LunatoneDaliDevice).GetPorts(daliInterface) : _daliIoHandlers.First(y => y is DaliCommunicator).GetPorts(daliInterface); }
    public void Connect() { _daliIoHandlers.First(x => x.Detected).ConnectToBus(); }
    /// <summary>
    /// Disconnects every handler, not just the detected one.
    /// </summary>
    public void Disconnect() { _daliIoHandlers.ForEach(x => x.DisconnectBus()); }
    public CommunicationData CommandSend(byte shortAddress, int cmdId, byte data) { return _command.SendDaliCommand(shortAddress, cmdId, data); }
    public CommunicationData Read(byte shortAddress, ushort memoryBank, byte address, byte nrOfBytes) { return _mbModule.ReadMemoryBank(shortAddress, memoryBank, address, nrOfBytes); }
    public CommunicationData Write(byte shortAddress, ushort memoryBank, byte address, byte[] data) { return _mbModule.WriteMemorybank(shortAddress, memoryBank, address, data); }
    public void ResetDtr() { _mbModule.ResetDataTransferRegister(); }
    /// <summary>
    /// The address is passed unchanged to ProbeNumberOfDevices. When no address is given,
    /// BROADCAST_ADDRESS is used.
    /// </summary>
    public NumberOfDevices ScanByRandomAddress(byte customAddress = BROADCAST_ADDRESS)
    {
        return _discovery.ProbeNumberOfDevices(customAddress);
    }

    public DiscoveredDevices ScanByShortAddress() { return _discovery.DiscoverAllDevices(); }
    public byte? ScanSingleDeviceByShortAddress() { return _discovery.FindShortAddressOfDevice(); }
    public byte? CommissionSingleDevice()
    {
        return _discovery.CommissionSingleDevice();
    }

    public List<byte> CommissionAllDevices()
    {
        return _discovery.CommissionAllDevices();
    }

    public List<byte> CommissionUncommissionedDevices()
    {
        return _discovery.CommissionUncommissionedDevices();
    }

    public List<byte> CommissionUncommissionedDevicesAndDevicesOnShortAddress(List<byte> shortAddresses)
    {
        return _discovery.CommissionUncommissionedDevicesAndDevicesOnShortAddress(shortAddresses);
    }

    public bool CompleteReset()
    {
        return _discovery.CompleteReset();
    }

    public Commands GetCommands() { return _daliIoHandlers.First(x => x.Detected).GetCommands(); }
    public bool StartSniffing() { return _daliIoHandlers.First(x => x.Detected).StartSniffing(); }
    public void StopSniffing() { _daliIoHandlers.First(x => x.Detected).ResetSniffingState(); }
    /// <summary>
    /// Does nothing when not connected or when no interface is selected. Both checks call First, so
    /// this still throws when no handler is detected.
    /// </summary>
    public void SwitchPowerSupply(bool on) { if(IsConnected && SelectedInterface != null) _daliIoHandlers.First(x => x.Detected).SetBusPower(on); }
    public string GetApplication() { return _daliIoHandlers.First(x => x.Detected).GetApplicationName(); }
    public string GetApplicationUniqueId(int? id = null) { return _daliIoHandlers.First(x => x.Detected).GetApplicationUniqueId(id); }
    public string GetVersion() { return _daliIoHandlers.First(x => x.Detected).GetVersion(); }
    public byte? GetHardwareVersion() { return _daliIoHandlers.First(x => x.Detected).GetHardwareVersion(); }

    /// <summary>
    /// Only one blink loop runs at a time. A running loop is told to stop and joined before the new
    /// thread starts, so the earlier loop restores its own fixture's level first. The stop is seen
    /// only after a full on/off cycle, so this call can wait up to about one second. A loop counts
    /// as running from the call that starts it.
    /// </summary>
    public void Blink(byte shortAddress)
    {
        if (_blinking)
        {
            _stopBlinking = true;
            _blinkThread.Join();
        }
        _blinking = true;
        _stopBlinking = false;
        _blinkThread = new Thread(() => BlinkLoop(shortAddress));
        _blinkThread.Start();
    }

    public CommunicationData RemoveFromGroup(byte shortAddress, int groupNumber)
    {
        // Short addresses run 0 to 63, and the byte type already rules out negatives. Group
        // numbers run 0 to 15, one opcode for each of the 16 groups.
        if (shortAddress > 63)
            throw new ArgumentOutOfRangeException("shortAddress", DaliResources.DaliText4);
        if (groupNumber < 0 || groupNumber > 15)
            throw new ArgumentOutOfRangeException("groupNumber", DaliResources.DaliText3);

        //send remove command
        return CommandSend(shortAddress, GetRemoveFromGroupCommand(groupNumber), 0x00);
    }

    /// <summary>
    /// Validates the same ranges as RemoveFromGroup, then sends the add opcode with a zero data
    /// byte.
    /// </summary>
    public CommunicationData AddToGroup(byte shortAddress, int groupNumber)
    {
        if (shortAddress > 63)
            throw new ArgumentOutOfRangeException("shortAddress", DaliResources.DaliText4);
        if (groupNumber < 0 || groupNumber > 15)
            throw new ArgumentOutOfRangeException("groupNumber", DaliResources.DaliText3);

        //send add command
        return CommandSend(shortAddress, GetAddToGroupCommand(groupNumber), 0x00);
    }

    public void SetGlitchFilter(bool enabled)
    {
        _daliIoHandlers.First(x => x.Detected).SetGlitchFilter(enabled);
    }

    /// <summary>
    /// Returns true at the first handler that reports a device. Returns false for an empty list or
    /// when none does, and it ignores the Detected flag.
    /// </summary>
    public bool IsUsbInterfaceDetected()
    {
        foreach (var daliIoHandler in _daliIoHandlers)
            if (daliIoHandler.IsDeviceAvailable())
                return true;
        return false;
    }

    /// <summary>
    /// Offsets the group-0 opcode by the group number. For example, group 3 gives 96 + 3 = 99 to
    /// add, and 112 + 3 = 115 to remove.
    /// </summary>
    private static int GetAddToGroupCommand(int groupNumber) { return ADD_TO_GROUP_0_CMD + groupNumber; }
    private static int GetRemoveFromGroupCommand(int groupNumber) { return REMOVE_FROM_GROUP_0_CMD + groupNumber; }
    private void BlinkLoop(byte shortAddress)
    {
        // The reply's first data byte is saved as the fixture's current level, so it can be
        // restored after flashing.
        byte previousLevel = CommandSend(shortAddress, QUERY_ACTUAL_LEVEL, 0x00).Data[0];
        // Runs up to five cycles of 500 ms at max level then 500 ms at min level, about 5 seconds
        // in all. The stop flag is checked only after each full cycle.
        for (int i = 0; i < 5; i++)
        {
            CommandSend(shortAddress, MAX_LEVEL_COMMAND, 0x00);
            Thread.Sleep(500);
            CommandSend(shortAddress, MIN_LEVEL_COMMAND, 0x00);
            Thread.Sleep(500);
            if (_stopBlinking)
                break;
        }
        // Sends the saved level as the data byte with the DIRECT_ARC_POWER_CONTROL command id.
        // This happens whether the loop ran all five cycles or stopped early.
        CommandSend(shortAddress, DIRECT_ARC_POWER_CONTROL, previousLevel);
        // Cleared last, so a waiting Blink call sees the loop as finished only after the level is
        // restored.
        _blinking = false;
    }

    /// <summary>
    /// Returns quietly when there are no subscribers. Otherwise it raises the event with this
    /// service as sender, so listeners never see the discovery module itself.
    /// </summary>
    private void HandleDiscoverEvent(object sender, DiscoverEventArgs args)
    {
        if (OnDiscoverEvent == null)
            return;

        OnDiscoverEvent(this, args);
    }

    private void HandleCommissioningEvent(object sender, DiscoverEventArgs args)
    {
        if (OnCommissioningEvent == null)
            return;

        OnCommissioningEvent(this, args);
    }

    /// <summary>
    /// Forwards handler log messages. Every handler in the list is wired to this method, so
    /// messages from undetected handlers arrive too.
    /// </summary>
    private void HandleLoggingEvent(object sender, LoggingEventArgs e)
    {
        if (OnLoggingEvent == null)
            return;

        OnLoggingEvent(this, e);
    }

    /// <summary>
    /// Forwards sniffed bus data from any handler, using the same null check and sender swap as the
    /// other forwarders.
    /// </summary>
    private void HandleSniffingEvent(object sender, SniffingEventArgs e)
    {
        if (OnSniffingDataEvent == null)
            return;

        OnSniffingDataEvent(this, e);
    }

    /// <summary>
    /// Runs the blink loop on the calling thread against the broadcast address. It does not set
    /// _blinking or reset _stopBlinking first, yet BlinkLoop still clears _blinking when it
    /// finishes.
    /// </summary>
    private void BlinkBroadcast()
    {
        BlinkLoop(BROADCAST_ADDRESS);
    }
}

using CommLayerInterface;
using DaliCommunicationModule;
using NetworkLayout;
using System;
using System.Collections.Generic;
using System.Linq;
using Utility;
using Utility.Types;

/// <summary>
/// Dali Communication Module Class
/// </summary>
internal sealed partial class DaliCommLayer : ICommissioning, ICommunicationInterface, ICommHandler, IDisposable, ISniffer, ICommInitialization, IAddressing, IDaliDiscover, IDaliSettings, IGrouping, INodeProperties, IRevealing
{
    /// <summary>
    /// Runs one message against the bus backend, stores the outcome on the message, queues it for
    /// GetLastMessage and raises CommunicationFinished. Every message type is queued, including
    /// SetHardware.
    /// </summary>
    public void Send(CommunicationMessage message)
    {
        var convertBack = false;
        // SetHardware messages may carry no node, so the address is only read for the other types;
        // they use id 0.
        byte id = 0;
        if (message.Type != MessageType.SetHardware)
            id = ((DaliAddress)message.Node.Address).Address;

        var node = message.Node as DeviceNode;
        if (node != null && HasMemoryBankType(node))
        {
            // Remembers whether the second byte of the big-endian DC is set, so the converted
            // number is turned back after the transfer and the caller sees its own value again.
            if (Conversion.ToBigEndianByteArray(message.DC)[1] != 0)
                convertBack = true;
            // The backend expects the converted memory bank number, so the conversion has to
            // happen before any read or write below.
            message.DC = MemoryBankConverter.ConvertMemorybankNumber(message.DC, true, node.SupportsSubMemoryBanks);
        }

        CommunicationData cd;
        switch (message.Type)
        {
            case MessageType.Read:
                cd = _comm.Read(id, message.DC, message.Addr, message.NrOfBytes);
                message.Data = cd.Data;
                message.TimeStamp = DateTime.Now;
                break;
            case MessageType.Write:
                cd = _comm.Write(id, message.DC, message.Addr, message.Data);
                message.TimeStamp = DateTime.Now;
                break;
            case MessageType.SetHardware:
                ExecuteCommand(message);
                // A disconnected backend runs nothing, so the message keeps Undefined.
                cd = new CommunicationData { Result = _comm.IsConnected ? CommunicationResult.Success : CommunicationResult.Unimplemented };
                break;
            default:
                // A command without data still needs one argument byte, so a single zero byte is
                // used.
                var data = message.Data ?? new byte[1];
                cd = _comm.CommandSend(id, message.Cmd[0], data[0]);
                message.Data = cd.Data;
                message.TimeStamp = DateTime.Now;
                break;
        }
        // Backend results are mapped to message results. NoDataAvail becomes FrameError, and
        // anything unmapped becomes Undefined.
        switch (cd.Result)
        {
            case CommunicationResult.Success:
                message.Result = Result.Success;
                break;
            case CommunicationResult.NoDataAvail:
                message.Result = Result.FrameError;
                break;
            case CommunicationResult.Collision:
                message.Result = Result.FrameCollision;
                break;
            case CommunicationResult.Unimplemented:
            default:
                message.Result = Result.Undefined;
                break;
        }

        // The reverse conversion only runs when the forward one ran and the second DC byte was
        // non-zero. The queued message therefore carries the caller's numbering.
        if (convertBack)
            message.DC = MemoryBankConverter.ConvertMemorybankNumber(message.DC, false, message.Node.SupportsSubMemoryBanks);

        // The message is queued before listeners are raised, so a CommunicationFinished handler
        // can already dequeue it.
        EnqueueMessage(message);
        RaiseCommunicationFinished();
    }

    /// <summary>
    /// Triggers getting the Commands
    /// </summary>
    public Commands GetCommands()
    {
        return _comm.GetCommands();
    }

    /// <summary>
    /// Check if there is usb interface available
    /// </summary>
    public bool IsUsbInterfaceDetected()
    {
        return _comm.IsUsbInterfaceDetected();
    }

    /// <summary>
    /// Get all connected ports
    /// </summary>
    public ItemValue[] GetConnectedPorts()
    {
        // Ports come from two fixed places in the settings tree, item 0 (the USB interface) and
        // item 1 (the first serial-port interface) under the first value of the first group.
        // Changing the settings layout breaks these indices.
        var connectedPorts = new ItemValue[] { };
        //Get the Values Items of the DaliBus
        foreach (var port in Settings.Groups[0].Values[0].Items[0].Items[0].Items)
        {
            // A leaf entry is taken as the port itself. Otherwise the children of its first child
            // are the ports.
            if (port.Items == null)
                connectedPorts = connectedPorts.Concat(new[] { port }).ToArray();
            else
                connectedPorts = connectedPorts.Concat(port.Items[0].Items).ToArray();
        }

        //Get the interfaces factory
        foreach (var daliInterface in Settings.Groups[0].Values[0].Items[1].Items[0].Items)
        {
            //Check if interface has items (Ports) do not need to be checked. If it doesn't have, we can add it
            if (daliInterface.Items == null)
                connectedPorts = connectedPorts.Concat(new[] { daliInterface }).ToArray();
            else
                //Concat Serial-Ports also
                connectedPorts = connectedPorts.Concat(daliInterface.Items[0].Items).ToArray();
        }
        return connectedPorts;
    }

    /// <summary>
    /// Check if SelectedPort available
    /// </summary>
    public bool FindSelectedPort(string selectedPort, string selectedInterface)
    {
        // Only the direct children of both branches are compared with selectedPort by name. Ports
        // nested deeper and selectedInterface are not looked at.
        if (Settings.Groups[0].Values[0].Items[0].Items[0].Items.FirstOrDefault(i => i.Name == selectedPort) == null)
            return Settings.Groups[0].Values[0].Items[1].Items[0].Items.FirstOrDefault(i => i.Name == selectedPort) != null;
        return true;
    }

    /// <summary>
    /// Get first connected interface from the collection
    /// </summary>
    public ItemValue GetFirstConnectedInterface()
    {
        // Returns null on an empty list instead of letting First throw.
        if (!Settings.Groups[0].Values[0].Items.Any())
            return null;
        return Settings.Groups[0].Values[0].Items.First();
    }

    /// <summary>
    /// Get the first connected port where we hope there is a device
    /// </summary>
    public ItemValue GetPortOfFirstConnectedInterface()
    {
        var connectedports = GetConnectedPorts();
        if (connectedports.Any())
            return connectedports[0];
        return null;
    }

    public List<string> GetDeviceAddresses()
    {
        List<string> addresses = new List<string>();

        // Produces 80 names, A0 to A63 followed by G0 to G15, so index i of the list is short
        // address i for i below 64.
        addresses.AddRange(Enumerable.Range(0, MAX_CHANNELS).Select(i => "A" + i));
        addresses.AddRange(Enumerable.Range(0, NUMBER_OF_GROUPS).Select(i => "G" + i));

        return addresses;
    }

    /// <summary>
    /// Get the Application string 
    /// </summary>
    public string GetApplication()
    {
        // The backend is only queried while a DALI interface is selected. Otherwise the getters
        // return null.
        return IsDaliInterfaceSelected() ? _comm.GetApplication() : null;
    }

    /// <summary>
    /// Get the Application Unique Id
    /// </summary>
    public string GetApplicationUniqueId()
    {
        if (IsDaliInterfaceSelected())
            return _comm.GetApplicationUniqueId(null);
        return null;
    }

    /// <summary>
    /// Get the Version string
    /// </summary>
    public string GetVersion()
    {
        return IsDaliInterfaceSelected() ? _comm.GetVersion() : null;
    }

    /// <summary>
    /// Get the Hardware Version
    /// </summary>
    public byte? GetHardwareVersion()
    {
        return IsDaliInterfaceSelected() ? _comm.GetHardwareVersion() : (byte?)null;
    }

    /// <summary>
    /// Set a Flag for interrupting the Communication
    /// </summary>
    public void AbortCommunication(bool abort)
    {
        // The same flag serves communication and commissioning aborts. RaiseCommissioningResult
        // clears it again.
        _cancellationToken.IsCancellationRequested = abort;
    }

    /// <summary>
    /// Sets Flag for Commissioning abort
    /// </summary>
    public void AbortCommissioning()
    {
        _cancellationToken.IsCancellationRequested = true;
    }

    /// <summary>
    /// True if Abort of commissioning is supported
    /// </summary>
    /// <returns>true = AbortCommissioning is supported by this module</returns>
    public bool AbortCommissioningSupported()
    {
        return true;
    }

    /// <summary>
    /// Show the settings window of the backend
    /// </summary>
    public void ShowSettingsWindow()
    {
        this._comm.ShowSettingsWindow();
    }

    /// <summary>
    /// Connnects to the backend providing the dali communication
    /// </summary>
    public InterfaceConnectionStatus Connect()
    {
        _comm.Connect();

        RaiseConnectionChanged();

        // The status is read after Connect, so a failed connect reports Disconnected rather than
        // throwing here.
        return _comm.IsConnected ? InterfaceConnectionStatus.Connected : InterfaceConnectionStatus.Disconnected;
    }

    /// <summary>
    /// Disconnects the communication
    /// </summary>
    public bool Disconnect()
    {
        _comm.Disconnect();
        RaiseConnectionChanged();
        // Returns the state after disconnecting, so true means the link is still up.
        return _comm.IsConnected;
    }

    /// <summary>
    /// Returns the actual connection status
    /// </summary>
    public ConnectionStatus GetConnectionStatus()
    {
        return new ConnectionStatus(_comm.IsConnected ? InterfaceConnectionStatus.Connected : InterfaceConnectionStatus.Disconnected, GetApplication(), GetApplicationUniqueId());
    }

    /// <summary>
    /// Sniffes the Dali Bus
    /// </summary>
    public void StartSniffer()
    {
        if (SniffingAvailable)
            _comm.StartSniffing();
    }

    /// <summary>
    /// Stops Sniffing of the Bus
    /// </summary>
    public void StopSniffer()
    {
        _comm.StopSniffing();
    }

    /// <summary>
    /// Returns the last message in the MessageQueue
    /// </summary>
    /// <returns>last message in the MessageQueue</returns>
    public CommunicationMessage GetLastMessage()
    {
        var count = _messageQueue.Count;

        // An empty queue throws instead of returning null. Callers must only poll after
        // CommunicationFinished.
        if (count == 0)
            throw new IndexOutOfRangeException("No Message in the MessageQueue");

        return _messageQueue.Dequeue();
    }


    /// <summary>
    /// Initialize dali bus, hardware and start commissioning with setting addresses
    /// </summary>
    /// <param name="devices">List of addresses to initialize</param>
    /// <param name="node">Node, the first node in the tree should be of type bus</param>
    public void InitAndIdentifyDevices(Dictionary<byte, bool> devices, NetworkNode node)
    {
        // The order matters. Hardware is initialised first, then the node tree is filled with the
        // requested addresses and the first child is commissioned, and the scan-stopped event is
        // raised only after finalizing.
        InitializeCommunication(node, ReadWriteStatus.ReadWrite, true);
        PopulateNetwork(devices, node);
        CommissionNodes(node.Nodes.First());
        FinalizeCommunication(node);
        OnScanStopped();
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Create a communication setting with the given parameters.
    /// </summary>
    /// <returns>new communication setting</returns>
    public CommunicationSetting ChangeInterfaceAndPortInSettings(string interfaceStr, string port)
    {
        ItemValue choosenInterface = null;
        // The search keeps going through later values after a match. If the name appears in
        // several values, the last match wins.
        foreach (ItemValue value in Settings.Groups[0].Values)
        {
            ItemValue[] xmlItems = value.XmlItems;
            foreach (ItemValue item in xmlItems)
            {
                if (item.Name == interfaceStr)
                {
                    choosenInterface = item;
                    break;
                }
            }
        }
        CommunicationSetting newSetting = new CommunicationSetting();
        if (choosenInterface == null)
        {
            // An unknown interface returns the current Settings object itself, not a new setting.
            return Settings;
        }

        ItemValue portGroup = new ItemValue { Name = "Port", ItemType = SettingsType.List, Value = ResourceStrings.GetString(36324), ChosenValue = choosenInterface, Items = new[] { choosenInterface } };

        // A port is only preselected when the interface has exactly one child. With one port it is
        // chosen directly; with several, the one named port is chosen, and if none matches nothing
        // is chosen.
        if (choosenInterface.Items != null && choosenInterface.Items.Length == 1)
        {
            choosenInterface.ChosenValue = choosenInterface.Items[0];

            if (choosenInterface.ChosenValue.Items != null)
            {
                if (choosenInterface.ChosenValue.Items.Length == 1)
                    choosenInterface.ChosenValue.ChosenValue = choosenInterface.ChosenValue.Items[0];
                else if (choosenInterface.ChosenValue.Items.Length > 1)
                {
                    foreach (ItemValue item in choosenInterface.ChosenValue.Items)
                    {
                        if (item.Name == port)
                        {
                            choosenInterface.ChosenValue.ChosenValue = item;
                            break;
                        }
                    }
                }
            }
        }

        SettingsGroup newGroup = new SettingsGroup { Name = "DALI_PORT", Values = new[] { portGroup } };

        newSetting.Groups = new[] { newGroup };

        return newSetting;
    }

    private bool HasMemoryBankType(DeviceNode node)
    {
        return node.MemorybankType == MemorybankType.Busu;
    }

    private void EnqueueMessage(CommunicationMessage message)
    {
        _messageQueue.Enqueue(message);
    }

    private void RaiseCommissioningResult(List<byte> commissionedDevices, CommissioningStatus success)
    {
        var handler = CommissioningResult;
        if (handler != null)
            handler(this, new CommissioningResultEventArgs(commissionedDevices, success));
        // The abort flag is reset after the result is reported, so the next commissioning starts
        // uncancelled.
        _cancellationToken.IsCancellationRequested = false;
    }

    private void RaiseCommunicationFinished()
    {
        var handler = CommunicationFinished;
        if (handler != null)
            handler(this, new EventArgs());
    }

    private void RaiseConnectionChanged()
    {
        var handler = ConnectionChanged;
        if (handler != null)
            handler(this, new ConnectionEventArgs(GetConnectionStatus().InterfaceConnectionStatus));
    }

    private void ExecuteCommand(CommunicationMessage message)
    {
        // When the backend is disconnected only Undefined is set here, and Send keeps it.
        if (!_comm.IsConnected)
        {
            message.Result = Result.Undefined;
            return;
        }

        var command = message.Cmd[0];
        // Command 0 switches the bus power supply, only if the backend reports it as switchable.
        // Command 1 sets the glitch filter, only on an interface whose name contains the resource
        // string. Other commands do nothing.
        if (command == 0)
        {
            if (_comm.PowerSwitchable)
                _comm.SwitchPowerSupply(Convert.ToBoolean(message.Data[0]));
        }
        else if (command == 1)
        {
            if (_comm.SelectedInterface != null && _comm.SelectedInterface.Contains(ResourceStrings.GetString(36282)))
                _comm.SetGlitchFilter(Convert.ToBoolean(message.Data[0]));
        }
    }

    private void OnLogMessage(object sender, LoggingEventArgs e)
    {
        if (LogReceived == null)
            return;
        var args = new LogEventArgs { Message = e.Message, TimeStamp = e.TimeStamp };
        LogReceived(this, args);
    }

    private void OnSniffingData(object sender, SniffingEventArgs e)
    {
        // Backend sniffing data is copied field by field into this layer's event type, so
        // subscribers do not depend on the backend's types.
        var args = new SniffingDataEventArgs
        {
            Data = e.Data,
            ErrorCode = e.ErrorCode,
            ErrorMessage = e.ErrorMessage,
            TimeStamp = e.TimeStamp,
            IsAnswer = e.IsAnswer,
            FrameTimeStamp = e.FrameTimeStamp,
            CommandId = e.CommandId,
            CommandName = e.CommandName,
            CommandType = e.CommandType,
            CommandAddress = e.CommandAddress
        };
        RaiseSniffingData(args);
    }

    private void OnCommissioningStatus(object sender, DiscoverEventArgs e)
    {
        var handler = commissioningStatusHandler;
        if (handler != null)
            handler(this, new DiscoverStatusEventArgs(e.StatusMessage, e.NumberOfDevicesFound));
    }
}

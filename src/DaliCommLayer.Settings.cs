/*
 * Builds and applies the interface-selection settings for the DALI communication layer, fills a
 * network node with discovered devices, reads device details during commissioning and raises
 * status events. BuildCommunicationSetting asks _comm for each interface and its ports and nests
 * them under one group holding one list value. ApplySelectedInterface reads the chosen entry back
 * from that same shape and writes a colon-joined string to _comm.SelectedInterface.
 * CommissionNodes walks the direct children of the node it is given and checks _cancellationToken
 * before, during and after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommLayerInterface;
using DaliCommunicationModule;
using DatabaseHandler;
using NetworkLayout;
using ResultEventArgs = Utility.EventArgs.ResultEventArgs;

/// <summary>
///     DALI communication layer - interface settings, network population and events
/// </summary>
internal sealed partial class DaliCommLayer : ICommissioning, ICommunicationInterface, ICommHandler, IDisposable,
    ISniffer, ICommInitialization, IAddressing, IDaliDiscover, IDaliSettings, IGrouping, INodeProperties, IRevealing
{
    /// <summary>
    /// Separator placed between the interface key and each port value in the string that
    /// ApplySelectedInterface builds.
    /// </summary>
    private const char ItemSplitter = ':';

    /// <summary>
    /// These accessors forward to private delegate fields, so the raising code reads those fields
    /// rather than the events.
    /// </summary>
    public event EventHandler<ResultEventArgs> AllAddressesReset
    {
        add { allAddressesResetHandler += value; }
        remove { allAddressesResetHandler -= value; }
    }

    public event EventHandler<ResultEventArgs> AddressReset
    {
        add { addressResetHandler += value; }
        remove { addressResetHandler -= value; }
    }

    public event EventHandler<ResultEventArgs> AddressSet
    {
        add { addressSetDone += value; }
        remove { addressSetDone -= value; }
    }

    /// <summary>
    /// </summary>
    /// <param name="args"></param>
    private void RaiseSniffingData(SniffingDataEventArgs args)
    {
        // Copying the delegate to a local means a handler removed between the null check and the
        // call cannot cause a null invocation.
        var handler = sniffingDataHandler;
        if (handler != null)
        {
            handler(this, args);
        }
    }

    /// <summary>
    ///     Get all settings
    /// </summary>
    /// <returns></returns>
    private CommunicationSetting BuildCommunicationSetting()
    {
        // Main settings 
        var setting = new CommunicationSetting();
        var interfaceItems = new List<ItemValue>();

        var availableInterfaces = _comm.GetAvailableInterfaces();
        foreach (var availableInterface in availableInterfaces)
        {
            // Each interface becomes one list option: Name holds the display text, Value holds the
            // dictionary key, and ChosenValue stays null until a choice is made.
            var selectedInterface = new ItemValue
            {
                ItemType = SettingsType.List,
                Name = availableInterface.Value,
                Value = availableInterface.Key,
                ChosenValue = null
            };

            // A single nested "Port settings" list holds this interface's ports; its array is
            // sized to the port count and filled in enumeration order through itemListIndex.
            var selecteInterfaceSetting = new ItemValue {ItemType = SettingsType.List, Name = "Port settings", Value = string.Empty};
            var availablePorts = _comm.GetAvailablePorts(availableInterface.Key);
            selecteInterfaceSetting.Items = new ItemValue[availablePorts.Count];
            var itemListIndex = 0;

            foreach (var availablePort in availablePorts)
            {
                var newObjValue = new ItemValue();
                newObjValue.Name = availablePort.Value;
                newObjValue.Value = availablePort.Key;

                // Only this copy of the name and value is stored in the array.
                var newObj2 = new ItemValue
                {
                    Name = newObjValue.Name,
                    Value = newObjValue.Value
                };
                selecteInterfaceSetting.Items[itemListIndex++] = newObj2;
            }

            selectedInterface.Items = new[] {selecteInterfaceSetting};

            interfaceItems.Add(selectedInterface);
        }

        //selected interface capability
        var selectedInterfaceValue = new ItemValue
                                         { ItemType = SettingsType.List,
                                         Name = "Selected interface",
                                         Value = "Selected interface",
                                         ChosenValue = null
                                         };
        // ApplySelectedInterface expects to find this list at Groups[0].Values[0].
        selectedInterfaceValue.Items = interfaceItems.ToArray();

        var settigSet = new SettingsGroup {Name = "Selected interface"};
        settigSet.Values = new[] { selectedInterfaceValue };
        setting.Groups = new[] { settigSet };

        return setting;
    }

    /// <summary>
    ///     Register settings
    /// </summary>
    /// <param name="settings"></param>
    private void ApplySelectedInterface(CommunicationSetting settings)
    {
        // With no groups there is nothing to apply, and the current selection is left unchanged.
        if (!settings.Groups.Any())
        {
            return;
        }

        var mainItemValue = settings.Groups[0].Values[0];

        // The chosen interface option is the one BuildCommunicationSetting created, so its Items
        // hold the "Port settings" list.
        var settingItems = mainItemValue.ChosenValue;
        if (settingItems == null)
        {
            // Having no chosen interface clears the selection on the communication object.
            _comm.SelectedInterface = null;
            return;
        }

        var portList = settingItems.Items;

        //checking for null incase something terrible happens
        if (portList == null)
        {
            // Unlike the case with no chosen interface, this return leaves the previous selection
            // in place.
            return;
        }

        // The result starts with the interface key and then gains one segment per item.
        var settingString = new StringBuilder(settingItems.Value);

        foreach (var setItem in portList)
        {
            var lItem = setItem;
            // List items add their chosen option's Value, or nothing if no option is chosen; any
            // other item type adds its own Value. For example, key "A" with a port list whose
            // chosen value is "P1" yields "A:P1".
            switch (lItem.ItemType)
            {
                case SettingsType.List:

                    if (lItem.ChosenValue != null)
                    {
                        settingString.Append(ItemSplitter + lItem.ChosenValue.Value);
                    }

                    // The continue skips the append below, so a list item is never added twice.
                    continue;
            }

            settingString.Append(ItemSplitter + lItem.Value);
        }
        _comm.SelectedInterface = settingString.ToString();
    }

    /// <summary>
    /// </summary>
    /// <param name="devices"></param>
    /// <param name="node"></param>
    private void PopulateNetwork(Dictionary<byte, bool> devices, NetworkNode node)
    {
        // Clearing first keeps repeated population from duplicating nodes or groups.
        node.ClearNodes();
        node.ClearGroups();

        // A single placeholder network node with legacy address 0 becomes the parent of every
        // device added below.
        var newNode = new NetworkNode(ProtocolType.DALI);
        newNode.Name = "noname";
        newNode.Address = new DaliAddress(DaliGroupType.Legacy, 0);
        node.AddNode(newNode);

        foreach (var value in devices)
        {
            // value.Key - short address of device, value.Value - whether the device is commissioned
            var newDeviceNode = new DeviceNode(ProtocolType.DALI);
            newDeviceNode.Address = new DaliAddress(value.Key);
            newDeviceNode.Name = "noname";
            newDeviceNode.NodeInfo = new DaliNodeInfo();
            newDeviceNode.IsCommissioned = value.Value;
            newNode.AddNode(newDeviceNode);
        }
    }

    /// <summary>
    /// </summary>
    /// <param name="node"></param>
    private void CommissionNodes(NetworkNode node)
    {
        // Cancellation is checked before starting, before each device and once at the end, and
        // OnScanStopped is called wherever it is seen.
        var abort = _cancellationToken.IsCancellationRequested;

        if (abort)
        {
            OnScanStopped();
            return;
        }

        foreach (var device in node.Nodes)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                OnScanStopped();
                return;
            }

            // Children that are not DeviceNode instances are skipped and not read.
            var deviceNode = device as DeviceNode;

            if (deviceNode == null)
            {
                continue;
            }

            // A new writer is created for each device over the shared database instance, and it
            // reads that device's details through _comm.
            var memoryDatabase = new MemoryBankWriter(MemoryBanksDatabaseHandler.Instance);
            memoryDatabase.ReadNodeDetails(deviceNode, _comm);
        }

        // This catches a cancellation requested during the last device read; without a
        // cancellation, no stop notification is raised here.
        if (_cancellationToken.IsCancellationRequested)
        {
            OnScanStopped();
        }
    }

    /// <summary>
    /// </summary>
    /// <param name="result"></param>
    private void RaiseCommInitializationDone(bool result)
    {
        var handler = commInitializationHandler;
        if (handler != null)
        {
            // The result flag is passed through, and the second argument is always false.
            handler(this, new StatusEventArgs(result, false));
        }
    }

    /// <summary>
    /// </summary>
    /// <param name="result"></param>
    private void RaiseCommFinalizationDone(bool result)
    {
        var handler = commFinalizationHandler;
        if (handler != null)
        {
            handler(this, new StatusEventArgs(result, false));
        }
    }

    /// <summary>
    /// Checks if is device lcp
    /// </summary>
    /// <param name="device"></param>
    /// <returns></returns>
    private bool IsLcpDevice(DeviceNode device)
    {
        // Membership is decided by matching the device's Name against _lcpDevices.
        return _lcpDevices.Contains(device.Name);
    }

    /// <summary>
    /// </summary>
    /// <returns></returns>
    private bool IsDaliInterfaceSelected()
    {
        // This returns true only when an interface string is set, the connection is open, and the
        // string contains either substring; Contains here is case-sensitive.
        return _comm.SelectedInterface != null && _comm.IsConnected &&
               (_comm.SelectedInterface.Contains("DaliBuster") || _comm.SelectedInterface.Contains("Virtual"));
    }
}

/*
 * Drives discovery and commissioning of DALI devices through one communication handler: it counts
 * devices per short address, probes with RANDOMISE and random-address queries, and assigns or
 * clears short addresses. Public entry points all lead into DiscoverDevices, ProbeNumberOfDevices
 * or CommissionShortAddresses, which use the private command helpers; RANDOMISE and RESET are each
 * followed by a fixed pause for the bus. Outcomes and branch choices are taken from ConstantTable
 * entries and DaliResults codes rather than literals. Scan progress is reported through
 * DiscoverFinished, and commissioning progress is relayed from the handler as
 * CommissioningFinished. The cancellation token is checked only between addresses of a scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using DaliCommunicationModule;
using DraviRix.Dali;
using Utility.Types;

/// <summary>
/// Scans the bus, probes device counts and commissions short addresses, always through the first
/// handler in the list whose Detected is set.
/// </summary>
internal class DaliDeviceDiscovery
{
    private const byte BROADCAST_ADDRESS = 255;

    private const byte NO_SHORT_ADDRESS = 255;

    private readonly List<CommLayerBase> _daliIoHandlers;

    private readonly MemoryBankModule _memoryBankModule;

    /// <summary>
    /// Stored at construction and read only inside the address loop of DiscoverDevices, so
    /// commissioning and probing cannot be cancelled through it.
    /// </summary>
    private CancellationToken _cancellationToken;

    /// <summary>
    /// The list must contain at least one handler with Detected set, because every operation
    /// selects one with First, which throws InvalidOperationException when nothing matches.
    /// </summary>
    internal DaliDeviceDiscovery(List<CommLayerBase> handlers, MemoryBankModule memoryBankModule, CancellationToken cancellationToken)
    {
        _daliIoHandlers = handlers;
        _cancellationToken = cancellationToken;
        _memoryBankModule = memoryBankModule;
    }

    public event EventHandler<DiscoverEventArgs> DiscoverFinished;

    public event EventHandler<DiscoverEventArgs> CommissioningFinished;

    /// <summary>
    /// Sends RESET and then the short-address reset, both to the table entry 16 address, before
    /// checking either result. The RESET result takes priority: if it fails, the short-address
    /// outcome is ignored.
    /// </summary>
    public bool CompleteReset()
    {
        if (!_daliIoHandlers.First(x => x.Detected).IsConnected)
        {
            return ConstantTable.GetValue(2) != 0;
        }
        DaliResults resetResult = SendReset((byte)ConstantTable.GetValue(16));
        DaliResults shortAddressResult = ResetShortAddress((byte)ConstantTable.GetValue(16));
        if (resetResult != 0)
        {
            return ConstantTable.GetValue(2) != 0;
        }
        return (int)shortAddressResult == ConstantTable.GetValue(2);
    }

    /// <summary>
    /// Sends RANDOMISE and classifies the random-address readback by its offset from the code in
    /// table entry 70. Offset 0 reports entry 3, offset 1 reports entry 1 only if the memory bank
    /// can still be read, and offset 2 retries RANDOMISE once.
    /// </summary>
    public NumberOfDevices ProbeNumberOfDevices(byte customAddress = 255)
    {
        if (!_daliIoHandlers.First(x => x.Detected).IsConnected)
        {
            return (NumberOfDevices)ConstantTable.GetValue(2);
        }
        // The progress event is raised with the entry 2 count before probing, so listeners see a
        // start value even when the probe fails.
        RaiseDiscoverEvent(ConstantTable.GetValue(2));
        DaliResults daliResults = Randomise(customAddress);
        switch ((int)daliResults - ConstantTable.GetValue(70))
        {
        case 0:
            return (NumberOfDevices)ConstantTable.GetValue(3);
        case 1:
            if (!IsMemoryBankReadable())
            {
                return (NumberOfDevices)ConstantTable.GetValue(2);
            }
            RaiseDiscoverEvent(ConstantTable.GetValue(1));
            return (NumberOfDevices)ConstantTable.GetValue(1);
        case 2:
            // On this single retry, any nonzero result reports entry 3 rather than trying a third
            // time.
            daliResults = Randomise(customAddress);
            if (daliResults != 0)
            {
                return (NumberOfDevices)ConstantTable.GetValue(3);
            }
            RaiseDiscoverEvent(ConstantTable.GetValue(1));
            return (NumberOfDevices)ConstantTable.GetValue(1);
        default:
            return (NumberOfDevices)ConstantTable.GetValue(2);
        }
    }

    public DiscoveredDevices DiscoverAllDevices()
    {
        return DiscoverDevices(ConstantTable.GetValue(2) != 0);
    }

    /// <summary>
    /// Scans in stop-after-one mode, which returns either a single entry marked with table entry 1
    /// or an empty map, and yields that entry's key, or null when nothing was marked.
    /// </summary>
    public byte? FindShortAddressOfDevice()
    {
        foreach (KeyValuePair<byte, NumberOfDevices> item in DiscoverDevices(ConstantTable.GetValue(1) != 0).DevicesByShortAddress)
        {
            if ((int)item.Value == ConstantTable.GetValue(1))
            {
                return item.Key;
            }
        }
        return null;
    }

    public byte? CommissionSingleDevice()
    {
        List<byte> list = CommissionShortAddresses(ConstantTable.GetValue(1) != 0, ConstantTable.GetValue(2) != 0);
        if (!list.Any())
        {
            return null;
        }
        // Takes the element at the index held in table entry 2; the list is already known to be
        // non-empty.
        return list[ConstantTable.GetValue(2)];
    }

    public List<byte> CommissionAllDevices()
    {
        return CommissionShortAddresses(ConstantTable.GetValue(2) != 0, ConstantTable.GetValue(2) != 0);
    }

    public List<byte> CommissionUncommissionedDevices()
    {
        return CommissionShortAddresses(ConstantTable.GetValue(2) != 0, ConstantTable.GetValue(1) != 0);
    }

    /// <summary>
    /// Each address is cleared one by one with its results ignored. Afterwards the devices without a
    /// short address, the cleared ones among them, are commissioned.
    /// </summary>
    public List<byte> CommissionUncommissionedDevicesAndDevicesOnShortAddress(List<byte> shortAddresses)
    {
        foreach (byte shortAddress in shortAddresses)
        {
            ResetShortAddress(shortAddress);
        }
        return CommissionUncommissionedDevices();
    }

    /// <summary>
    /// In stop-after-one mode the scan returns on the first address whose random address reads back
    /// cleanly; otherwise it visits every address and then asks the bus whether any device lacks a
    /// short address.
    /// </summary>
    private DiscoveredDevices DiscoverDevices(bool stopAfterOneDevice)
    {
        CommLayerBase handler = _daliIoHandlers.First(x => x.Detected);
        if (!handler.IsConnected)
        {
            return DiscoveredDevices.None;
        }
        RaiseDiscoverEvent(ConstantTable.GetValue(2));
        Dictionary<byte, NumberOfDevices> devicesByShortAddress = new Dictionary<byte, NumberOfDevices>();
        int devicesFound = ConstantTable.GetValue(2);
        // The address list is built before the loop begins, so cancellation only stops further
        // queries and leaves the part of the map already gathered.
        foreach (byte daliAddress in GetDeviceAddresses())
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                break;
            }
            byte queryResult = (byte)ConstantTable.GetValue(2);
            DaliResults daliResults = handler.QueryDevice(daliAddress, new Dali_QUERY_CONTROL_GEAR(), ref queryResult);
            // Both a clean reply and the entry 70 code count as a present device, so the counter
            // and progress event also cover addresses whose reply is then marked with entry 3.
            if (daliResults == 0 || daliResults == (DaliResults)ConstantTable.GetValue(70))
            {
                devicesFound += ConstantTable.GetValue(1);
                RaiseDiscoverEvent(devicesFound);
            }
            if (daliResults == (DaliResults)ConstantTable.GetValue(70))
            {
                devicesByShortAddress[daliAddress] = (NumberOfDevices)ConstantTable.GetValue(3);
                continue;
            }
            if (daliResults != 0)
            {
                continue;
            }
            // Only addresses with a clean QUERY_CONTROL_GEAR reply get the random-address check;
            // entry 1 marks a single device and any other outcome marks entry 3.
            DaliResults randomAddressResult = CheckRandomAddress(daliAddress);
            if (randomAddressResult == 0)
            {
                devicesByShortAddress[daliAddress] = (NumberOfDevices)ConstantTable.GetValue(1);
                if (stopAfterOneDevice)
                {
                    return new DiscoveredDevices(devicesByShortAddress, (NumberOfDevices)ConstantTable.GetValue(2));
                }
                continue;
            }
            devicesByShortAddress[daliAddress] = (NumberOfDevices)ConstantTable.GetValue(3);
        }
        if (stopAfterOneDevice)
        {
            // With stop-after-one, ending the loop without a clean match, whether by cancellation
            // or by running out of addresses, yields an empty map instead of the partial one.
            return new DiscoveredDevices(new Dictionary<byte, NumberOfDevices>(), (NumberOfDevices)ConstantTable.GetValue(2));
        }
        byte shortAddressToReset = (byte)ConstantTable.GetValue(2);
        // The reply byte written into shortAddressToReset is not read afterwards; only the status
        // code decides which NumberOfDevices value is reported.
        DaliResults missingShortAddressResult = handler.QueryDevice((byte)ConstantTable.GetValue(16), new Dali_QUERY_MISSING_SHORT_ADDRESS(), ref shortAddressToReset);
        NumberOfDevices devicesWithoutShortAddress;
        if (missingShortAddressResult == (DaliResults)ConstantTable.GetValue(70))
        {
            devicesWithoutShortAddress = (NumberOfDevices)ConstantTable.GetValue(3);
        }
        else if (missingShortAddressResult == 0)
        {
            devicesWithoutShortAddress = (NumberOfDevices)ConstantTable.GetValue(1);
        }
        else
        {
            devicesWithoutShortAddress = (NumberOfDevices)ConstantTable.GetValue(2);
        }
        // When no address answered and the missing-short-address count is the zero enum value, a
        // readable memory bank at the entry 16 address is treated as one device.
        if (!devicesByShortAddress.Any() && devicesWithoutShortAddress == 0 && IsMemoryBankReadable())
        {
            devicesByShortAddress.Add((byte)ConstantTable.GetValue(16), (NumberOfDevices)ConstantTable.GetValue(1));
        }
        return new DiscoveredDevices(devicesByShortAddress, devicesWithoutShortAddress);
    }

    private List<byte> CommissionShortAddresses(bool stopAfterCommissioningOneDevice, bool keepExistingShortAddresses = false)
    {
        CommLayerBase handler = _daliIoHandlers.First(x => x.Detected);
        if (!handler.IsConnected)
        {
            return new List<byte>();
        }
        // The handler's progress is relayed for the length of this call; each return path after
        // this subscription unsubscribes, so repeated calls do not stack relays and raise
        // duplicate events.
        handler.CommissioningProgress += OnCommissioningProgress;
        List<byte> result;
        if (stopAfterCommissioningOneDevice)
        {
            // Single-device commissioning first clears the short address at the entry 16 address
            // and gives up with an empty list if that fails.
            DaliResults daliResults = ResetShortAddress((byte)ConstantTable.GetValue(16));
            if (daliResults != 0)
            {
                handler.CommissioningProgress -= OnCommissioningProgress;
                return new List<byte>();
            }
            result = handler.CommissionOneDevice();
        }
        else
        {
            result = handler.CommissionDevices(keepExistingShortAddresses, ConstantTable.GetValue(1) != 0);
        }
        handler.CommissioningProgress -= OnCommissioningProgress;
        return result;
    }

    private DaliResults Randomise(byte address)
    {
        // The pause runs whatever the send result, so a failed RANDOMISE still waits before
        // returning the entry 0 code.
        DaliResults daliResults = _daliIoHandlers.First(x => x.Detected).SendCommand(address, new Dali_RANDOMISE(), (byte)ConstantTable.GetValue(2));
        WaitForBus();
        if (daliResults != 0)
        {
            return (DaliResults)ConstantTable.GetValue(0);
        }
        return CheckRandomAddress(address);
    }

    /// <summary>
    /// Reads the high, middle and low random-address bytes in that order and returns early on the
    /// entry 70 code or on any failure code. The bytes themselves are discarded; only the status
    /// codes are compared.
    /// </summary>
    private DaliResults CheckRandomAddress(byte daliAddress)
    {
        CommLayerBase handler = _daliIoHandlers.First(x => x.Detected);
        byte queryResult = (byte)ConstantTable.GetValue(2);
        DaliResults highResult = handler.QueryDevice(daliAddress, new Dali_QUERY_RANDOM_ADDRESS_H(), ref queryResult);
        // A raw value of -1 is mapped to NoDataAvail before the named-code checks, so that case
        // never turns into the generic entry 0 failure.
        if ((int)highResult == -1)
        {
            return DaliResults.NoDataAvail;
        }
        if (highResult == (DaliResults)ConstantTable.GetValue(70))
        {
            return (DaliResults)ConstantTable.GetValue(70);
        }
        if (highResult == (DaliResults)ConstantTable.GetValue(0) || highResult == (DaliResults)ConstantTable.GetValue(71) || highResult == (DaliResults)ConstantTable.GetValue(72))
        {
            return (DaliResults)ConstantTable.GetValue(0);
        }
        byte queryResult1 = (byte)ConstantTable.GetValue(2);
        DaliResults middleResult = handler.QueryDevice(daliAddress, new Dali_QUERY_RANDOM_ADDRESS_M(), ref queryResult1);
        if (middleResult == (DaliResults)ConstantTable.GetValue(70))
        {
            return (DaliResults)ConstantTable.GetValue(70);
        }
        if (middleResult == (DaliResults)ConstantTable.GetValue(0) || middleResult == (DaliResults)ConstantTable.GetValue(71) || middleResult == (DaliResults)ConstantTable.GetValue(72))
        {
            return (DaliResults)ConstantTable.GetValue(0);
        }
        byte queryResult2 = (byte)ConstantTable.GetValue(2);
        DaliResults lowResult = handler.QueryDevice(daliAddress, new Dali_QUERY_RANDOM_ADDRESS_L(), ref queryResult2);
        // The low byte is checked only here, together with the two earlier results, and any
        // nonzero status gives the entry 0 failure code.
        if (highResult != 0 || middleResult != 0 || lowResult != 0)
        {
            return (DaliResults)ConstantTable.GetValue(0);
        }
        return (DaliResults)ConstantTable.GetValue(2);
    }

    private bool IsMemoryBankReadable()
    {
        // Reads from the entry 16 address; when the first result equals table entry 11, the same
        // read is repeated once, and the method is true only if the final result equals entry 2.
        CommunicationData communicationData = _memoryBankModule.ReadMemoryBank((byte)ConstantTable.GetValue(16), (ushort)ConstantTable.GetValue(2), (byte)ConstantTable.GetValue(2), (byte)ConstantTable.GetValue(1));
        if ((int)communicationData.Result == ConstantTable.GetValue(11))
        {
            communicationData = _memoryBankModule.ReadMemoryBank((byte)ConstantTable.GetValue(16), (ushort)ConstantTable.GetValue(2), (byte)ConstantTable.GetValue(2), (byte)ConstantTable.GetValue(1));
        }
        return (int)communicationData.Result == ConstantTable.GetValue(2);
    }

    private IEnumerable<byte> GetDeviceAddresses()
    {
        List<byte> list = new List<byte>();
        // Enumerates every DaliAddress member, drops those whose name contains resource string
        // 33938, and converts the remaining values to short addresses.
        foreach (DaliAddress daliAddress in Enum.GetValues(typeof(DaliAddress)))
        {
            if (!daliAddress.ToString().Contains(ResourceStrings.GetString(33938)))
            {
                list.Add(ToShortAddress((byte)daliAddress));
            }
        }
        return list;
    }

    private byte ToShortAddress(byte addressByte)
    {
        // The address byte is shifted right by the count in table entry 1.
        return (byte)(addressByte >> ConstantTable.GetValue(1));
    }

    private void OnCommissioningProgress(object sender, DiscoverEventArgs args)
    {
        this.CommissioningFinished?.Invoke(this, args);
    }

    private void RaiseDiscoverEvent(int numberOfDevicesFound)
    {
        // Every progress report carries resource string 33940 along with the running device count.
        this.DiscoverFinished?.Invoke(this, new DiscoverEventArgs(ResourceStrings.GetString(33940), numberOfDevicesFound));
    }

    private DaliResults ResetShortAddress(byte shortAddressToReset)
    {
        CommLayerBase handler = _daliIoHandlers.First(x => x.Detected);
        // Loads the DTR and then stores it as the short address. Both commands are sent even if
        // the first fails, and success, the entry 2 code, requires both to return 0.
        DaliResults dtrResult = handler.SendCommand(shortAddressToReset, new Dali_DATA_TRANSFER_REGISTER(), (byte)ConstantTable.GetValue(16));
        DaliResults storeResult = handler.SendCommand(shortAddressToReset, new Dali_STORE_DTR_AS_SHORT_ADDRESS(), (byte)ConstantTable.GetValue(2));
        if (dtrResult != 0 || storeResult != 0)
        {
            return (DaliResults)ConstantTable.GetValue(0);
        }
        return (DaliResults)ConstantTable.GetValue(2);
    }

    private DaliResults SendReset(byte shortAddress)
    {
        DaliResults result = _daliIoHandlers.First(x => x.Detected).SendCommand(shortAddress, new Dali_RESET(), (byte)ConstantTable.GetValue(2));
        WaitForBus();
        return result;
    }

    private void WaitForBus()
    {
        // Thread.Sleep blocks the calling thread for the number of milliseconds in table entry 73.
        System.Threading.Thread.Sleep(ConstantTable.GetValue(73));
    }
}

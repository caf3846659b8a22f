/*
 * Sets DALI short addresses and scans or commissions devices behind the gateway. Public methods
 * check their input, call the `_comm` module and report outcomes by raising events instead of
 * returning values. Every short-address change goes through `TrySetShortAddress`, which sends two
 * commands in order and stops at the first failure. Each scan first clears the shared cancellation
 * flag. Event subscriptions live in delegate fields that the helpers at the end update atomically.
 */
using CommLayerInterface;
using DaliCommunicationModule;
using NetworkLayout;
using System;
using System.Collections.Generic;
using System.Linq;
using Utility.EventArgs;
using Utility.Types;

internal sealed partial class DaliCommLayer : ICommissioning, ICommunicationInterface, ICommHandler, IDisposable, ISniffer, ICommInitialization, IAddressing, IDaliDiscover, IDaliSettings, IGrouping, INodeProperties, IRevealing
{
    /// <summary>
    /// These custom accessors route through `SubscribeHandler` and `UnsubscribeHandler`, so
    /// concurrent subscribers cannot overwrite each other's changes to the backing field.
    /// </summary>
    public event EventHandler<DiscoverStatusEventArgs> DiscoverStatusEvent
    {
        add { SubscribeHandler(ref discoverStatus, value); }
        remove { UnsubscribeHandler(ref discoverStatus, value); }
    }

    public event EventHandler<ScanByShortAddressEventArgs> ScanByShortAddressDone
    {
        add { SubscribeHandler(ref scanShortAddressHandler, value); }
        remove { UnsubscribeHandler(ref scanShortAddressHandler, value); }
    }

    public event EventHandler<ScanByRandomAddressAndCommissionEventArgs> ScanByRandomAddressAndCommissionDone
    {
        add { SubscribeHandler(ref randomScanCommissioned, value); }
        remove { UnsubscribeHandler(ref randomScanCommissioned, value); }
    }

    public event EventHandler<ScanSingleDeviceAndCommissionEventArgs> ScanSingleDeviceAndCommissionDone
    {
        add { SubscribeHandler(ref scanSingleDeviceHandler, value); }
        remove { UnsubscribeHandler(ref scanSingleDeviceHandler, value); }
    }

    public event EventHandler<BooleanResultEventArgs> CompleteResetDone
    {
        add { SubscribeHandler(ref completeResetDoneHandler, value); }
        remove { UnsubscribeHandler(ref completeResetDoneHandler, value); }
    }

    /// <summary>
    /// Every exit raises `AddressSetDone` exactly once, with false for each rejected input.
    /// </summary>
    public void SetAddress(NetworkNode nodeToSet, NetworkAddress addressToSet)
    {
        // This is so we can handle other node types when such scenarios become supported.
        if (!IsDaliNode(nodeToSet))
        {
            RaiseAddressSetDone(false);
            return;
        }

        var daliAddressToSet = nodeToSet.Address as DaliAddress;
        var newAddress = addressToSet as DaliAddress;

        if (newAddress == null || daliAddressToSet == null)
        {
            RaiseAddressSetDone(false);
            return;
        }

        // Short addresses run from 0 to 63, so 64 or higher is refused before anything is sent.
        if(newAddress.Address > 63)
        {
            RaiseAddressSetDone(false);
            return;
        }

        var result = TrySetShortAddress((byte)daliAddressToSet.Address,(byte) newAddress.Address);

        // The node's stored address is updated only after the device confirms, so a failed send
        // leaves the model matching the device.
        if (result)
        {
            daliAddressToSet.Address = newAddress.Address;
        }
        
        RaiseAddressSetDone(result);
    }

    /// <summary>
    /// Clears the short address of the device at the given address.
    /// </summary>
    /// <param name="addressToSendTo"></param>
    /// <returns></returns>
    private bool ResetShortAddress(byte addressToSendTo)
    {
        return TrySetShortAddress(addressToSendTo, (byte)ConstantTable.GetValue(16));
    }

    /// <summary>
    /// Sends the new short address to the device and confirms it.
    /// </summary>
    /// <param name="addressToSendTo"></param>
    /// <param name="newShortAddress"></param>
    /// <returns></returns>
    private bool TrySetShortAddress(byte addressToSendTo, byte newShortAddress)
    {
        // The address is shifted up one bit and the low bit is set; for address 5, (5 << 1) + 1 =
        // 11.
        byte dataByte = (byte)((newShortAddress << 1) + 1);

        var daliResponse = _comm.CommandSend(addressToSendTo, ConstantTable.GetValue(6), dataByte);

        // The second command is sent only if the first succeeded. The result therefore reflects
        // whichever command was sent last.
        if (daliResponse.Result == CommunicationResult.Success)
        {
            daliResponse = _comm.CommandSend(addressToSendTo, (byte)ConstantTable.GetValue(7), 0);
        }

        return daliResponse.Result == CommunicationResult.Success;
    }

    private void RaiseAddressSetDone(bool result)
    {
        addressSetDone?.Invoke(this, new ResultEventArgs(result, null, null));
    }

    private void RaiseAddressReset(bool result)
    {
        addressResetHandler?.Invoke(this, new ResultEventArgs(result, null, null));
    }

    private void RaiseAllAddressesReset(bool result)
    {
        allAddressesResetHandler?.Invoke(this, new ResultEventArgs(result, null, null));
    }

    public void ScanByRandomAddressAndCommission(byte customAddress = 0xff)
    {
        // The flag is cleared here so that a cancel from an earlier run does not stop this scan.
        _cancellationToken.IsCancellationRequested = false;
        var result = _comm.ScanByRandomAddress(customAddress);

        // With zero devices, the report is an empty map.
        if (result == NumberOfDevices.Zero)
        {
            OnRandomScanCommissioned(new Dictionary<byte, bool>(), true);
            return;
        }

        // With one device, the only entry is `customAddress`, marked false.
        if (result == NumberOfDevices.One)
        {
            OnRandomScanCommissioned(new Dictionary<byte, bool> { { customAddress, false } }, true);
            return;
        }

        var discoveredDevices = _comm.ScanByShortAddress();
        // Short addresses answered by exactly one device are kept and marked true.
        var devicesByShortAddressIntoHash = discoveredDevices.DevicesByShortAddress.Where(shortAddr => shortAddr.Value == NumberOfDevices.One).ToDictionary(key => key.Key, value => true);
        // Addresses answered by several devices are collected so they can be commissioned again.
        var devicesWithCommissionedAddress = discoveredDevices.DevicesByShortAddress.Where(shortAddr => shortAddr.Value == NumberOfDevices.Multiple).Select(key => key.Key).ToList();

        // Commissioning runs only if some address is shared or uncommissioned devices remain.
        // Otherwise the single-device map is reported as it is.
        if (!devicesWithCommissionedAddress.Any() && discoveredDevices.UncommissionedDevices == NumberOfDevices.Zero)
        {
            OnRandomScanCommissioned(devicesByShortAddressIntoHash, true);
        }
        else
        {
            foreach (var device in _comm.CommissionUncommissionedDevicesAndDevicesOnShortAddress(devicesWithCommissionedAddress))
            {
                // `Dictionary.Add` throws if a returned address is already a key in the map.
                devicesByShortAddressIntoHash.Add(device, true);
            }
            OnRandomScanCommissioned(devicesByShortAddressIntoHash, true);
        }
    }

    /// <summary>
    /// Scanning the devices that lay behind the gateway.
    /// </summary>
    public void ScanByShortAddress()
    {
        _cancellationToken.IsCancellationRequested = false;
        OnShortAddressScanned(_comm.ScanByShortAddress(), true);
    }

    /// <summary>
    /// This is a lock-free update. It reads the field, builds the combined delegate, and swaps it
    /// in only if the field still holds the value that was read. If another thread changed the
    /// field in between, the loop retries with the newer value.
    /// </summary>
    private static void SubscribeHandler<T>(ref EventHandler<T> handlerField, EventHandler<T> value)
    {
        EventHandler<T> current = handlerField;
        EventHandler<T> previous;
        do
        {
            previous = current;
            var combined = (EventHandler<T>)Delegate.Combine(previous, value);
            current = System.Threading.Interlocked.CompareExchange(ref handlerField, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// This mirrors `SubscribeHandler` but uses `Delegate.Remove`. Removing a handler that was
    /// never added leaves the list unchanged.
    /// </summary>
    private static void UnsubscribeHandler<T>(ref EventHandler<T> handlerField, EventHandler<T> value)
    {
        EventHandler<T> current = handlerField;
        EventHandler<T> previous;
        do
        {
            previous = current;
            var remaining = (EventHandler<T>)Delegate.Remove(previous, value);
            current = System.Threading.Interlocked.CompareExchange(ref handlerField, remaining, previous);
        }
        while (current != previous);
    }
}

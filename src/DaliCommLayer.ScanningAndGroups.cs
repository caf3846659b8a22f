/*
 * Runs single-device commissioning, full reset, a network status check and group membership
 * changes through the _comm object. Each outcome goes out through an event, and only the grouping
 * methods also return a bool. The shared _cancellationToken flag is cleared when an operation
 * starts and set by AbortScan. OnScanStopped clears it again after notifying listeners. Each
 * public event swaps its backing delegate field with a lock-free compare-and-swap loop. The
 * grouping methods first check node kinds, then call AddDeviceToGroup, and on success copy the
 * change into the node tree with AddNode before raising the event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommLayerInterface;
using DaliCommunicationModule;
using NetworkLayout;
using Utility.EventArgs;

internal sealed partial class DaliCommLayer : ICommissioning,
                                            ICommunicationInterface,
                                            ICommHandler,
                                            IDisposable,
                                            ISniffer,
                                            ICommInitialization,
                                            IAddressing,
                                            IDaliDiscover,
                                            IDaliSettings,
                                            IGrouping,
                                            INodeProperties,
                                            IRevealing
{
    /// <summary>
    /// Tries two steps in order: first a scan for a device that already answers at a short address,
    /// then commissioning of a new device only if that scan returned null. Whichever step yields an
    /// address is reported with true; if both return null, listeners get null and false. The only
    /// result is the scanSingleDeviceHandler event.
    /// </summary>
    public void ScanSingleDeviceAndCommission()
    {
        // Clears the flag AbortScan sets, so an abort request left over from an earlier run is not
        // still standing when this one starts.
        _cancellationToken.IsCancellationRequested = false;

        var scanResult = _comm.ScanSingleDeviceByShortAddress();

        if (scanResult != null)
        {
            // The early return skips CommissionSingleDevice, so a device that is already addressed
            // is not commissioned a second time.
            OnSingleDeviceCommissioned(scanResult, true);
            return;
        }

        var result = _comm.CommissionSingleDevice();

        if (result != null)
        {
            OnSingleDeviceCommissioned(result, true);
            return;
        }

        OnSingleDeviceCommissioned(null, false);
    }


    public void CompleteReset()
    {
        // As in the scan above, a stale abort request is cleared before the reset starts.
        _cancellationToken.IsCancellationRequested = false;

        var success = _comm.CompleteReset();
        // The bool from _comm is passed on unchanged. Nothing is returned to the caller, so
        // listeners are the only way to learn the outcome.
        OnCompleteResetDone(success);
    }


    /// <summary>
    ///     Aborts ongoing scanning.
    /// </summary>
    public void AbortScan()
    {
        // Only sets the flag and returns at once without waiting for any scan to stop.
        // OnScanStopped sets it back to false later.
        _cancellationToken.IsCancellationRequested = true;
    }


    /// <summary>
    ///     Returns true since aborting a scan is supported.
    /// </summary>
    public bool AbortScanSupported()
    {
        return true;
    }


    /// <summary>
    /// Like the other On* helpers below, this raises its event only when a handler is subscribed.
    /// With none subscribed, the result is simply dropped.
    /// </summary>
    private void OnShortAddressScanned(DiscoveredDevices discoveredDevices, bool success)
    {
        if (scanShortAddressHandler != null)
        {
            scanShortAddressHandler(this, new ScanByShortAddressEventArgs(discoveredDevices, success));
        }
    }


    private void OnRandomScanCommissioned(Dictionary<byte, bool> shortAddresses, bool success)
    {
        if (randomScanCommissioned != null)
        {
            randomScanCommissioned(this, new ScanByRandomAddressAndCommissionEventArgs(shortAddresses, success));
        }
    }


    private void OnSingleDeviceCommissioned(byte? shortAddress, bool success)
    {
        if (scanSingleDeviceHandler != null)
        {
            scanSingleDeviceHandler(this, new ScanSingleDeviceAndCommissionEventArgs(shortAddress, success));
        }
    }


    private void OnDiscoverStatusChanged(object sender, DaliCommunicationModule.DiscoverEventArgs e)
    {
        if (discoverStatus != null)
        {
            discoverStatus(this, new DiscoverStatusEventArgs(e.StatusMessage, e.NumberOfDevicesFound));
        }
    }


    /// <summary>
    /// Handlers run before the flag is cleared, so while they run it still shows whether the scan
    /// ended through AbortScan.
    /// </summary>
    private void OnScanStopped()
    {
        if (deviceInitDoneHandler != null)
        {
            deviceInitDoneHandler(this, new EventArgs());
        }

        _cancellationToken.IsCancellationRequested = false;
    }


    private void OnCompleteResetDone(bool success)
    {
        if (completeResetDoneHandler != null)
        {
            completeResetDoneHandler(this, new BooleanResultEventArgs(success));
        }
    }


    /// <summary>
    /// Subscribing without a lock: read the field, build a new combined delegate, and store it only
    /// if the field still holds the value read. If another thread changed it first, CompareExchange
    /// returns that newer value and the loop retries with it.
    /// </summary>
    public event EventHandler<NetworkStatusEventArgs> NetworkStatusCheckDone
    {
        add
        {
            EventHandler<NetworkStatusEventArgs> prev;
            EventHandler<NetworkStatusEventArgs> curr = networkStatusChecked;

            do

            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref networkStatusChecked, (EventHandler<NetworkStatusEventArgs>)Delegate.Combine(prev, value), prev);
            } while (curr != prev);
        }
        // Same loop with Delegate.Remove. Removing a handler that was never added yields the same
        // list, so the swap succeeds and the loop ends after one pass.
        remove
        {
            EventHandler<NetworkStatusEventArgs> prev;
            EventHandler<NetworkStatusEventArgs> curr = networkStatusChecked;

            do

            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref networkStatusChecked, (EventHandler<NetworkStatusEventArgs>)Delegate.Remove(prev, value), prev);
            } while (curr != prev);
        }
    }


    /// <summary>
    /// The direct cast throws InvalidCastException if node.Address is not a DaliAddress. Every
    /// CommunicationResult is mapped to a Result and reported through NetworkStatusCheckDone; the
    /// method itself returns nothing.
    /// </summary>
    public void CheckNetworkStatus(NetworkNode node)
    {
        var daliAddress = ((DaliAddress) node.Address).Address;

        // The command and the last argument of CommandSend are both read from ConstantTable by
        // index; what they stand for is defined in that table.
        var command = ConstantTable.GetValue(18);

        var result = _comm.CommandSend((byte) daliAddress, command, (byte) ConstantTable.GetValue(2));

        switch (result.Result)
        {
            case CommunicationResult.Success:
                OnNetworkStatusChecked(CommLayerInterface.Result.Success);
                break;

            case CommunicationResult.Fail:
                OnNetworkStatusChecked(CommLayerInterface.Result.Fail);
                break;

            case CommunicationResult.Collision:
                OnNetworkStatusChecked(CommLayerInterface.Result.Collision);
                break;

            case CommunicationResult.NoDataAvail:
                OnNetworkStatusChecked(CommLayerInterface.Result.NoDataAvail);
                break;

            // Any CommunicationResult value without its own case is reported as Fail.
            default:
                OnNetworkStatusChecked(CommLayerInterface.Result.Fail);
                break;
        }
    }


    private void OnNetworkStatusChecked(CommLayerInterface.Result result)
    {
        if (networkStatusChecked != null)
        {
            networkStatusChecked(this, new NetworkStatusEventArgs(result));
        }
    }


    //**************************************************************
    //             Queries the group
    //**************************************************************
    #region grouping

    /// <summary>
    ///     Event emitted when the group has been queried
    /// </summary>
    public event EventHandler<ResultEventArgs> GroupsQueried
    {
        // Same compare-and-swap subscription loop as NetworkStatusCheckDone, here on
        // groupsQueriedHandler; the next three events repeat it for their own fields.
        add
        {
            EventHandler<ResultEventArgs> prev;
            EventHandler<ResultEventArgs> curr = groupsQueriedHandler;

            do

            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref groupsQueriedHandler, (EventHandler<ResultEventArgs>)Delegate.Combine(prev, value), prev);
            } while (curr != prev);
        }
        remove
        {
            EventHandler<ResultEventArgs> prev;
            EventHandler<ResultEventArgs> curr = groupsQueriedHandler;

            do

            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref groupsQueriedHandler, (EventHandler<ResultEventArgs>)Delegate.Remove(prev, value), prev);
            } while (curr != prev);
        }
    }

    /// <summary>
    ///     Event emitted when device has been added to a group
    /// </summary>
    public event EventHandler<ResultEventArgs> DeviceAddedToGroup
    {
        add
        {
            EventHandler<ResultEventArgs> prev;
            EventHandler<ResultEventArgs> curr = deviceAddedToGroupHandler;

            do

            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref deviceAddedToGroupHandler , (EventHandler<ResultEventArgs>)Delegate.Combine(prev, value), prev);
            } while (curr != prev);
        }
        remove
        {
            EventHandler<ResultEventArgs> prev;
            EventHandler<ResultEventArgs> curr = deviceAddedToGroupHandler ;

            do

            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref deviceAddedToGroupHandler , (EventHandler<ResultEventArgs>)Delegate.Remove(prev, value), prev);
            } while (curr != prev);
        }
    }

    /// <summary>
    ///     Event emitted when device has been removed from a group
    /// </summary>
    public event EventHandler<ResultEventArgs> DeviceRemovedFromGroup
    {
        add
        {
            EventHandler<ResultEventArgs> prev;
            EventHandler<ResultEventArgs> curr = deviceRemovedFromGroupHandler;

            do
            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref deviceRemovedFromGroupHandler, (EventHandler<ResultEventArgs>)Delegate.Combine(prev, value), prev);
            } while (curr != prev);
        }
        remove
        {
            EventHandler<ResultEventArgs> prev;
            EventHandler<ResultEventArgs> curr = deviceRemovedFromGroupHandler;

            do
            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref deviceRemovedFromGroupHandler, (EventHandler<ResultEventArgs>)Delegate.Remove(prev, value), prev);
            } while (curr != prev);
        }
    }

    /// <summary>
    ///     Event emitted when a group has been removed
    /// </summary>
    public event EventHandler<ResultEventArgs> GroupRemoved
    {
        add
        {
            EventHandler<ResultEventArgs> prev;
            EventHandler<ResultEventArgs> curr = groupRemovedHandler;

            do

            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref groupRemovedHandler, (EventHandler<ResultEventArgs>)Delegate.Combine(prev, value), prev);
            } while (curr != prev);
        }
        remove
        {
            EventHandler<ResultEventArgs> prev;
            EventHandler<ResultEventArgs> curr = groupRemovedHandler;

            do

            {
                prev = curr;
                curr = Interlocked.CompareExchange(ref groupRemovedHandler, (EventHandler<ResultEventArgs>)Delegate.Remove(prev, value), prev);
            } while (curr != prev);
        }
    }

    ///<inheritdoc />
    public bool QueryGroupsAllowed(NetworkNode node)
    {
        // Querying is allowed for exactly the nodes IsDaliNode accepts, and no other check is made
        // here.
        return IsDaliNode(node);
    }

    ///<inheritdoc />
    public bool QueryGroups(NetworkNode node)
    {
        // When the query is not allowed, false is returned and GroupsQueried is not raised.
        // Otherwise the event carries the same bool that is returned.
        var allowed = QueryGroupsAllowed(node);

        if (!allowed)
        {
            return false;
        }

        var result = LoadGroupsFromDevices(node);

        RaiseGroupsQueried(result);

        return result;
    }

    ///<inheritdoc />
    public bool AddToNewGroup(NetworkNode network, NetworkNode node,
                              GroupType type)
    {
        // The three checks require node to be a DALI device and network to be a DALI node. Any
        // failure returns false before anything is sent and without raising DeviceAddedToGroup.
        var isSupported = IsDaliNode(node);

        // Check if device is supported
        if (!isSupported)
        {
            return false;
        }

        var isNetworkSupported = IsDaliNode(network);

        if (!isNetworkSupported)
        {
            return false;
        }

        var isDevice = IsDeviceNode(node);

        if (!isDevice)
        {
            return false;
        }

        // count receives the number from TryGetFreeGroupNumber and is then passed to FindGroup. A
        // failed lookup or a null group node ends with false and no event.
        var found = TryGetFreeGroupNumber(out var count);

        if (!found)
        {
            return false;
        }

        NetworkNode nwk = FindGroup(network, count);

        if (nwk == null)
        {
            return false;
        }

        var result = AddDeviceToGroup(node.Address as DaliAddress, nwk.Address as DaliAddress);

        // The node tree is changed only when AddDeviceToGroup succeeds, so a failed add does not
        // leave the tree out of step with the device.
        if (result)
        {
            nwk.AddNode(node);
        }

        // Unlike AddToGroup, this method returns true whenever it got this far, even if adding to
        // the group failed. The real outcome reaches listeners only through
        // DeviceAddedToGroup.
        RaiseDeviceAddedToGroup(result);

        return true;
    }

    ///<inheritdoc />
    public bool AddToGroup(NetworkNode node, NetworkNode group)
    {
        // Four checks, any of which returns false without an event. Unlike AddToNewGroup, group
        // must pass IsGroupNode, and the return value here matches what DeviceAddedToGroup
        // reports.
        var supported = IsDaliNode(node);

        // Check if the device supports grouping
        if (!supported)
        {
            return false;
        }

        var result = IsDaliNode(group);

        // Check if the group device supports grouping
        if (!result)
        {
            return false;
        }

        var found = IsDeviceNode(node);

        // Check if the node is a device
        if (!found)
        {
            return false;
        }

        var enable = IsGroupNode(group);

        // Check if the group node is a group
        if (!enable)
        {
            return false;
        }

        var success = AddDeviceToGroup(node.Address as DaliAddress, group.Address as DaliAddress);

        if (success)
        {
            group.AddNode(node);
        }

        // Raised after AddNode, so on success handlers already see the node under group.
        RaiseDeviceAddedToGroup(success);

        return success;
    }
    #endregion
}

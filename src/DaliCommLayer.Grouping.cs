using System;
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using DaliCommunicationModule;
using Utility.Types;
using NetworkLayout;


internal sealed partial class DaliCommLayer : ICommissioning, ICommunicationInterface, ICommHandler, IDisposable, ISniffer, ICommInitialization, IAddressing, IDaliDiscover, IDaliSettings, IGrouping, INodeProperties, IRevealing
{


    #region Grouping Functions
    public bool RemoveFromGroup(NetworkNode node, NetworkNode group)
    {
        if (!IsDaliNode(node) || !IsDeviceNode(node))
            return false;
        if (!IsDaliNode(group) || !IsGroupNode(group))
            return false;
        if (!group.Nodes.Contains(node))
            return false;
        var result = RemoveDeviceFromGroup(node.Address as DaliAddress, group.Address as DaliAddress);
        if (result)                            //succeeded to move on the network
            group.RemoveNode(node);
        RaiseDeviceRemovedFromGroup(result);
        // This returns true once the request was sent, whatever the bus answered. The bus outcome
        // goes to listeners through RaiseDeviceRemovedFromGroup.
        return true;    //return true now as the function completed
    }

    public bool MoveToGroup(NetworkNode node, NetworkNode originGroup, NetworkNode destinationGroup)
    {
        if (!IsDaliNode(node) || !IsDaliNode(originGroup) || !IsDaliNode(destinationGroup))
            return false;
        if (!IsDeviceNode(node))
            return false;
        if (!IsGroupNode(originGroup) || !IsGroupNode(destinationGroup))
            return false;
        // Two group nodes with the same group number count as the same group, so a move between
        // them is refused.
        if (GetGroupNumber(originGroup) == GetGroupNumber(destinationGroup))
            return false;
        if (!originGroup.Nodes.Contains(node) || destinationGroup.Nodes.Contains(node))
            return false;
        // The device leaves the origin group on the bus before joining the destination. If the add
        // then fails, the device is put back into the origin group.
        var result = RemoveDeviceFromGroup(node.Address as DaliAddress, originGroup.Address as DaliAddress);
        if (!result)
            return false;
        originGroup.RemoveNode(node);

        result = AddDeviceToGroup(node.Address as DaliAddress, destinationGroup.Address as DaliAddress);
        if (result)                            //succeeded to move on the network
            destinationGroup.AddNode(node);
        else if (AddDeviceToGroup(node.Address as DaliAddress, originGroup.Address as DaliAddress))
            originGroup.AddNode(node);
        RaiseDeviceAddedToGroup(result);
        // This returns true only when both the removal and the add succeeded.
        return result;  //return true indicates that success only on the device
    }

    public bool RemoveGroup(NetworkNode network, NetworkNode group)
    {
        if (!IsDaliNode(network))
            return false;
        if (!IsDaliNode(group) || !IsGroupNode(group))
            return false;
        if (!network.Groups.Contains(group))
            return false;
        // An empty group is refused here, so no thread is started for it.
        if (!group.Nodes.Any())
            return false;
        var devices = new List<DeviceNode>();
        var result = true;
        foreach (var node in group.Nodes)
        {
            var device = node as DeviceNode;
            if (!IsDeviceNode(device))
            {
                result = false;
                break;
            }
            if (device != null && (device.Address as DaliAddress) == null)
            {
                result = false;
                break;
            }
            devices.Add(device);
        }
        // If a check on the group's members failed, no device leaves the group.
        if (!result)
            return false;
        // The bus removals run on a separate thread, so this method returns before any device has
        // left the group. The outcome is reported later through RaiseGroupRemoved.
        var thread = new System.Threading.Thread(() => SyncGroupDevices(group, devices));
        thread.Start();
        // This result only reflects the checks on the group's members.
        return result;
    }

    public void ClearGroups(NetworkNode network)
    {
    }
    #endregion Grouping Functions

    #region Group Utility
    internal static byte GroupNumberToShortAddress(int groupNumber)
    {
        // Group numbers map onto the addresses after the 64 short addresses, which the bus handlers
        // send as group addresses. Group 0 gives GROUP_0_ADDRESS and group 15 gives GROUP_15_ADDRESS,
        // the span that IsGroupNode accepts.
        return (byte)(GROUP_0_ADDRESS + groupNumber);
    }

    internal static int ShortAddressToGroupNumber(byte shortAddress)
    {
        // This is the inverse of GroupNumberToShortAddress, so 64 gives 0 and 79 gives 15. A
        // short address below 64 gives a negative number, for example 0 gives -64.
        return shortAddress - GROUP_0_ADDRESS;
    }

    private void SyncGroupDevices(NetworkNode group, IEnumerable<DeviceNode> devices)
    {
        bool result = true;
        var groupAddress = group.Address as DaliAddress;
        if (groupAddress != null)
        {
            int groupId = ShortAddressToGroupNumber(groupAddress.Address);
            foreach (var device in devices)
            {
                var deviceAddress = device.Address as DaliAddress;
                if (deviceAddress == null)
                    continue;
                if (deviceAddress.ToString() == "0xFFFF")    //0xFFFF ref is used here
                {                                            //as it needs to be flagged
                    result = false;
                    continue;
                }
                var res = _comm.RemoveFromGroup(deviceAddress.Address, groupId);
                bool removed = res.Result == CommunicationResult.Success;
                result &= removed;
                //remove from the original loaded device list
                if (removed)
                    group.RemoveNode(device);
            }
        }
        RaiseGroupRemoved(result);
    }

    private bool LoadGroupsFromDevices(NetworkNode rootNode)
    {
        bool result = true;
        rootNode.SuspendEvents();
        var groups = CreateGroupNodes();
        foreach (var node in rootNode.Nodes)
        {
            if (node is DeviceNode)
            {
                var data = _comm.CommandSend(((DaliAddress)node.Address).Address, QUERY_GROUPS_0_7, 0);
                var dataBytes = new byte[4];
                // A failed query leaves its byte at zero, so the device is treated as belonging to
                // none of those eight groups while the overall result still records the failure.
                if (data.Result == CommunicationResult.Success)
                    dataBytes[0] = data.Data[0];
                result &= data.Result == CommunicationResult.Success;
                data = _comm.CommandSend(((DaliAddress)node.Address).Address, QUERY_GROUPS_8_15, 0);
                if (data.Result == CommunicationResult.Success)
                    dataBytes[1] = data.Data[0];
                result &= data.Result == CommunicationResult.Success;

                // The low query fills bits 0-7 and the high query fills bits 8-15. The two
                // trailing bytes stay zero, so only indexes 0..15 can be set, which matches the 16
                // keys made by CreateGroupNodes.
                var bits = new System.Collections.BitArray(dataBytes);
                int i = 0;
                foreach (bool bit in bits)
                {
                    if (bit)
                        groups[i].AddNode(node);
                    i++;
                }
            }
            // When cancellation is requested, the loop stops and the old groups are kept.
            if (_cancellationToken.IsCancellationRequested)
            {
                rootNode.ResumeEvents();
                return false;
            }
        }
        // Existing groups are replaced only after every device has been read. Events stay
        // suspended until the new set is in place, so listeners see a single change.
        rootNode.ClearGroups();
        foreach (var group in groups.Values)
            rootNode.AddGroup(group);
        rootNode.ResumeEvents();
        return result;
    }
    /// <summary>
    /// returns empty bus network layout
    /// </summary>
    /// <returns></returns>
    private Dictionary<int, NetworkNode> CreateGroupNodes()
    {
        var networkNodes = new Dictionary<int, NetworkNode>();
        for (int i = 0; i < NUMBER_OF_GROUPS; i++)
        {
            var node = new NetworkNode(ProtocolType.DALI); 
            node.Address = new DaliAddress(GroupNumberToShortAddress(i)); 
            node.Name = "ד אבמ ופךא" + i;   //Th name doesn't matter 
            networkNodes.Add(i, node);
        }
        return networkNodes;
    }
    /// <summary>
    /// Used to find a groupNode inside a node and check if it contains the groupnumber
    /// </summary>
    /// <param name="network"></param>
    /// <param name="groupNumber"></param>
    /// <returns></returns>
    private NetworkNode FindGroup(NetworkNode network, int groupNumber)
    {
        foreach (var group in network.Groups)
        {
            var address = group.Address as DaliAddress;
            if (address == null)
                continue;
            if (address.Address == GroupNumberToShortAddress(groupNumber))
            {
                return group;
            }
        }
        return null;
    }
    /// <summary>
    /// Add group number to device
    /// </summary>
    /// <param name="deviceAddress"></param>
    /// <param name="groupAddress"></param>
    private bool AddDeviceToGroup(DaliAddress deviceAddress, DaliAddress groupAddress)
    {
        var groupNumber = ShortAddressToGroupNumber(groupAddress.Address);
        var data = _comm.AddToGroup(deviceAddress.Address, groupNumber);

        return data.Result == CommunicationResult.Success;
    }
    /// <summary>
    /// Remove group number from a device
    /// </summary>
    /// <param name="deviceAddress"></param>
    /// <param name="groupAddress"></param>
    private bool RemoveDeviceFromGroup(DaliAddress deviceAddress, DaliAddress groupAddress)
    {
        var groupNumber = ShortAddressToGroupNumber(groupAddress.Address);
        var data = _comm.RemoveFromGroup(deviceAddress.Address, groupNumber);

        return data.Result == CommunicationResult.Success;
    }
    /// <summary>
    /// Gets the integer group number from the group node address and converts it into its original value,
    /// that means if the group is identified by 0 that will result groupoeNumber = -64
    /// The validator function will care about fixing group numbers and converting it to the right value
    /// so, not here.
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    private int GetGroupNumber(NetworkNode node)
    {
        var nodeAddress = node.Address as DaliAddress;
        if (nodeAddress == null)
            throw new ArgumentNullException();
        return ShortAddressToGroupNumber(nodeAddress.Address);
    }
    /// <summary>
    /// Finds the first unused group number and returns true, if availeable, or the group number that should have been 
    /// created from the bus.
    /// The return value dosn't indicate device replies to the group number (the device uses this group or not), 
    /// but instead indicated whether or not the group number is in use or no (eaven if it's not on this bus)
    /// </summary>
    /// <param name="groupNumber"></param>
    /// <returns></returns>
    private bool TryGetFreeGroupNumber(out int groupNumber)
    {
        for (int i = 0; i < NUMBER_OF_GROUPS; i++)
        {
            byte group = GroupNumberToShortAddress(i);
            // A group address that times out on QueryReply has no device answering to it, so that
            // number is taken as free. Any other result, including a failure, counts as in use.
            var data = this._comm.CommandSend(group, QUERY_CONTROL_GEAR, (byte)0x00);
            if (data.Result == CommunicationResult.NoDataAvail)
            {
                groupNumber = i;
                return true;
            }
        }
        // When all 16 groups reply, the out value is 0 and the method returns false, so callers
        // must check the return value and not the number.
        groupNumber = 0x00;
        return false;
    }

    private bool IsDeviceNode(NetworkNode node)
    {
        var device = node as DeviceNode;
        return device != null;
    }

    private bool IsGroupNode(NetworkNode node)
    {
        var deviceAddress = node.Address as DaliAddress;
        if (deviceAddress == null)
            return false;
        // This accepts the sixteen group addresses that CreateGroupNodes builds.
        if (deviceAddress.Address < GROUP_0_ADDRESS)
            return false;
        if (deviceAddress.Address <= GROUP_15_ADDRESS)
            return true;
        return false;
    }

    private bool IsDaliNode(NetworkNode node)
    {
        if (node == null)
            return false;
        if (node.Type != ProtocolType.DALI)
            return false;
        return node.Address is DaliAddress;
    }
    #endregion Group Utility

    /******************************* Events Handling*********************************/
    #region Event Handling
    //EventHandling
    private void RaiseGroupsQueried(bool result)
    {
        // The handler is copied to a local first so that an unsubscribe on another thread cannot
        // null it between the check and the call.
        var handler = groupsQueriedHandler;
        if (handler == null)
            return;
        handler(this, new Utility.EventArgs.ResultEventArgs(result, null, null));
    }
    #endregion Event Handling
}

/*
 * Reads a DALI device's descriptive properties from its memory banks, raises the group and
 * property events, and makes a device blink on request. ReadNodeProperties first reads a
 * manufacturer and device byte pair from the device. It asks the memory bank database where each
 * value lives for that pair, or for a fallback pair, then issues one read per property through
 * _comm and stores the results on the node's DaliNodeInfo. A version comparison on the node info
 * sets the short-address mode passed to every memory bank conversion, and it also picks which
 * identifier and hardware version reads are made. Subscriptions to NodePropertiesChanged are added
 * and removed with a compare-and-swap loop, and each raise method copies its handler field before
 * invoking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommLayerInterface;
using DaliCommunicationModule;
using DatabaseHandler;
using NetworkLayout;
using Utility;
using Utility.EventArgs;
using Utility.Types;
using ResultEventArgs = Utility.EventArgs.ResultEventArgs;

/// <summary>
/// Implements the ICommHandler interface (see interface for further documentation)
/// </summary>
internal sealed partial class DaliCommLayer : ICommissioning, ICommunicationInterface, ICommHandler, IDisposable, ISniffer, ICommInitialization, IAddressing, IDaliDiscover, IDaliSettings, IGrouping, INodeProperties, IRevealing
{
    #region Private methods

    /// <summary>
    /// Raises DeviceAddedToGroup.
    /// </summary>
    /// <param name="result">The result.</param>
    private void RaiseDeviceAddedToGroup(bool result)
    {
        // Copying the field to a local means a concurrent unsubscribe between the null check and
        // the call cannot turn the invocation into a null dereference; a null snapshot means
        // nobody subscribed, so the raise is skipped.
        var handler = deviceAddedToGroupHandler;
        if (handler == null)
        {
            return;
        }

        handler(this, new ResultEventArgs(result, null, null));
    }

    /// <summary>
    /// Raises DeviceRemovedFromGroup.
    /// </summary>
    /// <param name="result">The result.</param>
    private void RaiseDeviceRemovedFromGroup(bool result)
    {
        // Same snapshot pattern as RaiseDeviceAddedToGroup: only the local copy is checked and
        // invoked.
        var handler = deviceRemovedFromGroupHandler;
        if (handler == null)
        {
            return;
        }

        handler(this, new ResultEventArgs(result, null, null));
    }

    /// <summary>
    /// Raises GroupRemoved.
    /// </summary>
    /// <param name="result">The result.</param>
    private void RaiseGroupRemoved(bool result)
    {
        // Same snapshot pattern: the local copy is checked and invoked, so a concurrent removal
        // cannot null it in between.
        var handler = groupRemovedHandler;
        if (handler == null)
        {
            return;
        }

        handler(this, new ResultEventArgs(result, null, null));
    }

    #endregion

    #region INodeProperties, IDiscoveryCollision members

    /// <summary>
    /// Occurs when [node properties changed].
    /// </summary>
    public event EventHandler<EventArgs> NodePropertiesChanged
    {
        // Builds the combined delegate from a snapshot and publishes it only if the field still
        // holds that snapshot; CompareExchange returns the value it found, so a mismatch means
        // another thread changed the field, and the loop retries from that newer value so no
        // concurrent add or remove is lost.
        add
        {
            EventHandler<EventArgs> current = nodePropertiesChangedHandler;
            EventHandler<EventArgs> previous;
            do
            {
                previous = current;
                EventHandler<EventArgs> combined = (EventHandler<EventArgs>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref nodePropertiesChangedHandler, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        // Mirror of add: Delegate.Remove drops the last matching occurrence of value from the
        // snapshot, or returns it unchanged if value is absent, and the same compare-and-swap
        // retry keeps concurrent changes.
        remove
        {
            EventHandler<EventArgs> current = nodePropertiesChangedHandler;
            EventHandler<EventArgs> previous;
            do
            {
                previous = current;
                EventHandler<EventArgs> reduced = (EventHandler<EventArgs>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref nodePropertiesChangedHandler, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Reads all properties of the given node.
    /// </summary>
    /// <param name="node">The node.</param>
    public void ReadNodeProperties(NetworkNode node)
    {
        // Nodes whose address is not a DaliAddress, or whose NodeInfo is not a DaliNodeInfo, are
        // skipped silently: nothing is read, PropertiesRead keeps its old value and no event is
        // raised.
        DaliAddress daliAddress = node.Address as DaliAddress;

        if (daliAddress != null)
        {
            DaliNodeInfo info = node.NodeInfo as DaliNodeInfo;

            if (info != null)
            {
                // Computed once and passed to every ConvertMemorybankNumber call below, so all
                // reads of this node use the same address mode; the identical comparison later
                // chooses the identifier and hardware branch.
                bool deviceUses8BitShortAddress = info.SupportedDaliVersionMajor > ConstantTable.GetValue(1);

                CommunicationData data;

                // The manufacturer and device bytes read here select which entries the memory bank
                // database supplies.
                data = _comm.Read(daliAddress.Address, MemoryBankConverter.ConvertMemorybankNumber((ushort)ConstantTable.GetValue(22), deviceUses8BitShortAddress, node.SupportsSubMemoryBanks), (byte)ConstantTable.GetValue(2), (byte)ConstantTable.GetValue(4));
                byte manufacturerId = data.Data[ConstantTable.GetValue(11)];
                byte deviceId = data.Data[ConstantTable.GetValue(2)];

                // If the read failed or the database does not list this bank for the reported pair,
                // a fixed fallback pair is used for every later lookup in this method.
                if (data.Result != CommunicationResult.Success || !_memoryBanksDatabaseHandler.CheckIfMemoryBankIsSupported(ConstantTable.GetValue(22), manufacturerId, deviceId))
                {
                    // Both bytes are replaced together, so the later lookups never mix a reported
                    // manufacturer with a fallback device or the reverse.
                    manufacturerId = (byte)ConstantTable.GetValue(1);
                    deviceId = (byte)ConstantTable.GetValue(23);
                }

                // Read 12 numbered code
                MemoryBanksDatabaseHandler.ParameterValues parameterValues = _memoryBanksDatabaseHandler.GetParameterValues(ConstantTable.GetValue(22), manufacturerId, deviceId, ResourceStrings.GetString(36434));
                // A null result means the database has no entry for this parameter and pair; the
                // read is then skipped and TwelveNumberedCode keeps its earlier value, as it also
                // does when the read fails.
                if (parameterValues != null)
                {
                    // Offset and length come from the database entry; Convert.ToByte throws if
                    // either value does not fit in a byte.
                    data = _comm.Read(daliAddress.Address, MemoryBankConverter.ConvertMemorybankNumber((ushort)ConstantTable.GetValue(22), deviceUses8BitShortAddress, node.SupportsSubMemoryBanks), Convert.ToByte(parameterValues.Offset), Convert.ToByte(parameterValues.BytesToRead));
                    if (data.Result == CommunicationResult.Success)
                    {
                        info.TwelveNumberedCode = data.Data;
                    }
                }

                // Same comparison as deviceUses8BitShortAddress: one branch reads the identifier
                // with one length plus a hardware version, the other reads it with a different
                // length and clears the hardware version to null.
                if (info.SupportedDaliVersionMajor > ConstantTable.GetValue(1))
                {
                    // Read device identifier
                    data = _comm.Read(daliAddress.Address, MemoryBankConverter.ConvertMemorybankNumber((ushort)ConstantTable.GetValue(2), deviceUses8BitShortAddress, node.SupportsSubMemoryBanks), (byte)ConstantTable.GetValue(24), (byte)ConstantTable.GetValue(25));
                    if (data.Result == CommunicationResult.Success)
                    {
                        // Bytes are reversed before formatting, so the response's last byte comes
                        // first: a response [A, B, C] becomes format(C) + format(B) + format(A),
                        // each formatted with the same resource format string.
                        info.DeviceIdentifier = data.Data.Reverse().Aggregate(string.Empty, (current, value) => current + value.ToString(ResourceStrings.GetString(36409)));
                    }

                    // Read hardware version
                    data = _comm.Read(daliAddress.Address, MemoryBankConverter.ConvertMemorybankNumber((ushort)ConstantTable.GetValue(2), deviceUses8BitShortAddress, node.SupportsSubMemoryBanks), (byte)ConstantTable.GetValue(26), (byte)ConstantTable.GetValue(3));
                    if (data.Result == CommunicationResult.Success)
                    {
                        // Both version bytes come from one response at table-given indexes; on a
                        // failed read the previous values stay.
                        info.HardwareVersionMajor = data.Data[ConstantTable.GetValue(2)];
                        info.HardwareVersionMinor = data.Data[ConstantTable.GetValue(1)];
                    }
                }
                else
                {
                    // Read device identifier
                    data = _comm.Read(daliAddress.Address, MemoryBankConverter.ConvertMemorybankNumber((ushort)ConstantTable.GetValue(2), deviceUses8BitShortAddress, node.SupportsSubMemoryBanks), (byte)ConstantTable.GetValue(24), (byte)ConstantTable.GetValue(4));
                    if (data.Result == CommunicationResult.Success)
                    {
                        info.DeviceIdentifier = data.Data.Reverse().Aggregate(string.Empty, (current, value) => current + value.ToString(ResourceStrings.GetString(36409)));
                    }

                    // No hardware version available
                    info.HardwareVersionMajor = null;
                    info.HardwareVersionMinor = null;
                }

                // The firmware revision and release level entries below are looked up with the
                // same pair, which may be the fallback.
                MemoryBanksDatabaseHandler.ParameterValues oemParameterValues = _memoryBanksDatabaseHandler.GetParameterValues(ConstantTable.GetValue(22), manufacturerId, deviceId, ResourceStrings.GetString(36439));
                if (oemParameterValues != null)
                {
                    // Read firmware revision
                    data = _comm.Read(daliAddress.Address, MemoryBankConverter.ConvertMemorybankNumber((ushort)ConstantTable.GetValue(22), deviceUses8BitShortAddress, node.SupportsSubMemoryBanks), Convert.ToByte(oemParameterValues.Offset), Convert.ToByte(oemParameterValues.BytesToRead));
                    if (data.Result == CommunicationResult.Success)
                    {
                        // Joins two response bytes into one integer: the byte at one index is
                        // shifted left by a table-supplied bit count and OR'd with the byte at the
                        // other index.
                        info.FirmwareRevision = (data.Data[ConstantTable.GetValue(2)] << ConstantTable.GetValue(25) | data.Data[ConstantTable.GetValue(1)]);
                    }
                    else
                    {
                        // Unlike the other properties, a failed revision read clears the stored
                        // value instead of keeping the old one.
                        info.FirmwareRevision = null;
                    }
                }

                MemoryBanksDatabaseHandler.ParameterValues manufacturerParameterValues = _memoryBanksDatabaseHandler.GetParameterValues(ConstantTable.GetValue(22), manufacturerId, deviceId, ResourceStrings.GetString(36420));
                if (manufacturerParameterValues != null)
                {
                    // Read firmware release level
                    data = _comm.Read(daliAddress.Address, MemoryBankConverter.ConvertMemorybankNumber((ushort)ConstantTable.GetValue(22), deviceUses8BitShortAddress, node.SupportsSubMemoryBanks), Convert.ToByte(manufacturerParameterValues.Offset), Convert.ToByte(manufacturerParameterValues.BytesToRead));
                    if (data.Result == CommunicationResult.Success)
                    {
                        var parameterValue = data.Data[ConstantTable.GetValue(2)];
                        // The byte is taken as a character code and stored as a one-character
                        // string; for example byte 0x41 gives "A".
                        var firmware = (char)parameterValue;
                        info.FirmwareReleaseLevel = firmware.ToString();
                    }
                }

                // Set even when some reads failed or were skipped, so it marks that a read pass
                // ran rather than that every field holds fresh data; subscribers are notified only
                // after all fields are written.
                info.PropertiesRead = true;
                RaiseNodePropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Gets a unique ChipId
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns>The chip ID</returns>
    public string GetUniqueChipId(NetworkNode node)
    {
        return string.Empty;
    }

    /// <summary>
    /// Determines whether this instance supports nodeProperties.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns>
    ///   <c>true</c> if this instance [can read nodeProperties] the specified node; otherwise, <c>false</c>.
    /// </returns>
    public bool SupportsPropertyReading(NetworkNode node)
    {
        // Non-DALI nodes return false first; after that only the exact runtime type DeviceNode
        // qualifies, because the GetType() equality excludes subclasses of DeviceNode.
        bool supportsNodeProperties = IsDaliNode(node);
        if (supportsNodeProperties)
        {
            if (node.GetType() == typeof(DeviceNode))
            {
                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Raises node changed callback.
    /// </summary>
    private void RaiseNodePropertiesChanged()
    {
        // Same snapshot pattern as the other raise methods; subscribers receive a fresh, empty
        // EventArgs.
        var handler = nodePropertiesChangedHandler;
        if (handler == null)
        {
            return;
        }

        handler(this, new EventArgs());
    }

    #endregion

    /// <summary>
    /// identifies the given node.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns><c>true</c> if the node was told to blink; otherwise, <c>false</c>.</returns>
    public bool Reveal(NetworkNode node)
    {
        // Returns false with no bus traffic for nodes IsDaliNode rejects or whose address is not a
        // DaliAddress.
        bool supportsReveal = SupportsRevealing(node);
        if (!supportsReveal)
        {
            return false;
        }

        var daliAddress = node.Address as DaliAddress;
        if (daliAddress == null)
        {
            return false;
        }

        // The Blink outcome is not examined, so true means the command was issued, not that the
        // device confirmed it.
        _comm.Blink(daliAddress.Address);
        return true;
    }

    /// <summary>
    /// Determines whether this instance supports revealing.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns>
    ///   <c>true</c> if the specified node supports revealing; otherwise, <c>false</c>.
    /// </returns>
    public bool SupportsRevealing(NetworkNode node)
    {
        return IsDaliNode(node);
    }
}

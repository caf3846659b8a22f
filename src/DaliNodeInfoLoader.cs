/*
 * Reads four single bytes from memory bank 0 of a DALI device (family type, subtype, major and
 * minor version). It stores the family values on the node's info and sets the node's name and
 * version text from them. Read outcomes are combined so that all four reads run before any failure
 * overrides the name and state.
 */
using DaliCommunicationModule;
using NetworkLayout;
using System;

internal static class DaliNodeInfoLoader
{
    private const ushort DALIMB0 = 0;

    //-------------------------- DALI v2.0 EXTENSIONS -----------------------------

    // Device ID
    private const byte DEVICE_TYPE_ADDRESS = 23;
    private const byte DEVICE_FAMILY_TYPE_ADDRESS = 25;
    private const byte DEVICE_FAMILY_SUBTYPE_ADDRESS = 26;

    // Device version
    private const byte VERSION_MAJOR_ADDRESS = 9;
    private const byte VERSION_MINOR_ADDRESS = 10;

    public static void ReadDeviceInfo(NetworkLayout.DeviceNode node, IDaliCommunicationModule comm)
    {
        byte deviceAddress;
        int familyType;
        int subFamilyType;
        int majorV;
        int minorV;

        CommunicationData result;
        bool success = true;
        // The node's address must be a DaliAddress; otherwise this cast throws.
        deviceAddress = ((DaliAddress)node.Address).Address;

        result = comm.Read(deviceAddress, DALIMB0, DEVICE_FAMILY_TYPE_ADDRESS, 1);
        // The &= keeps success false once any read fails, without skipping the later reads.
        success &= result.Result == CommunicationResult.Success;
        familyType = result.Data[0];

        result = comm.Read(deviceAddress, DALIMB0, DEVICE_FAMILY_SUBTYPE_ADDRESS, 1);
        success &= result.Result == CommunicationResult.Success;
        subFamilyType = result.Data[0];

        result = comm.Read(deviceAddress, DALIMB0, VERSION_MAJOR_ADDRESS, 1);
        success &= result.Result == CommunicationResult.Success;
        majorV = result.Data[0];

        result = comm.Read(deviceAddress, DALIMB0, VERSION_MINOR_ADDRESS, 1);
        success &= result.Result == CommunicationResult.Success;
        minorV = result.Data[0];

        ((NodeInfo)(DaliNodeInfo)node.NodeInfo).FamilyType = familyType;
        ((DaliNodeInfo)node.NodeInfo).SubFamilyType = subFamilyType;

        // Only family type 10 with subtype 10 picks the first name; every other pair gets the
        // second.
        if (familyType == 10 && subFamilyType == 10)
        {
            node.Name = ResourceStrings.GetString(33772);
        }
        else
        {
            node.Name = ResourceStrings.GetString(33742);
        }

        // With major 2 and minor 1, this gives "2", then the resource separator, then "1".
        node.Version = majorV + ResourceStrings.GetString(33697) + minorV;

        // This check comes last so that the error name replaces whichever name was chosen above.
        if (!success)
        {
            node.Name = ResourceStrings.GetString(33703);
            node.State = NetworkState.Error;
        }
    }
}

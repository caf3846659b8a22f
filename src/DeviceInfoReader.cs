/*
 * Reads four one-byte values from a device through the communication module (a family type, a
 * subfamily type, a major version and a minor version) and stores them on the node. FindName turns
 * the family pair into a display name. That name is used only when every read succeeded. Otherwise
 * the node is named "Unknown" and its state is set to NetworkNode.
 */
using DaliCommunicationModule;
using NetworkLayout;
using System;
using System.Text;

internal static class DeviceInfoReader
{
    private const ushort  DALIMB0 = 0x00;
    private const byte FAMILY_TYPE_ADDRESS = 0x19;
    private const byte FAMILY_SUBTYPE_ADDRESS = 0x1A;
    private const byte VERSION_MAJOR_ADDRESS = 0x09;
    private const byte VERSION_MINOR_ADDRESS = 0x0A;

    internal static void ReadDeviceInfo(DeviceNode node, IDaliCommunicationModule comm)
    {
        byte deviceAddress = ((DaliAddress)node.Address).Address;
        // Starts true and is ANDed with each read's result. One failed read marks the whole call
        // as failed, but the later reads still run.
        bool success = true;

        CommunicationData data;

        data = comm.Read(deviceAddress, DALIMB0, FAMILY_TYPE_ADDRESS, (byte)BlockLength._1BYTES);
        success &= data.Result == CommunicationResult.Success;
        int familyType = data.Data[0];
        
        data = comm.Read(deviceAddress, DALIMB0, FAMILY_SUBTYPE_ADDRESS, (byte)BlockLength._1BYTES);
        success &= data.Result == CommunicationResult.Success;
        int subFamilyType = data.Data[0];

        string name = FindName(familyType, subFamilyType);

        string version;
        data = comm.Read(deviceAddress, DALIMB0, VERSION_MAJOR_ADDRESS, (byte)BlockLength._1BYTES);
        success &= data.Result == CommunicationResult.Success;
        int versionMaj = data.Data[0];

        data = comm.Read(deviceAddress, DALIMB0, VERSION_MINOR_ADDRESS, (byte)BlockLength._1BYTES);
        success &= data.Result == CommunicationResult.Success;
        int versionMin = data.Data[0];

        // Joins the two bytes as decimal numbers, so a major of 3 and a minor of 12 give "3.12".
        version = versionMaj + "." + versionMin;

        // Version and family values are stored whether or not the reads succeeded; only Name and
        // State depend on success.
        node.Version = version;
        ((DaliNodeInfo)node.NodeInfo).FamilyType = familyType;
        ((DaliNodeInfo)node.NodeInfo).SubFamilyType = subFamilyType;

        if (success)
        {
            node.Name = name;
        }
        else
        {
            node.Name = "Unknown";
            node.State = NetworkLayout.NetworkState.NetworkNode;
        }
    }

    static string FindName(int familyType, int subFamilyType)
    {
        // Each branch matches one exact family/subfamily pair. Any other pair, such as family 0x01
        // or family 0x00 with subfamily 0x05, reaches the final "Unknown".
        if (familyType == 0x00 && subFamilyType == 0x00)
        {
            return ResourceStrings.GetString(39966);
        }
        if(familyType == 0x00 && subFamilyType == 0x01)
        {
            return "Error";
        }
        if (familyType == 0x00 && subFamilyType == 0x02)
        {
            return "Healthy";
        }
        if (familyType == 0x00 && subFamilyType == 0x03)
        {
            return "@Min";
        }
        if (familyType == 0x00 && subFamilyType == 0x04)
        {
            return "@Max";
        }
        if(familyType == 0x02 && subFamilyType == 0x0D)
        {
            return "Emergency";
        }
        if (familyType == 0x02 && subFamilyType == 0x0E)
        {
            return "Colour";
        }
        if (familyType == 0x04 && subFamilyType == 0x68)
        {
            return "SmartIL";
        }

        return "Unknown";
    }
}

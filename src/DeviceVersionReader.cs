/*
 * Reads a device's family and subfamily bytes and a four-byte version block through the
 * communication module, then stores the version text and family values on the node. FindName picks
 * a name from the family pair and the version. That name is applied only if all three reads
 * succeeded. Otherwise a fallback resource string is used and the state is set to NetworkNode.
 */
using DaliCommunicationModule;
using NetworkLayout;
using System;
using System.Text;

internal static class DeviceVersionReader
{
    private const ushort DALIMB0 = 0x00;
    private const byte FAMILY_TYPE_ADDRESS = 0x19;
    private const byte FAMILY_SUBTYPE_ADDRESS = 0x1A;
    private const byte VERSION_ADDRESS = 0x1D;

    internal static void ReadDeviceVersion(DeviceNode node, IDaliCommunicationModule comm)
    {
        byte deviceAddress = ((DaliAddress)node.Address).Address;
        // ANDed with each read's result, so any single failure triggers the fallback branch below.
        bool success = true;

        CommunicationData data;

        data = comm.Read(deviceAddress, DALIMB0, FAMILY_TYPE_ADDRESS, (byte)BlockLength._1BYTES);
        success &= data.Result == CommunicationResult.Success;
        int familyType = data.Data[0];
        
        data = comm.Read(deviceAddress, DALIMB0, FAMILY_SUBTYPE_ADDRESS, (byte)BlockLength._1BYTES);
        success &= data.Result == CommunicationResult.Success;
        int subFamilyType = data.Data[0];

        string version;
        // Reads four bytes at once; only bytes 1 and 2 are used, as major and minor.
        data = comm.Read(deviceAddress, DALIMB0, VERSION_ADDRESS, 4);
        success &= data.Result == CommunicationResult.Success;
        // Puts a resource-string prefix before major.minor, so bytes 1 and 4 give the prefix
        // followed by "1.4".
        version = ResourceStrings.GetString(40254) + data.Data[1] + "." + data.Data[2];

        // Comes after the version read because the name for family 0x00 depends on the version
        // bytes.
        string name = FindName(familyType, subFamilyType, data.Data[1], data.Data[2]);

        node.Version = version;
        ((DaliNodeInfo)node.NodeInfo).FamilyType = familyType;
        ((DaliNodeInfo)node.NodeInfo).SubFamilyType = subFamilyType;

        if (success)
        {
            node.Name = name;
        }
        else
        {
            node.Name = ResourceStrings.GetString(40252);
            node.State = NetworkLayout.NetworkState.NetworkNode;
        }
    }

    static string FindName(int familyType, int subFamilyType, int versionMaj, int versionMin)
    {
        if (familyType == 0x01 && subFamilyType == 0x02)
        {
            return ResourceStrings.GetString(40211);
        }
        if (familyType == 0x00 && subFamilyType == 0x01)
        {
            // Versions above 2.0 qualify: 2.1 and 3.0 do, while 2.0 and 1.5 fall back to the other
            // name.
            if (versionMaj > 2 || (versionMaj == 2 && versionMin > 0))
            {
                return ResourceStrings.GetString(40220);
            }
            return ResourceStrings.GetString(40204);
        }
        // Pairs other than the two matched above get the same string the caller uses when a read
        // fails.
        return ResourceStrings.GetString(40252);
    }
}

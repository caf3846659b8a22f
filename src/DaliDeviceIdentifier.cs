/*
 * Identifies the device at a node's DALI short address and fills in the node's name and version,
 * setting an error state when any counted read fails. IdentifyDevice first reads one byte of the
 * outdoor identification bank, and only the result code of that read decides the path. The outdoor
 * path reads the name and version as text from that bank. The battery path reads family,
 * sub-family and version bytes from bank 0, plus an input-selector byte, and maps them through
 * chains of name tables. Both paths fill the node before checking results, so a failure overwrites
 * the name already set, while the version stays as it was read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NetworkLayout;
using DaliCommunicationModule;

internal static class DaliDeviceIdentifier
{
    /// <summary>
    /// Bank 0 holds every identity byte the battery path reads, each at an offset taken from the
    /// constant table.
    /// </summary>
    private static ushort DALIMB0 = 0;
    private static byte FAMILY_TYPE_ADDRESS = (byte)ConstantTable.GetValue(106);
    private static byte FAMILY_SUB_TYPE_ADDRESS = (byte)ConstantTable.GetValue(107);
    private static byte VERSION_MAJOR_ADDRESS = (byte)ConstantTable.GetValue(105);
    private static byte VERSION_MINOR_ADDRESS = (byte)ConstantTable.GetValue(10);
    private static byte REVISION_ADDRESS = (byte)ConstantTable.GetValue(123);
    /// <summary>
    /// The outdoor presence probe reads offset 0 of this bank, the name starts at offset 3, and the
    /// version offset and both lengths come from the constant table.
    /// </summary>
    private static ushort OUTDOOR_IDENTIFICATION_MB = (ushort)ConstantTable.GetValue(125);
    private static byte OUTDOOR_PRESENT_OFFSET = 0;
    private static byte OUTDOOR_IDENTIFICATION_MB_OFFSET = 3;
    private static byte OUTDOOR_IDENTIFICATION_MB_LENGTH = (byte)ConstantTable.GetValue(10);
    private static byte OUTDOOR_VERSION_MB_OFFSET = (byte)ConstantTable.GetValue(126);
    private static byte OUTDOOR_VERSION_MB_LENGTH = (byte)ConstantTable.GetValue(12);
    /// <summary>
    /// This byte is read from its own bank, and it only changes the name for versions 2.2, 3.1 and
    /// 4.0 of family 0, sub-family 2.
    /// </summary>
    private const ushort INPUT_SELECTOR_MB = 53196;
    private const byte INPUT_SELECTOR_ADDRESS = 4;

    public static void IdentifyDevice(DeviceNode node, IDaliCommunicationModule comm)
    {
        // The cast throws InvalidCastException when node.Address is not a DaliAddress; the node is
        // then left unchanged.
        byte address = ((DaliAddress)node.Address).Address;
        if (OutdoorPresent(address, comm))
            SetOutdoorNodeInformation(node, comm);
        else
            SetBatteryNodeInformation(node, comm);
    }

    private static bool OutdoorPresent(byte shortAddress, IDaliCommunicationModule comm)
    {
        // A device that answers this one-byte read counts as outdoor whatever the byte's value;
        // any other result code sends the node down the battery path.
        CommunicationData data = comm.Read(shortAddress, OUTDOOR_IDENTIFICATION_MB, OUTDOOR_PRESENT_OFFSET, 1);
        return data.Result == CommunicationResult.Success;
    }

    private static void SetBatteryNodeInformation(DeviceNode node, IDaliCommunicationModule comm)
    {
        byte shortAddress;
        CommunicationData data;
        // resultOk starts true, and each &= keeps it true only while every read so far has
        // succeeded, so a single failure makes it false for the rest of the method.
        bool resultOk = true;
        int familyType = 0;
        int subFamilyType = 0;
        string version = null;
        shortAddress = ((DaliAddress)node.Address).Address;
        data = comm.Read(shortAddress, DALIMB0, FAMILY_TYPE_ADDRESS, 1);
        resultOk &= (data.Result == CommunicationResult.Success);
        familyType = data.Data[0];
        data = comm.Read(shortAddress, DALIMB0, FAMILY_SUB_TYPE_ADDRESS, 1);
        resultOk &= (data.Result == CommunicationResult.Success);
        subFamilyType = data.Data[0];
        data = comm.Read(shortAddress, DALIMB0, VERSION_MAJOR_ADDRESS, 1);
        resultOk &= (data.Result == CommunicationResult.Success);
        int major = data.Data[0];
        data = comm.Read(shortAddress, DALIMB0, VERSION_MINOR_ADDRESS, 1);
        resultOk &= (data.Result == CommunicationResult.Success);
        int minor = data.Data[0];
        // The two bytes are joined in decimal, so major 2 and minor 2 give "2.2", and major 12
        // with minor 0 gives "12.0", which matches no table entry.
        version = "" + major + "." + minor;
        data = comm.Read(shortAddress, DALIMB0, REVISION_ADDRESS, 4);
        resultOk &= (data.Result == CommunicationResult.Success);
        ((DaliNodeInfo)node.NodeInfo).FamilyType = familyType;
        ((DaliNodeInfo)node.NodeInfo).SubFamilyType = subFamilyType;
        data = comm.Read(shortAddress, INPUT_SELECTOR_MB, INPUT_SELECTOR_ADDRESS, 1);
        var inputSelect = data.Data[0];
        // The version alone is named, as "1.4"; only the family 0, sub-family 2 branch uses it.
        node.Name = GetBatteryNodeName(familyType, subFamilyType, version, inputSelect);
        node.Version = version;
        // On success, the mapped name and the read version stay; otherwise the name becomes the
        // no-device text and the state becomes Error, while the version keeps its read value.
        if (resultOk)
            return;
        node.Name = Utilities.Loc_No_Device;
        node.State = NetworkState.Error;
    }

    private static string GetBatteryNodeName(int familyType, int subFamilyType, string version, int inputSelect)
    {
        string deviceName = Utilities.Loc_No_Device;
        // Family 1 goes to the sub-family table, and family 0 with sub-family 1 gets a fixed name.
        // Family 0 with sub-family 2 goes to the version table, and any other pair, such as family
        // 0 with sub-family 3, keeps the no-device text.
        if (familyType == 1)
            deviceName = GetBatteryNodeSubFamilyName(subFamilyType);
        else if (familyType == 0 && subFamilyType == 1)
            deviceName = "DEVICE TYPE 0";
        else if (familyType == 0 && subFamilyType == 2)
            deviceName = GetBatteryNodeFamilyName(version, inputSelect);
        return deviceName;
    }

    private static string GetBatteryNodeSubFamilyName(int subFamilyType)
    {
        string name = string.Empty;
        // Sub-families 3, 4 and 5 are fixed numbers, a fourth value is compared against the
        // constant table, and anything else gets the no-device text.
        if (subFamilyType == 3)
            name = "EMERGENCY SMART3";
        else if (subFamilyType == 4)
            name = "EMERGENCY ON/OFF";
        else if (subFamilyType == 5)
            name = "EMERGENCY SMART1";
        else if (subFamilyType == ConstantTable.GetValue(12))
            name = "EMERGENCY \"EASY\"";
        else
            name = Utilities.Loc_No_Device;
        return name;
    }

    /// <summary>
    /// Any version string not listed here falls through to the no-device name.
    /// </summary>
    private static string GetBatteryNodeFamilyName(string version, int inputSelect)
    {
        string deviceName = string.Empty;
        if (
            version == "0.0" ||
            version == "1.0" ||
            version == "1.1" ||
            version == "1.2" ||
            version == "1.3"
        )
            deviceName = "WELRIREX NPS350W3MT";
        else if (version == "1.4" || version == "1.5")
            deviceName = "WELRIREX 840025";
        else if (version == "1.6" || version == "1.7")
            deviceName = "WELRIREX 840035";
        else if (version == "1.8" || version == "1.9")
            deviceName = "DEVICE TYPE 1";
        else if (version == "2.0" || version == "2.1")
            deviceName = "DEVICE TYPE 2";
        else if (version == "2.2")
        {
            // For versions 2.2, 3.1 and 4.0, only an input selector equal to the table constant
            // gives the master name; any other value gives the alternative in that branch.
            if (inputSelect == ConstantTable.GetValue(25))
                deviceName = "WELRIREX NPS350M3MT (MASTER)";
            else
                deviceName = "WELRIREX NPS350M3MT (SLAVE)";
        }
        else if (version == "2.3" || version == "3.0")
            deviceName = "WELRIREX NPS350M3MT (SLAVE)";
        else if (version == "3.1")
        {
            // Here the alternative is the generic type-3 name, the same one versions 3.2 to 3.4
            // get.
            if (inputSelect == ConstantTable.GetValue(25))
                deviceName = "WELRIREX NPS350M3MT  (MASTER)";
            else
                deviceName = "DEVICE TYPE 3";
        }
        else if (version == "3.2" || version == "3.3" || version == "3.4")
            deviceName = "DEVICE TYPE 3";
        else if (version == "3.5")
            deviceName = "DEVICE TYPE 4";
        else if (version == "4.0")
        {
            if (inputSelect == ConstantTable.GetValue(25))
                deviceName = "WELRIREX 840822 (MASTER)";
            else
                deviceName = "WELRIREX 840822 (SLAVE)";
        }
        else if (version == "4.1" || version == "4.2" || version == "4.3")
            deviceName = "WELRIREX 840822 (SLAVE)";
        else if (version == "4.4")
            deviceName = "DEVICE TYPE 5";
        else if (
            version == "5.0" ||
            version == "5.1" ||
            version == "5.2" ||
            version == "5.3" ||
            version == "6.0" ||
            version == "6.1" ||
            version == "6.2" ||
            version == "6.3" ||
            version == "6.4"
        )
            deviceName = "DEVICE TYPE 6";
        else
            deviceName = Utilities.Loc_No_Device;
        return deviceName;
    }

    private static void SetOutdoorNodeInformation(DeviceNode node, IDaliCommunicationModule comm)
    {
        byte shortAddress;
        CommunicationData data;
        bool resultOk = true;
        string version = null;
        string name = null;
        shortAddress = ((DaliAddress)node.Address).Address;
        data = comm.Read(shortAddress, OUTDOOR_IDENTIFICATION_MB, OUTDOOR_IDENTIFICATION_MB_OFFSET, OUTDOOR_IDENTIFICATION_MB_LENGTH);
        // The name is decoded with Encoding.Default, which is the system ANSI code page on .NET
        // Framework and UTF-8 on .NET Core. NUL characters are removed before the marker pairs are
        // replaced.
        name = System.Text.Encoding.Default.GetString(data.Data).Replace("\0", string.Empty);
        name = ReplaceWrongHexaToLetters(name);
        resultOk &= (data.Result == CommunicationResult.Success);
        node.Name = "" + name;
        data = comm.Read(shortAddress, OUTDOOR_IDENTIFICATION_MB, OUTDOOR_VERSION_MB_OFFSET, OUTDOOR_VERSION_MB_LENGTH);
        version = System.Text.Encoding.Default.GetString(data.Data);
        resultOk &= (data.Result == CommunicationResult.Success);
        node.Version = "" + version;
        
        // As in the battery path, a failed read replaces the decoded name with the no-device text
        // and sets Error, while the version keeps whatever was decoded.
        if (resultOk)
            return;

        node.Name = Utilities.Loc_No_Device;
        node.State = NetworkState.Error;
    }

    //cambia lo caratteri es. dalla stringa 'îá' li rimpiazza con la lettera giusta
    private static string ReplaceWrongHexaToLetters(string input)
    {
        string output = input;
        
        // Keys are distinct, so Add does not throw. Each key is a pair that starts with î, except
        // the lone î, which maps to ì when no pair matches at that place.
        var replacings = new Dictionary<string, string>();
        replacings.Add("îá", "è");
        replacings.Add("îè", "è");
        replacings.Add("î", "ì");
        replacings.Add("îé", "é");
        replacings.Add("îö", "ö");
        replacings.Add("îø", "ø");
        replacings.Add("îî", "î");
        replacings.Add("îê", "ê");
        replacings.Add("îù", "ù");
        replacings.Add("îß", "ß");
        
        // One pass over the input, the longest key first at each place, so the single character does
        // not split a pair and no replaced text is replaced again.
        output = Regex.Replace(output, string.Join("|", replacings.Keys.OrderByDescending(k => k.Length)), map => replacings[map.Value]);
        return output;
    }
}

/*
 * Checks single rules of the DALI communication module and handler one case at a time: scan
 * counts, memory-bank register caching, result mappings, version and device-type decoding,
 * settings selection and range checks. Most tests open a SimulatedBus, whose gear lines become the
 * bus file, and then drive either its handler or a separately connected module. Identify and Bank0
 * build a one-gear bus with bank 0 bytes placed by hand, so the identification tests vary only the
 * fields they check. Every SimulatedBus is opened in a using block, which disconnects its handler
 * and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using DaliCommunicationModule;
using DatabaseHandler;
using DraviRix.Dali;
using NetworkLayout;
using Xunit;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a module apart from the bus's handler. It is only called inside a SimulatedBus block,
    /// after that bus has pointed DALI_BUS at its file.
    /// </summary>
    private static IDaliCommunicationModule ConnectedModule()
    {
        var module = DaliCommunicationFactory.CreateDaliCommunicationModule();
        // A key without a port is stored bare like this, as the settings test's "36282" row shows.
        module.SelectedInterface = "36282";
        module.Connect();
        return module;
    }

    /// <summary>Bank 0 with family, sub-family and version where the device readers look for them, and the
    /// device type field of the identification.</summary>
    private static string Bank0(int family, int subFamily, int major, int minor, int deviceType = 0)
    {
        // 33 bytes cover indices 0 to 32, so the second copies of the version at 30 and 31 fit.
        var bank = new byte[33];
        bank[0] = 32;
        // Major and minor are written twice, at 9/10 and at 30/31, so both places readers look see
        // the same version; the cast keeps only the int's low byte.
        bank[9] = bank[30] = (byte)major;
        bank[10] = bank[31] = (byte)minor;
        bank[24] = (byte)deviceType;
        bank[25] = (byte)family;
        bank[26] = (byte)subFamily;
        // BitConverter gives pairs such as "20-00-…", and removing the dashes leaves the 66 hex
        // digits that follow a bank number in a gear line.
        return BitConverter.ToString(bank).Replace("-", "");
    }

    /// <summary>Identifies the gear at short address 0 of a bus that holds only it.</summary>
    private static DeviceNode Identify(string types, string version, string bank0)
    {
        // The gear line puts short address 0, the device-type answer, the version answer and bank
        // 0 as "0:" plus hex in fixed positions.
        using (var bus = new SimulatedBus("0x300000 0 " + types + " " + version + " 0x0000 0:" + bank0))
        {
            var busNode = new NetworkNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(255) };
            // The dictionary marks only short address 0 for identification, and the handler fills
            // busNode with what it finds.
            bus.Handler.InitAndIdentifyDevices(new Dictionary<byte, bool> { { 0, true } }, busNode);
            // The device is found one level below the bus node's first child. The node is read
            // after the bus is disposed, so tests use only what identification stored in it.
            return (DeviceNode)busNode.Nodes[0].Nodes[0];
        }
    }

    [Theory]
    [InlineData(0, NumberOfDevices.Zero)]
    [InlineData(1, NumberOfDevices.One)]
    [InlineData(3, NumberOfDevices.Multiple)]
    public void ScanByRandomAddressCountsTheGear(int gear, NumberOfDevices expected)
    {
        // Take(0) gives an empty bus, so the three rows cover none, one and all three gear of
        // ThreeGear.
        using (new SimulatedBus(JobTests.ThreeGear.Take(gear).ToArray()))
        {
            Assert.Equal(expected, ConnectedModule().ScanByRandomAddress());
        }
    }

    /// <summary>Two and more give Multiple: see the scan's job test.</summary>
    [Theory]
    [InlineData(1, NumberOfDevices.Zero)]
    [InlineData(2, NumberOfDevices.One)]
    public void ScanByShortAddressCountsTheGearWithoutShortAddress(int gear, NumberOfDevices expected)
    {
        using (var bus = new SimulatedBus(JobTests.ThreeGear.Take(gear).ToArray()))
        {
            // With the first gear alone, nothing lacks a short address; adding the second makes
            // one uncommissioned gear.
            Assert.Equal(expected, bus.Scan().UncommissionedDevices);
        }
    }

    [Fact]
    public void LunatoneCommissioningOnABusWithoutGearPutsTheDriversDefaultAddressBack()
    {
        using (var bus = new SimulatedBus(SimulatedBus.LunatoneInterface, "00000001", new string[0]))
        {
            // Captured before commissioning, because the assertion is that the static default
            // comes back unchanged after a run on an empty bus.
            var defaultAddress = DaliObjectBase.DefaultAddress;

            bus.Handler.CommissionAllDevices();

            Assert.Equal(defaultAddress, DaliObjectBase.DefaultAddress);
        }
    }

    [Fact]
    public void GearSharingAShortAddressCountAsSeveral()
    {
        // Both lines carry short address 5, so the scan sees more than one gear at that address.
        using (var bus = new SimulatedBus("0x300000 5 6 0x08 0x0000", "0x400000 5 6 0x08 0x0000"))
        {
            Assert.Equal(NumberOfDevices.Multiple, bus.Scan().DevicesByShortAddress[5]);
        }
    }

    /// <summary>After a read of bank 0x3200 at offset 4 of gear 5, DTR1 is changed behind the cache's back to a
    /// bank no gear has: a read whose registers are sent again succeeds, one that takes them from the cache fails.</summary>
    [Theory]
    [InlineData(5, 0x3200, 4, false, true)]
    [InlineData(5, 0x3200, 5, false, false)]
    [InlineData(6, 0x3200, 5, false, true)]
    [InlineData(5, 0x0000, 5, false, true)]
    [InlineData(5, 0x3200, 5, true, true)]
    public void MemoryTransferSendsTheBankRegistersAgainOnlyWhenTheCacheCannotHold(byte shortAddress, int bank, byte offset, bool reset, bool sentAgain)
    {
        using (new SimulatedBus("0x300000 5 6 0x08 0x0000 0:1A0000000000 0x3200:450000010103", "0x400000 6 6 0x08 0x0000 0x3200:450000010103"))
        {
            var module = ConnectedModule();
            // This first read loads gear 5's bank registers and the cache with bank 0x3200.
            Assert.Equal(CommunicationResult.Success, module.Read(5, 0x3200, 4, 1).Result);
            // Sent outside the read path, so the cached registers no longer match the gear.
            module.CommandSend(255, 0x111, 0x64);
            // The fifth row expects Success after ResetDtr, so a reset forces the registers to be
            // sent again.
            if (reset)
                module.ResetDtr();

            var read = module.Read(shortAddress, (ushort)bank, offset, 1);

            // Only row two expects NoDataAvail: same gear and bank, offset 5, no reset. A changed
            // gear, bank or reset, and row one's repeated offset 4, all expect Success.
            Assert.Equal(sentAgain ? CommunicationResult.Success : CommunicationResult.NoDataAvail, read.Result);
        }
    }

    /// <summary>A send that fails while the cache changes to bank 0 leaves the gear's DTR1 unknown; the next read
    /// of bank 0 sends it again instead of reading the bank that DTR1 then selects.</summary>
    [Fact]
    public void MemoryTransferSendsTheBankRegistersAgainAfterAFailedSend()
    {
        using (new SimulatedBus("0x300000 5 6 0x08 0x0000 0:1A0000000000 0x3200:450000010103"))
        {
            var module = ConnectedModule();
            Assert.Equal(CommunicationResult.Success, module.Read(5, 0x3200, 4, 1).Result);
            // While disconnected, the bank 0 read fails after the cache may already have switched
            // to bank 0.
            module.Disconnect();
            Assert.NotEqual(CommunicationResult.Success, module.Read(5, 0x0000, 5, 1).Result);
            module.Connect();
            // DTR1 is changed again, so a cache that trusted the failed send would read the wrong
            // bank.
            module.CommandSend(255, 0x111, 0x64);

            // Success here shows that the bank 0 registers were sent again.
            Assert.Equal(CommunicationResult.Success, module.Read(5, 0x0000, 5, 1).Result);
        }
    }

    [Theory]
    [InlineData(DaliResults.OK, CommunicationResult.Success)]
    [InlineData(DaliResults.NoDataAvail, CommunicationResult.NoDataAvail)]
    [InlineData(DaliResults.Collision, CommunicationResult.Collision)]
    [InlineData(DaliResults.NotSupported, CommunicationResult.Unimplemented)]
    [InlineData(DaliResults.Timeout, CommunicationResult.Fail)]
    [InlineData(DaliResults.Error, CommunicationResult.Fail)]
    public void DriverResultsMapToCommunicationResults(DaliResults result, CommunicationResult expected)
    {
        // Timeout and Error both become Fail, and NotSupported maps to Unimplemented.
        Assert.Equal(expected, DaliResultHelper.GetResultsEnum(result));
    }

    [Theory]
    [InlineData(MessageType.Read, 5, 0, Result.Success)]
    [InlineData(MessageType.Read, 7, 0, Result.FrameError)]
    [InlineData(MessageType.Read, 6, 0, Result.FrameCollision)]
    [InlineData(MessageType.Command, 5, 0x7FFF, Result.Undefined)]
    public void SendMapsTheBusResultToTheMessageResult(MessageType type, byte shortAddress, int command, Result expected)
    {
        // One gear answers at 5, two at 6 and none at 7, giving one answer, colliding answers and
        // no frame.
        using (var bus = new SimulatedBus("0x300000 5 6 0x08 0x0000 0:1A00A5", "0x400000 6 6 0x08 0x0000 0:1B00B1", "0x500000 6 6 0x08 0x0000 0:1C00C2"))
        {
            // One command word and a one-byte answer; 0x7FFF is the command expected to give
            // Undefined.
            var message = new CommunicationMessage { Type = type, Node = SimulatedBus.Device(shortAddress), NrOfBytes = 1, Cmd = new[] { command } };

            // The result is taken from the handler's last message after the send.
            Assert.Equal(expected, bus.Send(message).Result);
        }
    }

    [Theory]
    [InlineData(5, true, Result.Success)]
    [InlineData(7, true, Result.NoDataAvail)]
    [InlineData(5, false, Result.Fail)]
    public void NetworkStatusMapsTheAnswerOfTheGear(byte shortAddress, bool connected, Result expected)
    {
        using (var bus = new SimulatedBus(JobTests.ThreeGear))
        {
            // Nullable, so if the event is never raised the result stays null and the equality
            // fails.
            Result? result = null;
            bus.Handler.NetworkStatusCheckDone += (s, e) => result = e.Result;
            // Disconnecting before the check gives the Fail row.
            if (!connected)
                bus.Handler.Disconnect();

            // ThreeGear has a short address only at 5, as the SetAddress test's scan shows, so 7
            // gets no answer.
            bus.Handler.CheckNetworkStatus(SimulatedBus.Device(shortAddress));

            Assert.Equal(expected, result);
        }
    }

    [Theory]
    [InlineData(0x6432, true, false, 0x3200)]
    [InlineData(0x3200, false, false, 0x6432)]
    [InlineData(0x6432, true, true, 0x6432)]
    [InlineData(0x0000, true, false, 0x0000)]
    [InlineData(0x0000, false, false, 0x0000)]
    public void MemoryBankNumbersConvertBetweenSubBankAndDali2Form(int bank, bool toBusu, bool supportsSubMemoryBanks, int expected)
    {
        // Toward the Busu form, 0x6432 becomes 0x3200, and 0x3200 converts back to 0x6432. With
        // sub-bank support, or for bank 0, the number stays as given.
        Assert.Equal(expected, MemoryBankConverter.ConvertMemorybankNumber((ushort)bank, toBusu, supportsSubMemoryBanks));
    }

    [Theory]
    [InlineData("35491", "COM7", "35491:COM7")]
    [InlineData("36282", null, "36282")]
    [InlineData(null, null, null)]
    public void SettingsSelectTheChosenInterfaceAndPort(string interfaceKey, string port, string expected)
    {
        var module = DaliCommunicationFactory.CreateDaliCommunicationModule();
        // The layer wraps the module, so writing the layer's Settings is what sets
        // module.SelectedInterface.
        var layer = new DaliCommLayer(MemoryBanksDatabaseHandler.Instance, module, new Utility.Types.CancellationToken());
        var settings = layer.Settings;
        // The first value of the first group is the interface selection.
        var selection = settings.Groups[0].Values[0];
        selection.ChosenValue = selection.Items.FirstOrDefault(i => i.Value == interfaceKey);
        // The port is the chosen interface's first sub-selection and is appended after a colon, as
        // in 35491:COM7.
        if (port != null)
            selection.ChosenValue.Items[0].ChosenValue = new ItemValue { Name = port, Value = port };

        // Settings is read, changed and written back; only this assignment applies it.
        layer.Settings = settings;

        Assert.Equal(expected, module.SelectedInterface);
    }

    [Fact]
    public void SetAddressRefusesAShortAddressAbove63()
    {
        using (var bus = new SimulatedBus(JobTests.ThreeGear))
        {
            bool? set = null;
            bus.Handler.AddressSet += (s, e) => set = e.Result;

            // 64 is one past the highest short address, 63.
            bus.Handler.SetAddress(SimulatedBus.Device(5), new NetworkLayout.DaliAddress(64));

            Assert.False(set);
            // The rescan still lists gear only at 5, so the refused call moved nothing.
            Assert.Equal(new byte[] { 5 }, bus.Scan().DevicesByShortAddress.Keys);
        }
    }

    [Theory]
    [InlineData(true, 64, 0, "shortAddress")]
    [InlineData(true, 5, 16, "groupNumber")]
    [InlineData(false, 5, -1, "groupNumber")]
    [InlineData(false, 64, 0, "shortAddress")]
    public void GroupCallsRefuseAddressesAndGroupsOutOfRange(bool add, byte shortAddress, int group, string parameter)
    {
        var module = DaliCommunicationFactory.CreateDaliCommunicationModule();

        // The module is never connected, so the exception comes from the argument check alone.
        var error = Assert.Throws<ArgumentOutOfRangeException>(() => add ? module.AddToGroup(shortAddress, group) : module.RemoveFromGroup(shortAddress, group));

        Assert.Equal(parameter, error.ParamName);
        // The message prefix comes from resources: DaliText4 for the short address, DaliText3 for
        // the group.
        Assert.StartsWith(parameter == "shortAddress" ? DaliResources.DaliText4 : DaliResources.DaliText3, error.Message);
    }

    [Theory]
    [InlineData("6", NetworkLayout.DeviceType.Family3)]
    [InlineData("8", NetworkLayout.DeviceType.Colour)]
    [InlineData("9", NetworkLayout.DeviceType.Dt9)]
    [InlineData("51", NetworkLayout.DeviceType.Family4)]
    [InlineData("2", NetworkLayout.DeviceType.Family2)]
    [InlineData("1", NetworkLayout.DeviceType.Unknown)]
    [InlineData("1,6", NetworkLayout.DeviceType.Emergency)]
    [InlineData("0", NetworkLayout.DeviceType.Family1)]
    public void DeviceTypeAnswersDecodeToNodeDeviceTypes(string types, NetworkLayout.DeviceType expected)
    {
        // Single requires exactly one decoded type. "1,6" yields Emergency alone, while "1" alone
        // yields Unknown.
        Assert.Equal(expected, Identify(types, "0x08", Bank0(0, 0, 1, 0, deviceType: 1)).DeviceType.Single());
    }

    [Theory]
    [InlineData("0x08", 2, 0, MemorybankType.Busu)]
    [InlineData("0x09", 2, 1, MemorybankType.Busu)]
    [InlineData("1", 1, 0, MemorybankType.Legacy)]
    [InlineData("0xFF", 255, null, MemorybankType.Busu)]
    public void VersionNumberDecodesToDaliVersionAndMemoryBankType(string version, int major, int? minor, MemorybankType memorybankType)
    {
        // Only the version answer varies; types "6" and bank 0 version 1.0 stay fixed.
        var node = Identify("6", version, Bank0(0, 0, 1, 0));
        var info = (DaliNodeInfo)node.NodeInfo;

        // 0x08 reads as 2.0, 0x09 as 2.1, "1" as 1.0 with Legacy banks, and 0xFF as major 255 with
        // minor null.
        Assert.Equal(new int?[] { major, minor }, new[] { info.SupportedDaliVersionMajor, info.SupportedDaliVersionMinor });
        Assert.Equal(memorybankType, node.MemorybankType);
    }

    /// <summary>DALI-1 gear without identification bank are named by the reader of their device type.</summary>
    [Theory]
    [InlineData("0", 2, 0x0D, 1, 0, "Emergency")]
    [InlineData("0", 0, 3, 1, 0, "@Min")]
    [InlineData("0", 9, 9, 1, 0, "Unknown")]
    [InlineData("2", 0, 1, 2, 1, "40220")]
    [InlineData("2", 0, 1, 3, 0, "40220")]
    [InlineData("2", 0, 1, 1, 5, "40204")]
    [InlineData("2", 1, 2, 1, 0, "40211")]
    [InlineData("6", 1, 4, 1, 0, "EMERGENCY ON/OFF")]
    [InlineData("6", 0, 1, 1, 0, "DEVICE TYPE 0")]
    [InlineData("6", 0, 2, 1, 4, "WELRIREX 840025")]
    [InlineData("51", 10, 10, 1, 0, "33772")]
    [InlineData("51", 10, 9, 1, 0, "33742")]
    public void DeviceReadersNameTheGearByFamilySubFamilyAndVersion(string types, int family, int subFamily, int major, int minor, string name)
    {
        // Version answer "1" keeps the gear DALI-1, so family, sub-family and bank 0's version
        // pick the name. For types "2", family 0, sub-family 1, versions 2.1 and 3.0 both give
        // "40220", while 1.5 gives "40204".
        Assert.Equal(name, Identify(types, "1", Bank0(family, subFamily, major, minor, deviceType: 1)).Name);
    }

    /// <summary>An outdoor unit (its identification bank answers) has the letters its name was stored with
    /// replaced once, a pair before the single character.</summary>
    [Fact]
    public void OutdoorNamesHaveTheirWrongLettersReplacedOnce()
    {
        var name = new byte[10];
        // Encoding.Default decides the byte count, and the ten-byte buffer leaves zero bytes after
        // the name.
        System.Text.Encoding.Default.GetBytes("B\u00EE\u00E9\u00EE\u00EE").CopyTo(name, 0);
        // A leading space separates this 0xCF02 entry from bank 0's entry on the same gear line.
        var outdoorBank = " 0xCF02:000000" + BitConverter.ToString(name).Replace("-", "") + "312E302E3000";

        var node = Identify("6", "1", Bank0(0, 0, 1, 0, deviceType: 1) + outdoorBank);

        // The five stored characters come back as three.
        Assert.Equal("B\u00E9\u00EE", node.Name);
    }
}

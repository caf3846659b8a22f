using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommLayerInterface;
using DaliCommunicationModule;
using NetworkLayout;
using Xunit;

/// <summary>One test a job, reached through the factory as the host reaches it, on the simulated bus.</summary>
public class JobTests
{
    /// <summary>Gear A at short address 5 in groups 0 and 1, gear B and C without short address.</summary>
    private static readonly string[] ThreeGear =
    {
        "0x300000 5 6 0x08 0x0003 0:1A00A5",
        "0x100000 - 6 0x08 0x0000 0:1A00B1",
        "0x200000 - 6 0x08 0x0000 0:1A00C2"
    };

    private static DeviceNode Device(byte shortAddress) => new DeviceNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(shortAddress) };

    [Fact]
    public void SettingsListInterfacesWithPortsAndCommandTableHoldsCommands()
    {
        var handler = DaliCommunicationFactory.CreateDaliCommHandler();

        var interfaces = handler.Settings.Groups[0].Values[0].Items;
        Assert.Equal(new[] { "36282", "35491", "35467", "35689", "35661", "36468" }, interfaces.Select(i => i.Value));
        Assert.All(interfaces, i => Assert.Equal("Port settings", i.Items.Single().Name));
        Assert.Equal("00000001", interfaces.Last().Items[0].Items.Single().Value);

        var commands = (DaliCommands)handler.GetCommands();
        Assert.Equal(new[] { 1, 2, 5, 6, 8, 0, -1, 0xA0 }, new[] { commands.LightControl.Up, commands.LightControl.Down, commands.LightControl.Max,
            commands.LightControl.Min, commands.LightControl.On, commands.LightControl.Off, commands.LightControl.DirectArcPower, commands.LightControl.QueryActualLevel });
        var names = commands.Table.Rows.Cast<DataRow>().Select(r => (string)r[1]).ToList();
        Assert.Contains("READ_MEMORY_LOCATION", names);
        Assert.Contains("INITIALISE", names);
        Assert.Equal(0x101, commands.SetDtr);
    }

    [Fact]
    public void CommissionAllGivesEveryGearItsOwnShortAddress()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            List<byte> commissioned = null;
            DiscoveredDevices found = null;
            bus.Handler.CommissioningDone += (s, e) => commissioned = e.CommissionedDevices;
            bus.Handler.ScanByShortAddressDone += (s, e) => found = e.DiscoveredDevices;

            bus.Handler.CommissionAllDevices();
            bus.Handler.ScanByShortAddress();

            Assert.Equal(3, commissioned.Distinct().Count());
            Assert.Equal(commissioned.OrderBy(a => a), found.DevicesByShortAddress.Keys.OrderBy(a => a));
        }
    }

    [Fact]
    public void ScanByShortAddressFindsAddressedGearAndTheUnaddressed()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            DiscoveredDevices found = null;
            bus.Handler.ScanByShortAddressDone += (s, e) => found = e.DiscoveredDevices;

            bus.Handler.ScanByShortAddress();

            Assert.Equal(NumberOfDevices.One, found.DevicesByShortAddress.Single(d => d.Key == 5).Value);
            Assert.Equal(NumberOfDevices.One, found.UncommissionedDevices);
        }
    }

    [Fact]
    public void SendReadsTheMemoryBankOfTheAddressedGear()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            bus.Handler.Send(new CommunicationMessage { Type = MessageType.Read, Node = Device(5), DC = 0, Addr = 0, NrOfBytes = 3 });

            var message = bus.Handler.GetLastMessage();
            Assert.Equal(Result.Success, message.Result);
            Assert.Equal(new byte[] { 0x1A, 0x00, 0xA5 }, message.Data);
        }
    }

    [Fact]
    public void QueryGroupsPutsTheDeviceIntoItsGroups()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var network = new NetworkNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(0) };
            var device = Device(5);
            network.AddNode(device);

            Assert.True(bus.Handler.QueryGroups(network));

            Assert.Equal(new[] { true, true, false }, network.Groups.Take(3).Select(g => g.Nodes.Contains(device)));
        }
    }

    [Fact]
    public void LunatoneInterfaceConnectsReadsTheAddressedGearAndCommissionsOneDevice()
    {
        using (new SimulatedBus(ThreeGear))
        {
            var module = DaliCommunicationFactory.CreateDaliCommunicationModule();
            module.SelectedInterface = SimulatedBus.LunatoneSelection;
            module.Connect();
            try
            {
                Assert.True(module.IsConnected);
                Assert.Equal(new byte[] { 0x1A, 0x00, 0xA5 }, module.Read(5, 0, 0, 3).Data);

                Assert.Equal((byte)0, module.CommissionSingleDevice());
                Assert.Equal(new[] { (byte)0 }, module.ScanByShortAddress().DevicesByShortAddress.Keys);
            }
            finally
            {
                module.Disconnect();
            }
        }
    }

    [Fact]
    public void AddToNewGroupTakesTheFirstGroupNoGearAnswersOn()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var network = new NetworkNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(0) };
            var device = Device(5);
            network.AddNode(device);
            bus.Handler.QueryGroups(network);

            Assert.True(bus.Handler.AddToNewGroup(network, device, GroupType.Dali));

            Assert.Contains(device, network.Groups[2].Nodes);
            Assert.Equal(new[] { true, true, true }, network.Groups.Take(3).Select(g => g.Nodes.Contains(device)));
        }
    }

    [Fact]
    public void SetAddressMovesTheGearToTheNewShortAddress()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var device = Device(5);
            bool? set = null;
            DiscoveredDevices found = null;
            bus.Handler.AddressSet += (s, e) => set = e.Result;
            bus.Handler.ScanByShortAddressDone += (s, e) => found = e.DiscoveredDevices;

            bus.Handler.SetAddress(device, new NetworkLayout.DaliAddress(9));
            bus.Handler.ScanByShortAddress();

            Assert.True(set);
            Assert.Equal(9, ((NetworkLayout.DaliAddress)device.Address).Address);
            Assert.Equal(new byte[] { 9 }, found.DevicesByShortAddress.Keys);
        }
    }
}

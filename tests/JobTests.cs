/*
 * Tests each job of the DALI communication handler that DaliCommunicationFactory creates, running
 * it against a SimulatedBus built from gear description strings such as ThreeGear. Each test opens
 * its own bus in a using block, so gear state never carries from one test to the next. A test
 * drives the handler either directly or through bus.Send. It then checks the handler's return
 * value, the arguments of the event the job raises, or both. Jobs that change addresses or groups
 * are also checked by scanning or reading the bus again, so a job that only reports success
 * without changing the gear fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CommLayerInterface;
using DaliCommunicationModule;
using NetworkLayout;
using Xunit;

/// <summary>One test a job, reached through the factory as the host reaches it, on the simulated bus.</summary>
public class JobTests
{
    /// <summary>Gear A at short address 5 in groups 0 and 1, gear B and C without short address.</summary>
    internal static readonly string[] ThreeGear =
    {
        "0x300000 5 6 0x08 0x0003 0:1A00A5 0xCF01:0000000100",
        "0x100000 - 6 0x08 0x0000 0:1A00B1",
        "0x200000 - 6 0x08 0x0000 0:1A00C2"
    };

    /// <summary>A DALI-2 gear at short address 0 whose identification bank follows stubs/memorybanks.txt.</summary>
    private const string IdentifiedGear = "0x3A1F00 0 6 0x08 0x0000"
        + " 0:2000CF000000000000020111223344556677880302000000060103000041313030"
        + " 0x3200:45000001010331323334353637383930313204074200064C454420445249564552203335570000 0xCF01:0000000100";

    /// <summary>
    /// Delegates to SimulatedBus.Device; the identification test casts the result's NodeInfo to
    /// DaliNodeInfo, so the node comes with one.
    /// </summary>
    private static DeviceNode Device(byte shortAddress) => SimulatedBus.Device(shortAddress);

    /// <summary>
    /// Runs a fresh scan and returns the short addresses that answered, sorted ascending, so
    /// assertions compare against fixed arrays in any dictionary order; on an untouched ThreeGear
    /// bus this is {5}, since gear B and C have none.
    /// </summary>
    private static byte[] ShortAddresses(SimulatedBus bus) => bus.Scan().DevicesByShortAddress.Keys.OrderBy(a => a).ToArray();

    [Fact]
    public void SettingsListInterfacesWithPortsAndCommandTableHoldsCommands()
    {
        var handler = DaliCommunicationFactory.CreateDaliCommHandler();

        // The first value of the first settings group lists the interfaces; the Values are
        // compared in order, so adding or reordering an interface breaks this assertion.
        var interfaces = handler.Settings.Groups[0].Values[0].Items;
        Assert.Equal(new[] { "36282", "35491", "35467", "35689", "35661", "36468" }, interfaces.Select(i => i.Value));
        Assert.All(interfaces, i => Assert.Equal("Port settings", i.Items.Single().Name));
        // The last interface's port setting defaults to 00000001, the same port string the
        // Lunatone test passes when it opens its bus.
        Assert.Equal("00000001", interfaces.Last().Items[0].Items.Single().Value);

        var commands = (DaliCommands)handler.GetCommands();
        // All eight light control codes are checked as one array; DirectArcPower is -1, the value
        // the command tests put in Cmd with the level carried in Data.
        Assert.Equal(new[] { 1, 2, 5, 6, 8, 0, -1, 0xA0 }, new[] { commands.LightControl.Up, commands.LightControl.Down, commands.LightControl.Max,
            commands.LightControl.Min, commands.LightControl.On, commands.LightControl.Off, commands.LightControl.DirectArcPower, commands.LightControl.QueryActualLevel });
        // Column 1 of each command table row holds the command's name.
        var names = commands.Table.Rows.Cast<DataRow>().Select(r => (string)r[1]).ToList();
        Assert.Contains("READ_MEMORY_LOCATION", names);
        Assert.Contains("INITIALISE", names);
        Assert.Equal(0x101, commands.SetDtr);
    }

    [Fact]
    public void ConnectedPortsAreTheUsbInterfacePortsFollowedByTheSerialPorts()
    {
        var handler = DaliCommunicationFactory.CreateDaliCommHandler();
        // The port names under the first interface's port settings; GetConnectedPorts must list
        // these first, in this order, then the machine's serial ports.
        var usbPorts = handler.Settings.Groups[0].Values[0].Items[0].Items[0].Items.Select(p => p.Name);
        var expected = usbPorts.Concat(SerialPort.GetPortNames()).ToList();

        Assert.Equal(expected, handler.GetConnectedPorts().Select(p => p.Name).ToList());
        // With no ports at all, FirstOrDefault and the ?. both yield null, so the assertion still
        // holds.
        Assert.Equal(expected.FirstOrDefault(), handler.GetPortOfFirstConnectedInterface()?.Name);
        // Every listed port counts as found for this interface, and an unknown name does not.
        Assert.All(expected, port => Assert.True(handler.FindSelectedPort(port, SimulatedBus.DaliBusterInterface)));
        Assert.False(handler.FindSelectedPort("no port", SimulatedBus.DaliBusterInterface));
    }

    [Fact]
    public void ConnectAndDisconnectReportTheConnectionStatus()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var changes = new List<InterfaceConnectionStatus>();
            bus.Handler.ConnectionStatusChanged += (s, e) => changes.Add(e.Status);

            // A newly opened bus starts connected, and no event was raised for that, since the
            // handler is watched only from here on.
            Assert.Equal(InterfaceConnectionStatus.Connected, bus.Handler.GetConnectionStatus().InterfaceConnectionStatus);
            // Disconnect returns false here; the test pins that value together with the status
            // that follows it.
            Assert.False(bus.Handler.Disconnect());
            Assert.Equal(InterfaceConnectionStatus.Disconnected, bus.Handler.GetConnectionStatus().InterfaceConnectionStatus);
            Assert.Equal(InterfaceConnectionStatus.Connected, bus.Handler.Connect());
            // One event per change, in the order the changes happened.
            Assert.Equal(new List<InterfaceConnectionStatus> { InterfaceConnectionStatus.Disconnected, InterfaceConnectionStatus.Connected }, changes);
        }
    }

    [Fact]
    public void SettingsWindowAnsweredWithOkReconnectsToTheChosenInterface()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            // The window is answered as the example answers it: its first entry selected, OK pressed.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            // ShowSettingsWindow blocks in a modal dialog, so this WinForms timer, ticking on the
            // same thread inside the dialog's message loop, answers it after 200 ms.
            timer.Tick += (s, e) =>
            {
                // Stopped first so the tick cannot fire again while the dialog is closing.
                timer.Stop();
                // ToList copies the open forms, because pressing OK closes a form and changes
                // Application.OpenForms during the loop.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Controls.OfType<ListBox>().First().SelectedIndex = 0;
                    form.AcceptButton.PerformClick();
                }
            };
            timer.Start();

            bus.Handler.ShowSettingsWindow();

            Assert.Equal(InterfaceConnectionStatus.Connected, bus.Handler.GetConnectionStatus().InterfaceConnectionStatus);
            // After reconnecting, the scan still finds gear A at 5, so the gear's state outlives
            // the reopened interface.
            Assert.Equal(new byte[] { 5 }, ShortAddresses(bus));
        }
    }

    [Fact]
    public void SendReadsTheMemoryBankOfTheAddressedGear()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            // Reads three bytes from offset 0 of bank 0; ThreeGear gives gear A the bytes 1A 00 A5
            // there.
            var message = bus.Send(new CommunicationMessage { Type = MessageType.Read, Node = Device(5), DC = 0, Addr = 0, NrOfBytes = 3 });

            Assert.Equal(Result.Success, message.Result);
            Assert.Equal(new byte[] { 0x1A, 0x00, 0xA5 }, message.Data);
        }
    }

    [Fact]
    public void SendWritesAMemoryBankThatReadsBack()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            // Writes byte 7 at offset 4 of bank 0xCF01, then reads that one byte back, so the
            // write must really land in the gear's bank.
            var write = bus.Send(new CommunicationMessage { Type = MessageType.Write, Node = Device(5), DC = 0xCF01, Addr = 4, Data = new byte[] { 7 } });
            var read = bus.Send(new CommunicationMessage { Type = MessageType.Read, Node = Device(5), DC = 0xCF01, Addr = 4, NrOfBytes = 1 });

            Assert.Equal(Result.Success, write.Result);
            Assert.Equal(new byte[] { 7 }, read.Data);
        }
    }

    [Fact]
    public void SendCommandSetsTheLevelThatAQueryReturns()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            // Cmd -1 is DirectArcPower, which takes its level from Data, here 100.
            bus.Send(new CommunicationMessage { Type = MessageType.Command, Node = Device(5), Cmd = new[] { -1 }, Data = new byte[] { 100 } });
            // 0xA0 is QueryActualLevel; its answer comes back in Data.
            var query = bus.Send(new CommunicationMessage { Type = MessageType.Command, Node = Device(5), Cmd = new[] { 0xA0 } });

            Assert.Equal(Result.Success, query.Result);
            Assert.Equal(new byte[] { 100 }, query.Data);
        }
    }

    [Fact]
    public void SendSetHardwareIsQueuedAndLeavesThePowerOfAnUnswitchableInterface()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            // SetHardware with Cmd 0 and Data 0 is meant to switch bus power; this interface
            // cannot, so the gear must still answer the scan afterwards.
            var message = new CommunicationMessage { Type = MessageType.SetHardware, Cmd = new[] { 0 }, Data = new byte[] { 0 } };

            // Send hands back the very message it was given, with Result filled in.
            Assert.Same(message, bus.Send(message));
            Assert.Equal(Result.Success, message.Result);
            Assert.Equal(new byte[] { 5 }, ShortAddresses(bus));

            // Disconnected, the message is not run and says so.
            bus.Handler.Disconnect();
            // The same message object is sent again, so its earlier Success is overwritten; Send
            // resets the result even when it does not run the message.
            Assert.Equal(Result.Undefined, bus.Send(message).Result);
        }
    }

    [Fact]
    public void InitializeCommunicationOpensInitialiseStateAndFinalizeEndsIt()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var events = new List<string>();
            bus.Handler.CommInitializationDone += (s, e) => events.Add("init " + e.Success);
            bus.Handler.CommFinalizationDone += (s, e) => events.Add("final " + e.Success);
            // A node at address 255 stands for the whole bus; the same node is passed to both
            // InitializeCommunication and FinalizeCommunication.
            var busNode = new NetworkNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(255) };
            // Command 0x104 goes to the whole bus, so every gear in initialise state answers at
            // once, and the answers collide.
            var compare = new CommunicationMessage { Type = MessageType.Command, Node = busNode, Cmd = new[] { 0x104 } };
            var dtr0 = new CommunicationMessage { Type = MessageType.Command, Node = Device(5), Cmd = new[] { 0x98 } };

            // In initialise state the three gear answer COMPARE at once; after finalising none does.
            bus.Handler.InitializeCommunication(busNode, ReadWriteStatus.ReadWrite);
            Assert.Equal(Result.FrameCollision, bus.Send(compare).Result);
            // While initialise state is open, command 0x98 to gear A answers 0x80.
            Assert.Equal(new byte[] { 0x80 }, bus.Send(dtr0).Data);

            bus.Handler.FinalizeCommunication(busNode);
            // After finalising, no gear answers and the reply is a frame error.
            Assert.Equal(Result.FrameError, bus.Send(compare).Result);
            // Each job raises its own done event exactly once, and both report success.
            Assert.Equal(new[] { "init True", "final True" }, events);
        }
    }

    [Fact]
    public void CommissionSingleDeviceGivesOneGearShortAddressZero()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            List<byte> commissioned = null;
            bus.Handler.CommissioningDone += (s, e) => commissioned = e.CommissionedDevices;

            // Only one gear gets an address, 0; the scan finds nothing else, so gear A has also
            // lost its 5.
            bus.Handler.CommissionSingleDevice();

            Assert.Equal(new byte[] { 0 }, commissioned);
            Assert.Equal(new byte[] { 0 }, ShortAddresses(bus));
        }
    }

    [Fact]
    public void CommissionAllGivesEveryGearItsOwnShortAddress()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            List<byte> commissioned = null;
            bus.Handler.CommissioningDone += (s, e) => commissioned = e.CommissionedDevices;

            bus.Handler.CommissionAllDevices();

            // Sorted so the check does not depend on the order in which the handler lists the
            // addresses it gave.
            Assert.Equal(new byte[] { 0, 1, 2 }, commissioned.OrderBy(a => a));
            Assert.Equal(new byte[] { 0, 1, 2 }, ShortAddresses(bus));
        }
    }

    [Fact]
    public void CommissionUncommissionedKeepsTheGivenAddress()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            List<byte> commissioned = null;
            bus.Handler.CommissioningDone += (s, e) => commissioned = e.CommissionedDevices;

            bus.Handler.CommissionUncommissionedDevices();

            // Gear B and C receive 0 and 1, while gear A keeps 5, so the scan shows 0, 1 and 5.
            Assert.Equal(new byte[] { 0, 1 }, commissioned.OrderBy(a => a));
            Assert.Equal(new byte[] { 0, 1, 5 }, ShortAddresses(bus));
        }
    }

    [Fact]
    public void CommissionUncommissionedAndGivenReassignsTheGivenAddress()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            List<byte> commissioned = null;
            bus.Handler.CommissioningDone += (s, e) => commissioned = e.CommissionedDevices;

            // Naming short address 5 makes gear A count as uncommissioned as well, so all three
            // gear get 0, 1 and 2, and 5 is left free.
            bus.Handler.CommissionUncommissionedDevicesAndDevicesOnShortAddress(new List<byte> { 5 });

            Assert.Equal(new byte[] { 0, 1, 2 }, commissioned.OrderBy(a => a));
            Assert.Equal(new byte[] { 0, 1, 2 }, ShortAddresses(bus));
        }
    }

    [Fact]
    public void ScanByRandomAddressCommissionsTheUnaddressedGear()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            Dictionary<byte, bool> found = null;
            bus.Handler.ScanByRandomAddressAndCommissionDone += (s, e) => found = e.ShortAddresses;

            bus.Handler.ScanByRandomAddressAndCommission();

            // The result holds every address that answers, including gear A's existing 5, and not
            // only the newly given 0 and 1.
            Assert.Equal(new byte[] { 0, 1, 5 }, found.Keys.OrderBy(a => a));
            Assert.Equal(new byte[] { 0, 1, 5 }, ShortAddresses(bus));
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

            // Gear A answers alone at 5, while B and C, which have no short address, are counted
            // together as Multiple uncommissioned devices.
            Assert.Equal(NumberOfDevices.One, found.DevicesByShortAddress.Single(d => d.Key == 5).Value);
            Assert.Equal(NumberOfDevices.Multiple, found.UncommissionedDevices);
        }
    }

    [Fact]
    public void ScanSingleDeviceFindsTheAddressedGear()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            ScanSingleDeviceAndCommissionEventArgs found = null;
            bus.Handler.ScanSingleDeviceAndCommissionDone += (s, e) => found = e;

            bus.Handler.ScanSingleDeviceAndCommission();

            // ThreeGear has only one addressed gear, so the single-device scan reports 5.
            Assert.Equal((byte)5, found.ShortAddress);
            Assert.True(found.Success);
        }
    }

    [Fact]
    public void CompleteResetDeletesEveryShortAddress()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            bool? reset = null;
            bus.Handler.CompleteResetDone += (s, e) => reset = e.Result;

            bus.Handler.CompleteReset();

            Assert.True(reset);
            // No gear answers at any short address after the reset.
            Assert.Empty(ShortAddresses(bus));
        }
    }

    [Fact]
    public void AbortMarksTheNextCommissioningCancelledOnce()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var statuses = new List<CommissioningStatus>();
            bus.Handler.CommissioningDone += (s, e) => statuses.Add(e.Status);

            // An abort before any job still reaches the next commissioning, which reports
            // UserCancelled; the one after that reports Success, so the cancellation is used up
            // once it is seen.
            bus.Handler.AbortCommissioning();
            bus.Handler.CommissionUncommissionedDevices();
            bus.Handler.CommissionUncommissionedDevices();

            Assert.Equal(new List<CommissioningStatus> { CommissioningStatus.UserCancelled, CommissioningStatus.Success }, statuses);
        }
    }

    [Fact]
    public void SetAddressMovesTheGearToTheNewShortAddress()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var device = Device(5);
            bool? set = null;
            bus.Handler.AddressSet += (s, e) => set = e.Result;

            // Moves gear A from 5 to 9; the handler also rewrites the node's own Address, which
            // the assertion reads back.
            bus.Handler.SetAddress(device, new NetworkLayout.DaliAddress(9));

            Assert.True(set);
            Assert.Equal(9, ((NetworkLayout.DaliAddress)device.Address).Address);
            Assert.Equal(new byte[] { 9 }, ShortAddresses(bus));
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

            // QueryGroups fills network.Groups; only the first three are checked, and gear A is in
            // groups 0 and 1 but not in 2.
            Assert.True(bus.Handler.QueryGroups(network));

            Assert.Equal(new[] { true, true, false }, network.Groups.Take(3).Select(g => g.Nodes.Contains(device)));
        }
    }

    [Fact]
    public void AddToNewGroupTakesTheFirstGroupNoGearAnswersOn()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            // bus.Network(5) gives a network holding gear A with its groups already read; the
            // later checks show it starting in groups 0 and 1.
            var network = bus.Network(5);
            var device = network.Nodes[0];

            // Groups 0 and 1 are taken by gear A, so the first group no gear answers on is 2.
            Assert.True(bus.Handler.AddToNewGroup(network, device, GroupType.Dali));

            Assert.Contains(device, network.Groups[2].Nodes);
            // A second bus.Network(5) reads the groups from the gear again, so this checks what
            // the gear stores rather than the edited node.
            Assert.Equal(new[] { true, true, true }, bus.Network(5).Groups.Take(3).Select(g => g.Nodes.Any()));
        }
    }

    [Fact]
    public void AddToGroupAddsTheGearToThatGroup()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var network = bus.Network(5);
            bool? added = null;
            bus.Handler.DeviceAddedToGroup += (s, e) => added = e.Result;

            // Group 7 starts empty; the return value and the DeviceAddedToGroup event must both
            // report success.
            Assert.True(bus.Handler.AddToGroup(network.Nodes[0], network.Groups[7]));

            Assert.True(added);
            Assert.NotEmpty(bus.Network(5).Groups[7].Nodes);
        }
    }

    [Fact]
    public void RemoveFromGroupAndMoveToGroupChangeTheGearsGroups()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var network = bus.Network(5);
            var device = network.Nodes[0];

            Assert.True(bus.Handler.RemoveFromGroup(device, network.Groups[0]));
            // After gear A leaves group 0, moving it from 1 to 2 leaves it only in group 2, which
            // the false, false, true check confirms.
            Assert.True(bus.Handler.MoveToGroup(device, network.Groups[1], network.Groups[2]));

            Assert.Equal(new[] { false, false, true }, bus.Network(5).Groups.Take(3).Select(g => g.Nodes.Any()));
        }
    }

    [Fact]
    public void RemoveGroupTakesEveryGearOutOfTheGroup()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var network = bus.Network(5);
            var removed = new ManualResetEventSlim();
            // The test waits on the GroupRemoved event, for up to five seconds, before reading the
            // groups back, rather than reading right after the call.
            bus.Handler.GroupRemoved += (s, e) => { if (e.Result) removed.Set(); };

            Assert.True(bus.Handler.RemoveGroup(network, network.Groups[0]));

            Assert.True(removed.Wait(5000));
            // Only group 0 is emptied; group 1 still holds gear A.
            Assert.Equal(new[] { false, true }, bus.Network(5).Groups.Take(2).Select(g => g.Nodes.Any()));
        }
    }

    [Fact]
    public void IdentifyDevicesNamesThemFromTheirIdentificationBank()
    {
        using (var bus = new SimulatedBus(IdentifiedGear))
        {
            var busNode = new NetworkNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(255) };

            // Short address 0 is passed as found; the identified device is then read from
            // busNode.Nodes[0].Nodes[0].
            bus.Handler.InitAndIdentifyDevices(new Dictionary<byte, bool> { { 0, true } }, busNode);

            var device = (DeviceNode)busNode.Nodes[0].Nodes[0];
            // The name, the single device type, the bank type and the family pair 1 and 3 are all
            // expected to come from IdentifiedGear's banks.
            Assert.Equal("LED DRIVER 35W", device.Name);
            Assert.Equal(NetworkLayout.DeviceType.Family3, device.DeviceType.Single());
            Assert.Equal(MemorybankType.Busu, device.MemorybankType);
            Assert.Equal(new[] { 1, 3 }, new[] { device.NodeInfo.FamilyType, ((DaliNodeInfo)device.NodeInfo).SubFamilyType });
        }
    }

    [Fact]
    public void ReadNodePropertiesReadsTheIdentificationOfADali2Device()
    {
        using (var bus = new SimulatedBus(IdentifiedGear))
        {
            var device = Device(0);
            ((DaliNodeInfo)device.NodeInfo).SupportedDaliVersionMajor = 2;

            bus.Handler.ReadNodeProperties(device);

            var info = (DaliNodeInfo)device.NodeInfo;
            // The twelve code bytes are compared as ASCII text.
            Assert.Equal("123456789012", System.Text.Encoding.ASCII.GetString(info.TwelveNumberedCode));
            Assert.Equal(new byte?[] { 3, 2 }, new[] { info.HardwareVersionMajor, info.HardwareVersionMinor });
            // The firmware revision is checked as one two-byte value, 0x0407.
            Assert.Equal(0x0407, info.FirmwareRevision);
            Assert.Equal("B", info.FirmwareReleaseLevel);
            Assert.True(info.PropertiesRead);
        }
        // Banks that end before the hardware version and the release level leave those unset.
        using (var bus = new SimulatedBus("0x3A1F00 0 6 0x08 0x0000 0:2000CF00000000000002011122334455667788 0x3200:4500000101033132333435363738393031320407"))
        {
            var device = Device(0);
            var info = (DaliNodeInfo)device.NodeInfo;
            info.SupportedDaliVersionMajor = 2;

            bus.Handler.ReadNodeProperties(device);

            Assert.Equal(new byte?[] { null, null }, new[] { info.HardwareVersionMajor, info.HardwareVersionMinor });
            // The revision bytes lie inside the shorter bank, so they are still read, while the
            // fields after them stay unset.
            Assert.Equal(0x0407, info.FirmwareRevision);
            Assert.Null(info.FirmwareReleaseLevel);
        }
    }

    [Fact]
    public void RevealBlinksTheGearAndRestoresItsLevel()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var level = new CommunicationMessage { Type = MessageType.Command, Node = Device(5), Cmd = new[] { 0xA0 } };
            // Gear A is set to level 100 first, so the test knows the level that Reveal must
            // restore.
            bus.Send(new CommunicationMessage { Type = MessageType.Command, Node = Device(5), Cmd = new[] { -1 }, Data = new byte[] { 100 } });

            Assert.True(bus.Handler.Reveal(Device(5)));

            // 200 ms after Reveal returns, the gear is expected at level 254.
            Thread.Sleep(200);
            Assert.Equal(254, bus.Send(level).Data[0]);
            // The test polls QueryActualLevel for up to eight seconds until the level is back at
            // 100.
            Assert.True(SpinWait.SpinUntil(() => bus.Send(level).Data[0] == 100, 8000));
        }
    }

    [Fact]
    public void CheckNetworkStatusReportsTheAnswerOfTheGear()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            var results = new List<Result>();
            bus.Handler.NetworkStatusCheckDone += (s, e) => results.Add(e.Result);

            bus.Handler.CheckNetworkStatus(Device(5));
            bus.Handler.CheckNetworkStatus(Device(6));

            // One event per call, in call order: gear A at 5 answers, and nothing is at 6, which
            // gives NoDataAvail.
            Assert.Equal(new List<Result> { Result.Success, Result.NoDataAvail }, results);
        }
    }

    [Fact]
    public void SwitchPowerSupplySilencesAndWakesTheBus()
    {
        using (var bus = new SimulatedBus(ThreeGear))
        {
            bus.Handler.SwitchPowerSupply(false);
            // With power off no gear answers the scan; once power is on again gear A answers at 5,
            // so its address survives the power cycle.
            Assert.Empty(ShortAddresses(bus));

            bus.Handler.SwitchPowerSupply(true);
            Assert.Equal(new byte[] { 5 }, ShortAddresses(bus));
        }
    }

    [Fact]
    public void LunatoneInterfaceChosenThroughSettingsReadsTheAddressedGearAndCommissionsOneDevice()
    {
        // Opens the bus on the Lunatone interface with port 00000001, so the settings path, the
        // read and the commissioning all go through that interface.
        using (var bus = new SimulatedBus(SimulatedBus.LunatoneInterface, "00000001", ThreeGear))
        {
            List<byte> commissioned = null;
            bus.Handler.CommissioningDone += (s, e) => commissioned = e.CommissionedDevices;

            Assert.Equal(InterfaceConnectionStatus.Connected, bus.Handler.GetConnectionStatus().InterfaceConnectionStatus);
            // The same three-byte read of bank 0 as the first Send test, expecting the same 1A 00
            // A5 through this interface.
            Assert.Equal(new byte[] { 0x1A, 0x00, 0xA5 }, bus.Send(new CommunicationMessage { Type = MessageType.Read, Node = Device(5), DC = 0, Addr = 0, NrOfBytes = 3 }).Data);

            bus.Handler.CommissionSingleDevice();

            Assert.Equal(new byte[] { 0 }, commissioned);
            Assert.Equal(new byte[] { 0 }, ShortAddresses(bus));
        }
    }
}

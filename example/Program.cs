/*
 * Drives a communication handler from the command line. Main builds the handler through the
 * factory, subscribes printing handlers to its events, applies the interface and optional port
 * from the first argument, and connects. It then feeds the remaining arguments to Run as one
 * queue, and each job takes its own arguments off the front of that queue. Devices live as
 * DeviceNode children of the shared Network node. The completion handlers of commissioning and
 * scans add a node for each short address they report, and Device looks these up by address. An
 * exception thrown by a job is printed, and the next queued argument is read as the next job.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CommLayerInterface;
using DaliCommunicationModule;
using NetworkLayout;

/// <summary>
/// The shortest host: creates the handler as the commissioning tool does, selects the interface named by
/// the first argument through Settings, connects, runs the jobs named by the further arguments in order,
/// prints every event, and disconnects. Device and group nodes are built from the bus addresses that
/// earlier jobs found.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Root of the layout the jobs work on. Found and Identify add device nodes here, the group
    /// jobs pass it to the handler, and Group reads its Groups list by index.
    /// </summary>
    private static readonly NetworkNode Network = new NetworkNode(ProtocolType.DALI) { Name = "bus", Address = new NetworkLayout.DaliAddress(255) };
    /// <summary>
    /// Set by the GroupRemoved event so that the remove-group job can wait for it. As an
    /// AutoResetEvent, a signal that arrives while nothing waits stays set and releases the next
    /// wait at once.
    /// </summary>
    private static readonly AutoResetEvent GroupRemoved = new AutoResetEvent(false);
    private static ICommHandler _handler;
    /// <summary>
    /// The first argument split at its first colon, giving [interface] or [interface, port].
    /// Because Split is given a count of 2, "X:COM3:9" gives the port "COM3:9".
    /// </summary>
    private static string[] _selection;

    /// <summary>
    /// The settings-window job works with Windows Forms windows on this thread, and those need a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Without an interface there is nothing to connect to. Exit code 1 marks this usage error,
        // while a run whose jobs fail still returns 0.
        if (args.Length == 0)
        {
            Console.WriteLine("usage: Example <interface>[:<port>] <job> [arguments] ...");
            return 1;
        }

        _handler = DaliCommunicationFactory.CreateDaliCommHandler();
        // Subscribing before Connect means that events raised while connecting are printed too.
        Subscribe(_handler);
        _selection = args[0].Split(new[] { ':' }, 2);
        _handler.Settings = _handler.ChangeInterfaceAndPortInSettings(_selection[0], _selection.Length > 1 ? _selection[1] : null);
        // Connect runs outside the job loop's try, so an exception from it ends the program.
        Print("connect", _handler.Connect());

        // Jobs and their arguments share one queue. Each job dequeues the arguments it reads, in
        // the order its code reads them.
        var arguments = new Queue<string>(args.Skip(1));
        while (arguments.Count > 0)
        {
            var job = arguments.Dequeue();
            // If a job fails, the arguments it did not consume stay in the queue and are read next
            // as job names. Running out of arguments makes Queue.Dequeue throw
            // InvalidOperationException, which is printed here like any other failure.
            try
            {
                Run(job, arguments);
            }
            catch (Exception e)
            {
                Print(job, e.GetType().Name + ": " + e.Message);
            }
        }

        Print("disconnect, still connected", _handler.Disconnect());
        return 0;
    }

    /// <summary>
    /// Maps one job name to a handler call. Object initializer members are assigned in written
    /// order, so arguments are taken left to right: "read 5 0 0x10 2" reads 2 bytes at address 16
    /// of bank 0 on the device at short address 5.
    /// </summary>
    private static void Run(string job, Queue<string> a)
    {
        switch (job)
        {
            case "settings": PrintSettings(); break;
            case "status": PrintStatus(); break;
            case "read": Send(new CommunicationMessage { Type = MessageType.Read, Node = Device(a), DC = (ushort)Number(a), Addr = (byte)Number(a), NrOfBytes = (byte)Number(a) }); break;
            case "write": Send(new CommunicationMessage { Type = MessageType.Write, Node = Device(a), DC = (ushort)Number(a), Addr = (byte)Number(a), Data = Numbers(a) }); break;
            case "command": Send(new CommunicationMessage { Type = MessageType.Command, Node = Device(a), Cmd = new[] { Number(a) }, Data = new[] { (byte)Number(a) } }); break;
            case "hardware": Send(new CommunicationMessage { Type = MessageType.SetHardware, Cmd = new[] { Number(a) }, Data = new[] { (byte)Number(a) } }); break;
            case "commands": PrintCommands(); break;
            case "init": _handler.InitializeCommunication(Device(a), ReadWriteStatus.ReadWrite); break;
            case "finalize": _handler.FinalizeCommunication(Device(a)); break;
            case "commission-single": _handler.CommissionSingleDevice(); break;
            case "commission-all": _handler.CommissionAllDevices(); break;
            case "commission-new": _handler.CommissionUncommissionedDevices(); break;
            // Takes one comma-separated list: "commission-new-and 1,2,0x10" passes short addresses
            // 1, 2 and 16.
            case "commission-new-and": _handler.CommissionUncommissionedDevicesAndDevicesOnShortAddress(Numbers(a).ToList()); break;
            case "scan-random": _handler.ScanByRandomAddressAndCommission(); break;
            case "scan": _handler.ScanByShortAddress(); break;
            case "scan-single": _handler.ScanSingleDeviceAndCommission(); break;
            case "reset": _handler.CompleteReset(); break;
            case "abort": _handler.AbortScan(); Print(job, "requested, supported " + _handler.AbortScanSupported()); break;
            case "set-address": _handler.SetAddress(Device(a), new NetworkLayout.DaliAddress((byte)Number(a))); break;
            // The returned flag is printed, then Network's groups as they stand when the call
            // returns, numbered the way Group expects them.
            case "groups": Print(job, _handler.QueryGroups(Network)); PrintGroups(); break;
            case "add-new-group": Print(job, _handler.AddToNewGroup(Network, Device(a), GroupType.Dali)); PrintGroups(); break;
            case "add-group": Print(job, _handler.AddToGroup(Device(a), Group(a))); PrintGroups(); break;
            case "remove-from-group": Print(job, _handler.RemoveFromGroup(Device(a), Group(a))); PrintGroups(); break;
            case "move-to-group": Print(job, _handler.MoveToGroup(Device(a), Group(a), Group(a))); PrintGroups(); break;
            // Waits up to 5 seconds for the GroupRemoved event. On timeout, WaitOne returns false,
            // which is ignored, and the groups are printed anyway.
            case "remove-group": Print(job, _handler.RemoveGroup(Network, Group(a))); GroupRemoved.WaitOne(5000); PrintGroups(); break;
            case "properties": var device = Device(a); _handler.ReadNodeProperties(device); PrintNode(device); break;
            case "identify": Identify(); break;
            case "reveal": Print(job, _handler.Reveal(Device(a))); break;
            case "network-status": _handler.CheckNetworkStatus(Device(a)); break;
            // Any word other than "on" switches the supply off.
            case "power": _handler.SwitchPowerSupply(a.Dequeue() == "on"); Print(job, "requested"); break;
            case "sniffer-start": Print(job, "available " + _handler.SniffingAvailable); _handler.StartSniffer(); break;
            case "sniffer-stop": _handler.StopSniffer(); Print(job, "stopped"); break;
            // The answering timer is armed before the call. A Windows Forms timer ticks through
            // this thread's message loop, so it can only answer windows while the call is running
            // such a loop, for example a modal dialog's.
            case "settings-window": AnswerDialogsAfter(1000); _handler.ShowSettingsWindow(); Print(job, "answered, " + _handler.GetConnectionStatus().InterfaceConnectionStatus); break;
            default: Print(job, "unknown job"); break;
        }
    }

    /// <summary>
    /// Every event is printed as it arrives. The four completion events that report short addresses
    /// also pass them to Found, and that is how devices become known to later jobs.
    /// </summary>
    private static void Subscribe(ICommHandler h)
    {
        h.ConnectionStatusChanged += (s, e) => Print("event ConnectionStatusChanged", e.Status);
        h.LogMessageEvent += (s, e) => Print("event Log", e.Message);
        h.SniffingDataEvent += (s, e) => Print("event Sniffing", e.Data + " " + e.CommandName + " " + e.CommandAddress);
        h.UpdateProgress += (s, e) => Print("event UpdateProgress", e.Value);
        h.MessageReceivedEvent += (s, e) => Print("event MessageReceived", "");
        h.DeviceInitDone += (s, e) => Print("event DeviceInitDone", "");
        h.CommInitializationDone += (s, e) => Print("event CommInitializationDone", e.Success);
        h.CommFinalizationDone += (s, e) => Print("event CommFinalizationDone", e.Success);
        h.DiscoverStatusEvent += (s, e) => Print("event DiscoverStatus", e.StatusMessage + ", found " + e.NumberOfDevicesFound);
        h.CommissioningStatusEvent += (s, e) => Print("event CommissioningStatus", e.StatusMessage + ", found " + e.NumberOfDevicesFound);
        h.CommissioningDone += (s, e) => { Print("event CommissioningDone", e.Status + ", addresses " + Join(e.CommissionedDevices)); Found(e.CommissionedDevices); };
        h.ScanByShortAddressDone += (s, e) =>
        {
            Print("event ScanByShortAddressDone", string.Join(", ", e.DiscoveredDevices.DevicesByShortAddress.Select(d => d.Key + ": " + d.Value))
                + "; without short address: " + e.DiscoveredDevices.UncommissionedDevices);
            // Every key is added, whatever NumberOfDevices its value holds, including Multiple.
            Found(e.DiscoveredDevices.DevicesByShortAddress.Keys);
        };
        h.ScanByRandomAddressAndCommissionDone += (s, e) => { Print("event ScanByRandomAddressAndCommissionDone", string.Join(", ", e.ShortAddresses.Select(d => d.Key + ": " + d.Value))); Found(e.ShortAddresses.Keys); };
        // A null short address adds nothing.
        h.ScanSingleDeviceAndCommissionDone += (s, e) => { Print("event ScanSingleDeviceAndCommissionDone", e.ShortAddress + ", " + e.Success); Found(e.ShortAddress.HasValue ? new[] { e.ShortAddress.Value } : new byte[0]); };
        h.CompleteResetDone += (s, e) => Print("event CompleteResetDone", e.Result);
        h.NetworkStatusCheckDone += (s, e) => Print("event NetworkStatusCheckDone", e.Result);
        h.AddressSet += (s, e) => Print("event AddressSet", e.Result);
        h.AddressReset += (s, e) => Print("event AddressReset", e.Result);
        h.AllAddressesReset += (s, e) => Print("event AllAddressesReset", e.Result);
        h.GroupsQueried += (s, e) => Print("event GroupsQueried", e.Result);
        h.DeviceAddedToGroup += (s, e) => Print("event DeviceAddedToGroup", e.Result);
        h.DeviceRemovedFromGroup += (s, e) => Print("event DeviceRemovedFromGroup", e.Result);
        // Set after printing, so the remove-group job prints its groups after this event line.
        h.GroupRemoved += (s, e) => { Print("event GroupRemoved", e.Result); GroupRemoved.Set(); };
        h.NodePropertiesChanged += (s, e) => Print("event NodePropertiesChanged", "");
    }

    /// <summary>
    /// Adds a device node, named A plus the address and holding a new DaliNodeInfo, for each short
    /// address not yet in Network. Reporting {3, 5} while A3 exists adds only A5.
    /// </summary>
    private static void Found(IEnumerable<byte> shortAddresses)
    {
        foreach (var shortAddress in shortAddresses.Where(s => FindDevice(s) == null))
            Network.AddNode(new DeviceNode(ProtocolType.DALI) { Name = "A" + shortAddress, Address = new NetworkLayout.DaliAddress(shortAddress), NodeInfo = new DaliNodeInfo() });
    }

    /// <summary>
    /// Searches the DeviceNode children of Network and returns the first one with that short
    /// address, or null. Each Address is cast to DaliAddress, as every node added by this class
    /// carries one.
    /// </summary>
    private static DeviceNode FindDevice(int shortAddress) =>
        Network.Nodes.OfType<DeviceNode>().FirstOrDefault(n => ((NetworkLayout.DaliAddress)n.Address).Address == shortAddress);

    /// <summary>
    /// Reads one short address and returns its known node. An address that no earlier job reported
    /// throws, and Main prints the error.
    /// </summary>
    private static DeviceNode Device(Queue<string> a)
    {
        var shortAddress = Number(a);
        return FindDevice(shortAddress) ?? throw new ArgumentException("no earlier job found a device at short address " + shortAddress);
    }

    /// <summary>
    /// Group numbers are indexes into Network.Groups, the same numbers PrintGroups shows.
    /// </summary>
    private static NetworkNode Group(Queue<string> a)
    {
        var group = Number(a);
        if (group >= Network.Groups.Count)
            throw new ArgumentException("group " + group + " is not known; run the groups job first");
        return Network.Groups[group];
    }

    private static int Number(Queue<string> a) => Parse(a.Dequeue());

    /// <summary>A comma-separated list of numbers, e.g. 1,2,0x10.</summary>
    private static byte[] Numbers(Queue<string> a) => a.Dequeue().Split(',').Select(n => (byte)Parse(n)).ToArray();

    /// <summary>
    /// Only a lowercase "0x" prefix selects hexadecimal: "0x1F" gives 31, while "0X1F" goes to
    /// int.Parse and throws FormatException. Decimal text is parsed with the current culture.
    /// </summary>
    private static int Parse(string text) =>
        text.StartsWith("0x") ? int.Parse(text.Substring(2), NumberStyles.HexNumber) : int.Parse(text);

    /// <summary>
    /// Send returns nothing, so the outcome is read back from GetLastMessage. Its Data is printed
    /// as hyphenated hex bytes, for example "01-A2", or as "-" when null.
    /// </summary>
    private static void Send(CommunicationMessage message)
    {
        _handler.Send(message);
        var last = _handler.GetLastMessage();
        Print("message", last.Type + " " + last.Result + ", data " + (last.Data == null ? "-" : BitConverter.ToString(last.Data)));
    }

    /// <summary>
    /// Asks the handler to initialize and identify every known device, each flagged true, under a
    /// fresh bus node. The results are then read from that node's first child; if the handler adds
    /// no child, First throws and Main prints the error.
    /// </summary>
    private static void Identify()
    {
        var bus = new NetworkNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(255) };
        _handler.InitAndIdentifyDevices(Network.Nodes.OfType<DeviceNode>().ToDictionary(n => ((NetworkLayout.DaliAddress)n.Address).Address, n => true), bus);
        // The identified nodes, with their node information, take the place of the found ones.
        foreach (var device in bus.Nodes.First().Nodes.OfType<DeviceNode>())
        {
            // Removing before adding keeps one node per short address, so from here on FindDevice
            // finds the identified node.
            Network.RemoveNode(FindDevice(((NetworkLayout.DaliAddress)device.Address).Address));
            Network.AddNode(device);
            PrintNode(device);
        }
    }

    /// <summary>After the given time, selects the first entry of each open window's list and presses its OK button.</summary>
    private static void AnswerDialogsAfter(int milliseconds)
    {
        var timer = new System.Windows.Forms.Timer { Interval = milliseconds };
        timer.Tick += (s, e) =>
        {
            // Stopping first makes the answer happen only once.
            timer.Stop();
            // ToList copies the open forms because pressing OK can close a form, which changes
            // Application.OpenForms during the loop.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                var list = form.Controls.OfType<ListBox>().FirstOrDefault();
                // The ?. operator gives null for a form without a ListBox, and null > 0 is false,
                // so such forms only get the OK press.
                if (list?.Items.Count > 0)
                    list.SelectedIndex = 0;
                // Forms without an AcceptButton are left open.
                form.AcceptButton?.PerformClick();
            }
        };
        timer.Start();
    }

    private static void PrintSettings()
    {
        // Reads the settings tree in a fixed shape: interfaces are the items of the first value of
        // the first group, and each interface's ports are the items of its first child. A tree of
        // any other shape throws an index or null-reference error, which Main prints.
        foreach (var itf in _handler.Settings.Groups[0].Values[0].Items)
            Print("settings", "interface " + itf.Name + " (key " + itf.Value + "), ports: " + Join(itf.Items[0].Items.Select(p => p.Name)));
        // The port taken from the first argument, or null when none was given.
        var port = _selection.Length > 1 ? _selection[1] : null;
        Print("settings", "connected ports: " + Join(_handler.GetConnectedPorts().Select(p => p.Name)) + "; first connected interface " + _handler.GetFirstConnectedInterface()?.Name
            + ", its port " + _handler.GetPortOfFirstConnectedInterface()?.Name + "; chosen port " + port + " found " + _handler.FindSelectedPort(port, _selection[0]));
    }

    private static void PrintStatus()
    {
        var status = _handler.GetConnectionStatus();
        Print("status", status.InterfaceConnectionStatus + ", application " + status.Application + ", id " + status.ApplicationUniqueId
            + ", version " + _handler.GetVersion() + ", hardware " + _handler.GetHardwareVersion() + ", USB interface " + _handler.IsUsbInterfaceDetected());
    }

    private static void PrintCommands()
    {
        // The cast throws InvalidCastException when GetCommands returns a Commands that is not a
        // DaliCommands, and Main prints the error.
        var commands = (DaliCommands)_handler.GetCommands();
        Print("commands", "up " + commands.LightControl.Up + ", max " + commands.LightControl.Max + ", direct arc power " + commands.LightControl.DirectArcPower
            + ", set DTR " + commands.SetDtr + ", reset " + commands.Reset + ", rest " + commands.ControlDevice.Rest);
        // Each table row is printed as its cell values separated by spaces.
        foreach (DataRow row in commands.Table.Rows)
            Print("command", string.Join(" ", row.ItemArray));
    }

    private static void PrintGroups()
    {
        // Only groups that have members are printed, each under its index, which is the number
        // Group reads.
        for (var group = 0; group < Network.Groups.Count; group++)
        {
            if (Network.Groups[group].Nodes.Any())
                Print("group " + group, Join(Network.Groups[group].Nodes.Select(n => n.Name)));
        }
    }

    private static void PrintNode(DeviceNode node)
    {
        // The as operator gives null for other node info types. Each info?. field then adds empty
        // text, because concatenating null gives an empty string.
        var info = node.NodeInfo as DaliNodeInfo;
        Print("node A" + ((NetworkLayout.DaliAddress)node.Address).Address, "name " + node.Name + ", version " + node.Version + ", types " + Join(node.DeviceType)
            + ", state " + node.State + ", memory banks " + node.MemorybankType + ", sub-banks " + node.SupportsSubMemoryBanks
            + ", DALI " + info?.SupportedDaliVersionMajor + "." + info?.SupportedDaliVersionMinor + ", family " + info?.FamilyType + "/" + info?.SubFamilyType
            + ", 12-digit code " + (info?.TwelveNumberedCode == null ? "-" : System.Text.Encoding.ASCII.GetString(info.TwelveNumberedCode))
            + ", identifier " + info?.DeviceIdentifier + ", hardware " + info?.HardwareVersionMajor + "." + info?.HardwareVersionMinor
            + ", firmware revision " + info?.FirmwareRevision + " level " + info?.FirmwareReleaseLevel?.Replace("\0", "\\0"));
    }

    /// <summary>
    /// Joins with a comma and no space: items 1, 2, 3 give "1,2,3".
    /// </summary>
    private static string Join<T>(IEnumerable<T> items) => string.Join(",", items);

    /// <summary>
    /// Every line reads "what: text". The text goes through string concatenation, so a null prints
    /// as empty.
    /// </summary>
    private static void Print(string what, object text) => Console.WriteLine(what + ": " + text);
}

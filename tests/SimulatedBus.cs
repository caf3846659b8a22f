using System;
using System.IO;
using CommLayerInterface;
using DaliCommunicationModule;
using NetworkLayout;

/// <summary>
/// A bus file of the given gear lines (format at the top of stubs/LunaToneWrapper/LunaToneWrapper.c),
/// named by DALI_BUS, and a handler made the way the host makes it, with an interface (the DALI-Buster's
/// unless named) selected through Settings and connected.
/// </summary>
internal sealed class SimulatedBus : IDisposable
{
    /// <summary>The name under which Settings lists the DALI-Buster's first interface.</summary>
    internal const string DaliBusterInterface = "35531";
    internal const string LunatoneInterface = "36468";

    private readonly string _file = Path.GetTempFileName();

    internal SimulatedBus(params string[] gear) : this(DaliBusterInterface, null, gear)
    {
    }

    internal SimulatedBus(string interfaceName, string port, string[] gear)
    {
        File.WriteAllLines(_file, gear);
        Environment.SetEnvironmentVariable("DALI_BUS", _file);
        Handler = DaliCommunicationFactory.CreateDaliCommHandler();
        Handler.Settings = Handler.ChangeInterfaceAndPortInSettings(interfaceName, port);
        Handler.Connect();
    }

    internal ICommHandler Handler { get; }

    internal DiscoveredDevices Scan()
    {
        DiscoveredDevices found = null;
        EventHandler<ScanByShortAddressEventArgs> scanned = (s, e) => found = e.DiscoveredDevices;
        Handler.ScanByShortAddressDone += scanned;
        Handler.ScanByShortAddress();
        Handler.ScanByShortAddressDone -= scanned;
        return found;
    }

    internal CommunicationMessage Send(CommunicationMessage message)
    {
        Handler.Send(message);
        return Handler.GetLastMessage();
    }

    /// <summary>A network node holding device nodes at the given short addresses, with its groups queried.</summary>
    internal NetworkNode Network(params byte[] shortAddresses)
    {
        var network = new NetworkNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(255) };
        foreach (var shortAddress in shortAddresses)
            network.AddNode(Device(shortAddress));
        Handler.QueryGroups(network);
        return network;
    }

    internal static DeviceNode Device(byte shortAddress) =>
        new DeviceNode(ProtocolType.DALI) { Address = new NetworkLayout.DaliAddress(shortAddress), NodeInfo = new DaliNodeInfo() };

    public void Dispose()
    {
        Handler.Disconnect();
        File.Delete(_file);
    }
}

// Stand-in for the host's NetworkLayout library: the tree of network, group and device nodes that the
// commissioning tool shows, with the node information a plug-in fills in.
using System;
using System.Collections.Generic;

namespace NetworkLayout
{
    public enum ProtocolType
    {
        DALI
    }

    public enum DaliGroupType
    {
        Legacy
    }

    public enum MemorybankType
    {
        None = 0,
        Legacy = 1,
        Busu = 2
    }

    public enum NetworkState
    {
        Ok = 0,
        NetworkNode = 1,
        Error = 2,
        AddressCollision = 3
    }

    public enum DeviceType
    {
        Unknown = 0,
        Family1 = 1,
        Family2 = 2,
        Family3 = 3,
        Family4 = 4,
        Dt9 = 5,
        Emergency = 6,
        Colour = 7
    }

    public abstract class NetworkAddress
    {
    }

    public class DaliAddress : NetworkAddress
    {
        public DaliAddress(byte address)
        {
            Address = address;
        }

        public DaliAddress(DaliGroupType groupType, byte address) : this(address)
        {
            GroupType = groupType;
        }

        public byte Address { get; set; }
        public DaliGroupType? GroupType { get; }

        public override string ToString() => Address.ToString();
    }

    public static class Utilities
    {
        public const string Loc_No_Device = "No device";
    }

    public class NodeInfo
    {
        public int FamilyType { get; set; }
    }

    public class DaliNodeInfo : NodeInfo
    {
        public int SubFamilyType { get; set; }
        public int? SupportedDaliVersionMajor { get; set; }
        public int? SupportedDaliVersionMinor { get; set; }
        public byte[] TwelveNumberedCode { get; set; }
        public string DeviceIdentifier { get; set; }
        public byte? HardwareVersionMajor { get; set; }
        public byte? HardwareVersionMinor { get; set; }
        public int? FirmwareRevision { get; set; }
        public string FirmwareReleaseLevel { get; set; }
        public bool PropertiesRead { get; set; }
    }

    /// <summary>A node of the network tree. Changed is raised once per change, or once when events resume.</summary>
    public class NetworkNode
    {
        private readonly List<NetworkNode> _nodes = new List<NetworkNode>();
        private readonly List<NetworkNode> _groups = new List<NetworkNode>();
        private bool _suspended;
        private bool _changedWhileSuspended;

        public NetworkNode(ProtocolType type)
        {
            Type = type;
        }

        public event EventHandler Changed;

        public ProtocolType Type { get; }
        public string Name { get; set; }
        public NetworkAddress Address { get; set; }
        public NodeInfo NodeInfo { get; set; }
        public bool SupportsSubMemoryBanks { get; set; }
        public MemorybankType MemorybankType { get; set; }
        public NetworkState State { get; set; }
        public IReadOnlyList<NetworkNode> Nodes => _nodes;
        public IReadOnlyList<NetworkNode> Groups => _groups;

        public void AddNode(NetworkNode node) { _nodes.Add(node); RaiseChanged(); }
        public void RemoveNode(NetworkNode node) { _nodes.Remove(node); RaiseChanged(); }
        public void ClearNodes() { _nodes.Clear(); RaiseChanged(); }
        public void AddGroup(NetworkNode group) { _groups.Add(group); RaiseChanged(); }
        public void ClearGroups() { _groups.Clear(); RaiseChanged(); }

        public void SuspendEvents()
        {
            _suspended = true;
        }

        public void ResumeEvents()
        {
            _suspended = false;
            if (_changedWhileSuspended)
                RaiseChanged();
        }

        private void RaiseChanged()
        {
            _changedWhileSuspended = _suspended;
            if (!_suspended)
                Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DeviceNode : NetworkNode
    {
        public DeviceNode(ProtocolType type) : base(type)
        {
        }

        public List<DeviceType> DeviceType { get; } = new List<DeviceType>();
        public bool IsCommissioned { get; set; }
        public string Version { get; set; }
        public bool NameRead { get; set; }
        public bool VersionRead { get; set; }
    }
}

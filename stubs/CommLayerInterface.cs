// Stand-in for the host's CommLayerInterface library: the interfaces through which the commissioning
// tool reaches a communication plug-in, and the settings, message and event types they carry.
using System;
using System.Collections.Generic;
using System.Data;
using NetworkLayout;

namespace CommLayerInterface
{
    /// <summary>A communication plug-in: every job of the interfaces below.</summary>
    public interface ICommHandler : ICommissioning, ICommunicationInterface, ISniffer, ICommInitialization, IAddressing,
        IDaliDiscover, IDaliSettings, IGrouping, INodeProperties, IRevealing, IDisposable
    {
    }

    public interface ICommissioning
    {
        event EventHandler<CommissioningResultEventArgs> CommissioningDone;
        event EventHandler<DiscoverStatusEventArgs> CommissioningStatusEvent;
        void CommissionSingleDevice();
        void CommissionAllDevices();
        void CommissionUncommissionedDevices();
        void CommissionUncommissionedDevicesAndDevicesOnShortAddress(List<byte> shortAddresses);
        void AbortCommissioning();
        bool AbortCommissioningSupported();
    }

    public interface ICommunicationInterface
    {
        event EventHandler MessageReceivedEvent;
        event EventHandler<StringEventArgs> UpdateProgress;
        event EventHandler<ConnectionEventArgs> ConnectionStatusChanged;
        event EventHandler<LogEventArgs> LogMessageEvent;
        event EventHandler DeviceInitDone;
        CommunicationSetting Settings { get; set; }
        void Send(CommunicationMessage message);
        CommunicationMessage GetLastMessage();
        Commands GetCommands();
        bool IsUsbInterfaceDetected();
        InterfaceConnectionStatus Connect();
        bool Disconnect();
        ConnectionStatus GetConnectionStatus();
        string GetApplication();
        string GetApplicationUniqueId();
        string GetVersion();
        byte? GetHardwareVersion();
        void AbortCommunication(bool abort);
        void ShowSettingsWindow();
        void SwitchPowerSupply(bool powerSupplyOn);
        bool CanCommunicateWithNetworkNode(NetworkNode node);
        VirtualDeviceProperties GetVirtualDeviceProperties();
        void InitAndIdentifyDevices(Dictionary<byte, bool> devices, NetworkNode node);
    }

    public interface ISniffer
    {
        event EventHandler<SniffingDataEventArgs> SniffingDataEvent;
        bool SniffingAvailable { get; }
        void StartSniffer();
        void StopSniffer();
    }

    public interface ICommInitialization
    {
        event EventHandler<StatusEventArgs> CommInitializationDone;
        event EventHandler<StatusEventArgs> CommFinalizationDone;
        bool AbortInitializationSupported { get; }
        bool InitializationRequiresUserAction(NetworkNode node, out string header, out string text);
        bool InitializationRequired(NetworkNode node);
        void InitializeCommunication(NetworkNode node, ReadWriteStatus status, bool setFactoryMode = true);
        void FinalizeCommunication(NetworkNode node);
        void AbortInitialization();
    }

    public interface IAddressing
    {
        event EventHandler<Utility.EventArgs.ResultEventArgs> AllAddressesReset;
        event EventHandler<Utility.EventArgs.ResultEventArgs> AddressReset;
        event EventHandler<Utility.EventArgs.ResultEventArgs> AddressSet;
        void SetAddress(NetworkNode nodeToSet, NetworkAddress addressToSet);
    }

    public interface IDaliDiscover
    {
        event EventHandler<DiscoverStatusEventArgs> DiscoverStatusEvent;
        event EventHandler<ScanByShortAddressEventArgs> ScanByShortAddressDone;
        event EventHandler<ScanByRandomAddressAndCommissionEventArgs> ScanByRandomAddressAndCommissionDone;
        event EventHandler<ScanSingleDeviceAndCommissionEventArgs> ScanSingleDeviceAndCommissionDone;
        event EventHandler<BooleanResultEventArgs> CompleteResetDone;
        event EventHandler<NetworkStatusEventArgs> NetworkStatusCheckDone;
        void ScanByRandomAddressAndCommission(byte customAddress = 0xff);
        void ScanByShortAddress();
        void ScanSingleDeviceAndCommission();
        void CompleteReset();
        void AbortScan();
        bool AbortScanSupported();
        void CheckNetworkStatus(NetworkNode node);
    }

    public interface IDaliSettings
    {
        CommunicationSetting ChangeInterfaceAndPortInSettings(string interfaceStr, string port);
        ItemValue[] GetConnectedPorts();
        bool FindSelectedPort(string selectedPort, string selectedInterface);
        ItemValue GetFirstConnectedInterface();
        ItemValue GetPortOfFirstConnectedInterface();
        List<string> GetDeviceAddresses();
    }

    public interface IGrouping
    {
        event EventHandler<Utility.EventArgs.ResultEventArgs> GroupsQueried;
        event EventHandler<Utility.EventArgs.ResultEventArgs> DeviceAddedToGroup;
        event EventHandler<Utility.EventArgs.ResultEventArgs> DeviceRemovedFromGroup;
        event EventHandler<Utility.EventArgs.ResultEventArgs> GroupRemoved;
        bool QueryGroupsAllowed(NetworkNode node);
        bool QueryGroups(NetworkNode node);
        bool AddToNewGroup(NetworkNode network, NetworkNode node, GroupType type);
        bool AddToGroup(NetworkNode node, NetworkNode group);
        bool RemoveFromGroup(NetworkNode node, NetworkNode group);
        bool MoveToGroup(NetworkNode node, NetworkNode originGroup, NetworkNode destinationGroup);
        bool RemoveGroup(NetworkNode network, NetworkNode group);
        void ClearGroups(NetworkNode network);
    }

    public interface INodeProperties
    {
        event EventHandler<EventArgs> NodePropertiesChanged;
        void ReadNodeProperties(NetworkNode node);
        string GetUniqueChipId(NetworkNode node);
        bool SupportsPropertyReading(NetworkNode node);
    }

    public interface IRevealing
    {
        bool Reveal(NetworkNode node);
        bool SupportsRevealing(NetworkNode node);
    }

    public class CommunicationSetting
    {
        public SettingsGroup[] Groups { get; set; }
    }

    public class SettingsGroup
    {
        public string Name { get; set; }
        public ItemValue[] Values { get; set; }
    }

    public enum SettingsType
    {
        List
    }

    /// <summary>One entry of the settings tree; Items are its children and ChosenValue the selected one.</summary>
    public class ItemValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public SettingsType ItemType { get; set; }
        public ItemValue ChosenValue { get; set; }
        public ItemValue[] Items { get; set; }

        /// <summary>The children in the form the settings file stores them.</summary>
        public ItemValue[] XmlItems { get => Items; set => Items = value; }
    }

    public enum MessageType
    {
        Read,
        Write,
        Command,
        SetHardware
    }

    public enum Result
    {
        Undefined,
        Success,
        Fail,
        Collision,
        NoDataAvail,
        FrameError,
        FrameCollision
    }

    /// <summary>A read, write, command or hardware request and, after Send, its outcome.</summary>
    public class CommunicationMessage
    {
        public MessageType Type { get; set; }
        public NetworkNode Node { get; set; }
        public ushort DC { get; set; }
        public byte Addr { get; set; }
        public byte NrOfBytes { get; set; }
        public byte[] Data { get; set; }
        public int[] Cmd { get; set; }
        public DateTime TimeStamp { get; set; }
        public Result Result { get; set; }
    }

    /// <summary>Command ids of the plug-in, by purpose.</summary>
    public class Commands
    {
        public LightControlCommands LightControl { get; } = new LightControlCommands();
        public ControlDeviceCommands ControlDevice { get; } = new ControlDeviceCommands();
    }

    public class LightControlCommands
    {
        public int Up { get; set; }
        public int Down { get; set; }
        public int Max { get; set; }
        public int Min { get; set; }
        public int On { get; set; }
        public int Off { get; set; }
        public int DirectArcPower { get; set; }
        public int QueryActualLevel { get; set; }
    }

    public class ControlDeviceCommands
    {
        public int Rest { get; set; }
        public int Inhibit { get; set; }
        public int ReLight { get; set; }
        public int StartFunctionTest { get; set; }
        public int StartDurationTest { get; set; }
        public int StopTest { get; set; }
    }

    /// <summary>The DALI command ids, with the table of every command the plug-in offers.</summary>
    public class DaliCommands : Commands
    {
        public DaliCommands(DataTable table)
        {
            Table = table;
        }

        public DataTable Table { get; }
        public int GetDtr { get; set; }
        public int GetDtr1 { get; set; }
        public int GetDtr2 { get; set; }
        public int SetDtr { get; set; }
        public int SetDtr1 { get; set; }
        public int SetDtr2 { get; set; }
        public int DtrToMaxLevel { get; set; }
        public int DtrToMinLevel { get; set; }
        public int DtrToPowerOnLevel { get; set; }
        public int DtrToFadeTime { get; set; }
        public int DtrToFadeRate { get; set; }
        public int DtrToSystemFailLevel { get; set; }
        public int ActualLevelToDtr { get; set; }
        public int Reset { get; set; }
        public int StepUp { get; set; }
        public int StepDown { get; set; }
        public int ProlongTime { get; set; }
        public int FunctionTestInterval { get; set; }
        public int DurationTestInterval { get; set; }
        public int TestDelayTimeHigh { get; set; }
        public int TestDelayTimeLow { get; set; }
        public int TestExecTimeout { get; set; }
    }

    public enum InterfaceConnectionStatus
    {
        Disconnected,
        Connected
    }

    public class ConnectionStatus
    {
        public ConnectionStatus(InterfaceConnectionStatus interfaceConnectionStatus, string application, string applicationUniqueId)
        {
            InterfaceConnectionStatus = interfaceConnectionStatus;
            Application = application;
            ApplicationUniqueId = applicationUniqueId;
        }

        public InterfaceConnectionStatus InterfaceConnectionStatus { get; }
        public string Application { get; }
        public string ApplicationUniqueId { get; }
    }

    public enum ReadWriteStatus
    {
        Read,
        Write,
        ReadWrite
    }

    public enum GroupType
    {
        Dali
    }

    public enum NumberOfDevices
    {
        Zero = 0,
        One = 1,
        Multiple = 2
    }

    /// <summary>What a scan by short address found: the answer count per short address, and whether
    /// devices without a short address answered.</summary>
    public class DiscoveredDevices
    {
        public DiscoveredDevices(Dictionary<byte, NumberOfDevices> devicesByShortAddress, NumberOfDevices uncommissionedDevices)
        {
            DevicesByShortAddress = devicesByShortAddress;
            UncommissionedDevices = uncommissionedDevices;
        }

        public static DiscoveredDevices None => new DiscoveredDevices(new Dictionary<byte, NumberOfDevices>(), NumberOfDevices.Zero);

        public Dictionary<byte, NumberOfDevices> DevicesByShortAddress { get; }
        public NumberOfDevices UncommissionedDevices { get; }
    }

    /// <summary>The flags of the virtual device properties, in the order given.</summary>
    public class VirtualDeviceProperties
    {
        public VirtualDeviceProperties(params bool[] properties)
        {
            Properties = properties;
        }

        public bool[] Properties { get; }
    }

    public enum CommissioningStatus
    {
        Success,
        UserCancelled
    }

    public class CommissioningResultEventArgs : EventArgs
    {
        public CommissioningResultEventArgs(List<byte> commissionedDevices, CommissioningStatus status)
        {
            CommissionedDevices = commissionedDevices;
            Status = status;
        }

        public List<byte> CommissionedDevices { get; }
        public CommissioningStatus Status { get; }
    }

    public class DiscoverStatusEventArgs : EventArgs
    {
        public DiscoverStatusEventArgs(string statusMessage, int numberOfDevicesFound)
        {
            StatusMessage = statusMessage;
            NumberOfDevicesFound = numberOfDevicesFound;
        }

        public string StatusMessage { get; }
        public int NumberOfDevicesFound { get; }
    }

    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(bool success, bool userActionRequired)
        {
            Success = success;
            UserActionRequired = userActionRequired;
        }

        public bool Success { get; }
        public bool UserActionRequired { get; }
    }

    public class StringEventArgs : EventArgs
    {
        public string Value { get; set; }
    }

    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(InterfaceConnectionStatus status)
        {
            Status = status;
        }

        public InterfaceConnectionStatus Status { get; }
    }

    public class LogEventArgs : EventArgs
    {
        public string Message { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class SniffingDataEventArgs : EventArgs
    {
        public string Data { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string TimeStamp { get; set; }
        public string IsAnswer { get; set; }
        public string FrameTimeStamp { get; set; }
        public string CommandId { get; set; }
        public string CommandName { get; set; }
        public string CommandType { get; set; }
        public string CommandAddress { get; set; }
    }

    public class ScanByShortAddressEventArgs : EventArgs
    {
        public ScanByShortAddressEventArgs(DiscoveredDevices discoveredDevices, bool success)
        {
            DiscoveredDevices = discoveredDevices;
            Success = success;
        }

        public DiscoveredDevices DiscoveredDevices { get; }
        public bool Success { get; }
    }

    public class ScanByRandomAddressAndCommissionEventArgs : EventArgs
    {
        public ScanByRandomAddressAndCommissionEventArgs(Dictionary<byte, bool> shortAddresses, bool success)
        {
            ShortAddresses = shortAddresses;
            Success = success;
        }

        public Dictionary<byte, bool> ShortAddresses { get; }
        public bool Success { get; }
    }

    public class ScanSingleDeviceAndCommissionEventArgs : EventArgs
    {
        public ScanSingleDeviceAndCommissionEventArgs(byte? shortAddress, bool success)
        {
            ShortAddress = shortAddress;
            Success = success;
        }

        public byte? ShortAddress { get; }
        public bool Success { get; }
    }

    public class BooleanResultEventArgs : EventArgs
    {
        public BooleanResultEventArgs(bool result)
        {
            Result = result;
        }

        public bool Result { get; }
    }

    public class NetworkStatusEventArgs : EventArgs
    {
        public NetworkStatusEventArgs(Result result)
        {
            Result = result;
        }

        public Result Result { get; }
    }
}

/*
 * Adapts a DALI communication module to a set of comm-layer interfaces for commissioning,
 * addressing, grouping, sniffing and node properties. The constructor stores the module, a
 * memory-bank database handler and a shared cancellation token, creates an empty message queue and
 * device list, and routes four module events to handlers on this instance. Each commissioning
 * method makes a blocking call on the module, checks the cancellation token only after that call
 * returns, and then reports the devices through the CommissioningDone event. Public events are
 * custom accessors that add and remove subscribers on private delegate fields, sometimes under a
 * different name.
 */
using CommLayerInterface;
using DaliCommunicationModule;
using DatabaseHandler;
using NetworkLayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

internal sealed partial class DaliCommLayer : ICommissioning, ICommunicationInterface, ICommHandler, IDisposable, ISniffer, ICommInitialization, IAddressing, IDaliDiscover, IDaliSettings, IGrouping, INodeProperties, IRevealing
{
    /// <summary>
    /// Backing delegate for the public CommissioningDone event, so subscribers attached there are
    /// the ones notified when a commissioning run ends.
    /// </summary>
    private EventHandler<CommissioningResultEventArgs> CommissioningResult;
    private EventHandler<DiscoverStatusEventArgs> commissioningStatusHandler;

    private const string DALI_BUSTER2 = "DALI_BUSTER2";
    private const int INITIALISE = 0x00000102;
    private const int TERMINATE = 0x00000100;
    private const int SET_OPERATING_MODE = 0x00000023;
    private const int SET_DTR = 0x00000101;
    private const byte BROADCAST_ADDRESS = 0xFF;
    private const int MAX_CHANNELS = 64;
    private const int MAX_GROUPS = 16;

    private readonly List<string> _lcpDevices;
    private readonly IMemoryBanksDatabaseHandler _memoryBanksDatabaseHandler;

    private readonly IDaliCommunicationModule _comm;
    private readonly Queue<CommunicationMessage> _messageQueue;

    private readonly Utility.Types.CancellationToken _cancellationToken;

    private EventHandler<StatusEventArgs> commInitializationHandler;
    private EventHandler<StatusEventArgs> commFinalizationHandler;
    private EventHandler CommunicationFinished;
    private EventHandler<StringEventArgs> updateProgressHandler;
    private EventHandler<ConnectionEventArgs> ConnectionChanged;
    private EventHandler<LogEventArgs> LogReceived;
    private EventHandler<SniffingDataEventArgs> sniffingDataHandler;
    private EventHandler deviceInitDoneHandler;
    private EventHandler<Utility.EventArgs.ResultEventArgs> allAddressesResetHandler;
    private EventHandler<Utility.EventArgs.ResultEventArgs> addressResetHandler;
    private EventHandler<Utility.EventArgs.ResultEventArgs> addressSetDone;
    private EventHandler<DiscoverStatusEventArgs> discoverStatus;
    private EventHandler<ScanByShortAddressEventArgs> scanShortAddressHandler;
    private EventHandler<ScanByRandomAddressAndCommissionEventArgs> randomScanCommissioned;
    private EventHandler<ScanSingleDeviceAndCommissionEventArgs> scanSingleDeviceHandler;
    private EventHandler<BooleanResultEventArgs> completeResetDoneHandler;
    private EventHandler<NetworkStatusEventArgs> networkStatusChecked;

    private const int QUERY_GROUPS_0_7 = 0xC0;
    private const int QUERY_GROUPS_8_15 = 0xC1;
    private const int QUERY_CONTROL_GEAR = 145;
    private const int NUMBER_OF_GROUPS = 16;
    /// <summary>
    /// Group addresses run from 64 to 79 inclusive, which is 79 - 64 + 1 = 16 addresses and agrees
    /// with NUMBER_OF_GROUPS.
    /// </summary>
    private const byte GROUP_0_ADDRESS = 64;
    private const byte GROUP_15_ADDRESS = 79;

    private EventHandler<Utility.EventArgs.ResultEventArgs> groupsQueriedHandler;
    private EventHandler<Utility.EventArgs.ResultEventArgs> deviceAddedToGroupHandler;
    private EventHandler<Utility.EventArgs.ResultEventArgs> deviceRemovedFromGroupHandler;
    private EventHandler<Utility.EventArgs.ResultEventArgs> groupRemovedHandler;

    private const byte MB0 = 0;
    private const byte MB_ADDRESS_SERIALNUMBER = 11;
    private const byte MB_ADDRESS_HARDWAREVERSION = 19;
    private const byte HARDWAREVERSION_LENGTH = 2;
    private const byte SERIALNUMBER_LENGTH = 4;
    private const byte SERIALNUMBER_LENGTH_DALI_ED2 = 8;
    private const ushort MB_CONTROLS_PRODUCT_IDENTIFICATION = 0x6432;
    private const byte MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MAJOR_VERSION = 1;
    private const byte MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MINOR_VERSION = 69;

    private EventHandler<EventArgs> nodePropertiesChangedHandler;

    /// <summary>
    /// The token is shared with the caller, so cancelling it elsewhere changes the status that the
    /// commissioning methods report.
    /// </summary>
    internal DaliCommLayer(IMemoryBanksDatabaseHandler memoryBanksDatabaseHandler, IDaliCommunicationModule comm, Utility.Types.CancellationToken cancellationToken)
    {
        _memoryBanksDatabaseHandler = memoryBanksDatabaseHandler;
        _comm = comm;
        _cancellationToken = cancellationToken;
        _messageQueue = new Queue<CommunicationMessage>();
        _lcpDevices = new List<string>();

        // Handlers are attached before any command can be issued, so log, sniffing, discover and
        // commissioning events raised during a later module call already reach this instance.
        _comm.OnLoggingEvent += OnLogMessage;
        _comm.OnSniffingDataEvent += OnSniffingData;
        _comm.OnDiscoverEvent += OnDiscoverStatusChanged;
        _comm.OnCommissioningEvent += OnCommissioningStatus;
    }

    public event EventHandler<CommissioningResultEventArgs> CommissioningDone
    {
        add { CommissioningResult += value; }
        remove { CommissioningResult -= value; }
    }

    public event EventHandler<DiscoverStatusEventArgs> CommissioningStatusEvent
    {
        add { commissioningStatusHandler += value; }
        remove { commissioningStatusHandler -= value; }
    }

    /// <summary>
    /// The module returns a nullable short address, and null leaves the list empty, so the result
    /// event still fires, carrying zero devices.
    /// </summary>
    public void CommissionSingleDevice()
    {
        var matchingDevices = new List<byte>();
        var shortAddress = _comm.CommissionSingleDevice();
        if (shortAddress != null)
        {
            matchingDevices.Add(shortAddress.Value);
        }

        // Cancellation is checked only after the module call has finished, so a device found
        // before the cancel is still reported, but with UserCancelled instead of Success.
        if (_cancellationToken.IsCancellationRequested)
        {
            RaiseCommissioningResult(matchingDevices, CommissioningStatus.UserCancelled);
            return;
        }

        RaiseCommissioningResult(matchingDevices, CommissioningStatus.Success);
    }

    /// <summary>
    /// The module's device list is handed to the result event as it is, and the status depends only
    /// on the token state once the call returns.
    /// </summary>
    public void CommissionAllDevices()
    {
        var matchingDevices = _comm.CommissionAllDevices();

        if (_cancellationToken.IsCancellationRequested)
        {
            RaiseCommissioningResult(matchingDevices, CommissioningStatus.UserCancelled);
            return;
        }

        RaiseCommissioningResult(matchingDevices, CommissioningStatus.Success);
    }

    public void CommissionUncommissionedDevices()
    {
        var matchingDevices = _comm.CommissionUncommissionedDevices();

        if (_cancellationToken.IsCancellationRequested)
        {
            RaiseCommissioningResult(matchingDevices, CommissioningStatus.UserCancelled);
            return;
        }

        RaiseCommissioningResult(matchingDevices, CommissioningStatus.Success);
    }

    /// <summary>
    /// The caller's short-address list is forwarded unchanged, and the module decides which
    /// addresses are commissioned alongside the uncommissioned devices.
    /// </summary>
    public void CommissionUncommissionedDevicesAndDevicesOnShortAddress(List<byte> shortAddresses)
    {
        var matchingDevices = _comm.CommissionUncommissionedDevicesAndDevicesOnShortAddress(shortAddresses);

        if (_cancellationToken.IsCancellationRequested)
        {
            RaiseCommissioningResult(matchingDevices, CommissioningStatus.UserCancelled);
            return;
        }

        RaiseCommissioningResult(matchingDevices, CommissioningStatus.Success);
    }

    public void SwitchPowerSupply(bool powerSupplyOn)
    {
        _comm.SwitchPowerSupply(powerSupplyOn);
    }

    /// <summary>
    /// Any non-null node counts as reachable. The cast to object forces a reference comparison, so
    /// an overloaded == operator on NetworkNode cannot change the result.
    /// </summary>
    public bool CanCommunicateWithNetworkNode(NetworkNode node)
    {
        return (object)node != null;
    }

    /// <summary>
    /// Every one of the six constructor flags is set to true on each call, and a new instance is
    /// returned every time.
    /// </summary>
    public VirtualDeviceProperties GetVirtualDeviceProperties()
    {
        return new VirtualDeviceProperties(true, true, true, true, true, true);
    }

    public event EventHandler<StatusEventArgs> CommInitializationDone
    {
        add { commInitializationHandler += value; }
        remove { commInitializationHandler -= value; }
    }

    public event EventHandler<StatusEventArgs> CommFinalizationDone
    {
        add { commFinalizationHandler += value; }
        remove { commFinalizationHandler -= value; }
    }

    /// <summary>
    /// Subscribers are attached to the CommunicationFinished delegate, so they fire whenever that
    /// delegate is raised, despite the event's name.
    /// </summary>
    public event EventHandler MessageReceivedEvent
    {
        add { CommunicationFinished += value; }
        remove { CommunicationFinished -= value; }
    }
}

/*
 * Implements the DALI communication layer's initialization, finalization and event-subscription
 * members. InitializeCommunication and FinalizeCommunication read the node's DALI address and send
 * command sequences through the shared _comm object. Each reports its outcome by raising a done
 * notification with true or false. The custom event accessors store handlers in backing delegate
 * fields and update those fields atomically through the two compare-exchange helpers at the end.
 */
using System;
using System.Threading;

using CommLayerInterface;
using NetworkLayout;

/// <summary>
/// Dali communication interface.
/// </summary>
internal sealed partial class DaliCommLayer : ICommissioning, ICommunicationInterface, ICommHandler, IDisposable, ISniffer, ICommInitialization, IAddressing, IDaliDiscover, IDaliSettings, IGrouping, INodeProperties, IRevealing
{
    #region CommLayerInterface implementation

    /// <summary>
    /// Each event accessor routes through AddEventHandler or RemoveEventHandler, so concurrent
    /// subscribers cannot overwrite each other's changes to the backing field.
    /// </summary>
    public event EventHandler<StringEventArgs> UpdateProgress
    {
        add { AddEventHandler(ref updateProgressHandler, value); }
        remove { RemoveEventHandler(ref updateProgressHandler, value); }
    }

    public event EventHandler<ConnectionEventArgs> ConnectionStatusChanged
    {
        add { AddEventHandler(ref ConnectionChanged, value); }
        remove { RemoveEventHandler(ref ConnectionChanged, value); }
    }

    public event EventHandler<LogEventArgs> LogMessageEvent
    {
        add { AddEventHandler(ref LogReceived, value); }
        remove { RemoveEventHandler(ref LogReceived, value); }
    }

    public event EventHandler<SniffingDataEventArgs> SniffingDataEvent
    {
        add { AddEventHandler(ref sniffingDataHandler, value); }
        remove { RemoveEventHandler(ref sniffingDataHandler, value); }
    }

    public event EventHandler DeviceInitDone
    {
        add { AddEventHandler(ref deviceInitDoneHandler, value); }
        remove { RemoveEventHandler(ref deviceInitDoneHandler, value); }
    }

    /// <see cref="ICommunicationInterface.Settings"/>
    public CommunicationSetting Settings { get => BuildCommunicationSetting(); set => ApplySelectedInterface(value); }

    /// <see cref="ICommunicationInterface.SniffingAvailable"/>
    public bool SniffingAvailable =>
        _comm.SniffingAvailable;

    #region Initialization

    /// <see cref="ICommunicationInterface.AbortInitializationSupported"/>
    public bool AbortInitializationSupported =>
        false;

    /// <see cref="ICommunicationInterface.InitializationRequiresUserAction(NetworkNode, out string, out string)"/>
    public bool InitializationRequiresUserAction(NetworkLayout.NetworkNode node, out string header, out string text)
    {
        // No user prompt is ever needed, so both outputs are empty and the result is false.
        header = string.Empty;
        text = string.Empty;
        return false;
    }

    /// <see cref="ICommunicationInterface.InitializationRequired(NetworkNode)"/>
    public bool InitializationRequired(NetworkLayout.NetworkNode node) =>
        true;

    /// <see cref="ICommunicationInterface.InitializeCommunication(NetworkNode, ReadWriteStatus, bool)"/>
    public void InitializeCommunication(NetworkLayout.NetworkNode node, ReadWriteStatus status, bool setFactoryMode = true)
    {
        // The `as` casts yield null when the address is not a DaliAddress or the node is not a
        // DeviceNode. Both cases are handled below.
        var daliAddress = node.Address as NetworkLayout.DaliAddress;
        var device = node as NetworkLayout.DeviceNode;

        // Without a DALI address nothing is sent to the bus, and failure is reported straight
        // away.
        if (daliAddress == null)
        {
            RaiseCommInitializationDone(false);
            return;
        }

        // A plain node with no device information takes this branch, as does a device whose types
        // include the looked-up type. Either way the same command is sent twice in a row.
        if (device == null || device.DeviceType.Contains((NetworkLayout.DeviceType)ConstantTable.GetValue(4)))
        {
            _comm.CommandSend(daliAddress.Address, ConstantTable.GetValue(5), (byte)0);
            _comm.CommandSend(daliAddress.Address, ConstantTable.GetValue(5), (byte)0);
        }
        else if (IsLcpDevice(device))
        {
            // LCP devices get a single read instead of the doubled command. Other devices skip to
            // the factory-mode step.
            _comm.Read(daliAddress.Address, (ushort)0, (byte)0, (byte)1);
        }

        // setFactoryMode defaults to true, so callers get this two-command sequence unless they
        // opt out.
        if (setFactoryMode)
        {
            _comm.CommandSend(daliAddress.Address, ConstantTable.GetValue(6), (byte)ConstantTable.GetValue(7));
            _comm.CommandSend(daliAddress.Address, ConstantTable.GetValue(8), (byte)0);
        }

        // The DTR is reset on every success path before completion is raised.
        _comm.ResetDtr();
        RaiseCommInitializationDone(true);
    }

    /// <see cref="ICommunicationInterface.FinalizeCommunication(NetworkNode)"/>
    public void FinalizeCommunication(NetworkLayout.NetworkNode node)
    {
        var daliAddress = node.Address as NetworkLayout.DaliAddress;

        if (daliAddress == null)
        {
            RaiseCommFinalizationDone(false);
            return;
        }

        // Finalization sends the same command twice, then reports success. It does not check any
        // reply.
        _comm.CommandSend(daliAddress.Address, ConstantTable.GetValue(9), (byte)0);
        _comm.CommandSend(daliAddress.Address, ConstantTable.GetValue(9), (byte)0);
        RaiseCommFinalizationDone(true);
    }

    #endregion

    #region Communication Service

    /// <see cref="ICommunicationInterface.AbortInitialization()"/>
    public void AbortInitialization() { }

    #endregion

    #endregion

    #region Event handling

    /// <summary>
    /// Lock-free add: it combines the handler with a snapshot of the field and publishes the result
    /// only if the field still holds that snapshot. If another thread changed the field in between,
    /// CompareExchange returns the newer value and the loop retries with it.
    /// </summary>
    private static void AddEventHandler<T>(ref T field, T value) where T : class
    {
        T current = field;
        T previous;
        do
        {
            previous = current;
            var combined = (T)(object)Delegate.Combine((Delegate)(object)previous, (Delegate)(object)value);
            current = Interlocked.CompareExchange(ref field, combined, previous);
        } while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Mirrors AddEventHandler using Delegate.Remove. When the last handler is removed, the field
    /// becomes null.
    /// </summary>
    private static void RemoveEventHandler<T>(ref T field, T value) where T : class
    {
        T current = field;
        T previous;
        do
        {
            previous = current;
            var reduced = (T)(object)Delegate.Remove((Delegate)(object)previous, (Delegate)(object)value);
            current = Interlocked.CompareExchange(ref field, reduced, previous);
        } while (!ReferenceEquals(current, previous));
    }

    #endregion
}

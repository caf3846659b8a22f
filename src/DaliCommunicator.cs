/*
 * Wraps a DALI bus interface (IDali) behind CommLayerBase. It connects to the interface named in
 * the settings, sends and queries commands by short address, commissions devices and talks to a
 * DaliBuster2 device through DaliBuster2CommStack. Commands are described by DataTables:
 * GetCommands lists every command the library can convert, and DecodeForwardFrame builds the same
 * columns for one sniffed frame. StartSniffing runs SniffForwardFrames on its own thread, which
 * polls a frame scope until _sniffing is cleared and raises SniffingDataReceived for each frame.
 * _dali, _connected, _sniffing and the static _startTime are shared between the UI-facing methods
 * and that thread; ConnectToBus (or the settings dialog) must supply _dali before bus calls can
 * reach a device.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DaliCommunicationModule;
using DraviRix;
using DraviRix.Dali;
using DraviRix.DaliBuster2Driver;
using DraviRix.Generic;
using DraviRix.UI_Elements;
using Utility.IO;
using Application = System.Windows.Forms.Application;
using DaliBuster2 = DraviRix.DaliBuster2.DaliBuster2;

[ExcludeFromCodeCoverage]
internal class DaliCommunicator : CommLayerBase
{
    #region CONSTANTS

    private const String ANSWER_WRITE = "Write";
    private const String ANSWER_READ  = "Read";
    private const String ANSWER_ERROR = "Error";

    #endregion CONSTANTS

    #region PRIVATE PROPERTIES

    /// <summary>
    /// Path of the settings file, built from a resource format template, the executable's directory
    /// and a second resource string; only ShowSettingsWindow passes it on, to the selection dialog.
    /// </summary>
    private readonly String _settingsFile = String.Format(ResourceStrings.GetString(35448),
                                                          Path.GetDirectoryName(Application.ExecutablePath),
                                                          ResourceStrings.GetString(35424));
    /// <summary>
    /// Holds SelectedInterface, which ConnectToBus hands to DaliFactory and which the
    /// SnifferAvailable, PowerSwitchable and Detected checks inspect.
    /// </summary>
    private readonly DaliSettings _daliSettings = new DaliSettings();

    /// <summary>
    /// Current bus object: replaced by ConnectToBus, possibly swapped by the settings dialog
    /// through its ref parameter, and set to null by DisconnectBus.
    /// </summary>
    private        IDali                                      _dali;
    private        Boolean                                    _connected;
    /// <summary>
    /// Static, so it is shared by every instance: the Timestamp of the previously sniffed frame,
    /// with 0 meaning no frame has been seen since the last reset.
    /// </summary>
    private static UInt64                                     _startTime;
    /// <summary>
    /// Loop flag read by the sniffing thread on each pass; StartSniffing sets it and
    /// ResetSniffingState clears it.
    /// </summary>
    private        Boolean                                    _sniffing;
    private        Thread                                     _snifThread;

    #endregion PRIVATE PROPERTIES

    #region CONSTRUCTORS

    /// <summary>
    /// Routes the library's log messages into the Logged event, then tries to connect with whatever
    /// interface the settings currently hold.
    /// </summary>
    public DaliCommunicator()
    {
        Logger.Instance.AddSink(new LogSink(OnLogMessage));

        ConnectToBus();
    }

    /// <summary>
    /// Takes an existing bus object but neither registers the log sink nor connects, so _connected
    /// stays false and IsConnected and SnifferAvailable report false until ConnectToBus runs.
    /// </summary>
    public DaliCommunicator(IDali dali)
    {
        _dali = dali;
    }

    /// <summary>
    /// Clears the loop flag first so the sniffing thread leaves its loop, waits for it to finish,
    /// and only then stops the bus the thread was reading from.
    /// </summary>
    ~DaliCommunicator()
    {
        ResetSniffingState();

        _snifThread?.Join();

        DisconnectBus();
    }

    #endregion CONSTRUCTORS

    #region PUBLIC PROPERTIES

    public event EventHandler<LoggingEventArgs>          Logged;

    public event EventHandler<SniffingEventArgs>         SniffingDataReceived;

    public event EventHandler<DiscoverEventArgs>         CommissioningProgress;

    public Boolean                                       IsConnected => _connected;

    public String                                        SelectedInterface
    {
        get => _daliSettings.SelectedInterface;
        set => _daliSettings.SelectedInterface = value;
    }

    /// <summary>
    /// True only when the selected interface name contains a marker resource string and the last
    /// connect attempt did not fail.
    /// </summary>
    public Boolean                                       SnifferAvailable
    {
        get
        {
            if(_daliSettings.SelectedInterface == null
            || !_daliSettings.SelectedInterface.Contains(ResourceStrings.GetString(35409)))
                return false;

            return _connected;
        }
    }

    /// <summary>
    /// Uses the same marker test as SnifferAvailable but ignores whether the bus is connected.
    /// </summary>
    public Boolean                                       PowerSwitchable =>
        !String.IsNullOrEmpty(_daliSettings.SelectedInterface)
     && _daliSettings.SelectedInterface.Contains(ResourceStrings.GetString(35409));

    /// <summary>
    /// An empty or blank selection counts as detected. A selection with a separator is matched by
    /// the part before its first separator against the known interface keys; otherwise it may match
    /// either a key or a description.
    /// </summary>
    public Boolean                                       Detected
    {
        get
        {
            if(String.IsNullOrWhiteSpace(SelectedInterface))
                return true;

            Char separator = (Char)ConstantTable.GetValue(32);

            if(SelectedInterface.Contains(separator))
            {
                String selectedItfType = SelectedInterface.Split(separator)[0];

                return GetKnownInterfaces().Any(x => x.Key.Equals(selectedItfType));
            }

            return GetKnownInterfaces().Any(x => x.Value.Equals(SelectedInterface))
                || GetKnownInterfaces().Any(x => x.Key.Equals(SelectedInterface));
        }
    }

    #endregion PUBLIC PROPERTIES

    #region PRIVATE METHODS

    /// <summary>
    /// Builds a one-row table with the id, name and type columns that GetCommands uses, plus an
    /// address column, so the sniffer can read the decoded fields by column name. A frame the
    /// library cannot convert yields id 0 and placeholder strings.
    /// </summary>
    private DataRow DecodeForwardFrame(Byte addr, Byte cmd)
    {
        IDaliObject daliObject;
        DataTable table = new DataTable(ResourceStrings.GetString(35416));

        table.Columns.Add(ResourceStrings.GetString(35401), typeof(Int32));
        table.Columns.Add(ResourceStrings.GetString(35376), typeof(String));
        table.Columns.Add(ResourceStrings.GetString(35385), typeof(String));
        table.Columns.Add(ResourceStrings.GetString(35831), typeof(String));
        
        // Maps the frame's address byte and command byte to a command object, or to null when no
        // command matches.
        daliObject = DaliUtils.Convert(addr, cmd);
        
        if(daliObject != null)
        {
            DaliCommandType cmdType = daliObject.Type;

            String type = cmdType.ToString();

            // The address stays a placeholder unless GetDaliAddress can extract one from the
            // command object.
            String address = ResourceStrings.GetString(35836);

            DaliAddress daliAddress = 0;

            if(DaliUtils.GetDaliAddress(daliObject, ref daliAddress))
                address = daliAddress.ToString();

            // The id is the numeric value of the DaliCommands enum member whose name equals the
            // command's name; Enum.Parse throws if no such member exists.
            table.Rows.Add((Int32)Enum.Parse(typeof(DraviRix.Dali.DaliCommands), daliObject.Command.ToString()),
                           daliObject.Command.ToString(),
                           type,
                           address);
        }
        else
            table.Rows.Add(0,
                           ResourceStrings.GetString(35836),
                           ResourceStrings.GetString(35811),
                           ResourceStrings.GetString(35811));
        
        // Exactly one row was added on either branch, so row 0 always exists.
        return table.Rows[0];
    }

    /// <summary>
    /// Device id for DaliBuster2CommStack calls: taken from a DaliBuster2Dali bus, otherwise 1,
    /// including when no bus is set.
    /// </summary>
    private Int32 GetDeviceId()
    {
        if(_dali == null) return 1;

        if(_dali is DaliBuster2Dali daliBuster2Dali) return daliBuster2Dali.DeviceId;

        return 1;
    }

    /// <summary>
    /// Runs on the sniffing thread until _sniffing is cleared. Precondition: _dali is a
    /// DaliBuster2Dali, otherwise the cast throws. StartSniffing guarantees this only as far as
    /// SnifferAvailable does.
    /// </summary>
    private void SniffForwardFrames()
    {
        DataRow matchingCommand = default;

        // A separate DaliBuster2 handle is opened for the same device id; its frame scope is
        // started and attached here, then detached and stopped after the loop ends.
        DaliBuster2 daliBuster2 = new DaliBuster2(((DaliBuster2Dali)_dali).DeviceId);

        daliBuster2.FrameScope.Start();

        Int32 id = daliBuster2.FrameScope.Attach();

        while(_sniffing)
        {
            // Fetches the frames held for this attachment id; the loop body runs once for each of
            // them.
            DraviRix.DaliBuster2Driver.DaliFrame[] frames = daliBuster2.FrameScope.GetObjects(id);

            foreach(DraviRix.DaliBuster2Driver.DaliFrame frame in frames)
            {
                SniffingEventArgs newValues = new SniffingEventArgs();

                // Data starts with a prefix string, followed either by a placeholder for a frame
                // without bytes or by each data byte formatted with a resource format string.
                StringBuilder dataBuilder = new StringBuilder(ResourceStrings.GetString(35809));

                if(frame.NumberOfBytes == 0)
                    dataBuilder.Append(ResourceStrings.GetString(35812));
                else
                    for(Int32 byteNumber = 0; byteNumber < frame.NumberOfBytes; byteNumber++)
                        dataBuilder.Append(frame.Data[byteNumber].ToString(ResourceStrings.GetString(36409)));

                newValues.Data = dataBuilder.ToString();

                newValues.TimeStamp    = frame.Time.ToString(ResourceStrings.GetString(35819));
                newValues.ErrorCode    = frame.ErrorCode;
                // Enum.GetName returns null when the error code is not a defined FrameErrors
                // member.
                newValues.ErrorMessage = Enum.GetName(typeof(DraviRix.DaliBuster2Driver.FrameErrors),
                                                      (DraviRix.DaliBuster2Driver.FrameErrors)frame.ErrorCode);

                // Only error-free frames are decoded. Answer frames show Data0 as their name,
                // while forward frames are decoded from Data0 (address) and Data1 (command).
                if(frame.ErrorCode == 0)
                {
                    if(frame.IsAnswer())
                    {
                        newValues.IsAnswer       = ResourceStrings.GetString(35798);
                        newValues.CommandName    = frame.Data0.ToString(CultureInfo.InvariantCulture);
                        newValues.CommandId      = ResourceStrings.GetString(35836);
                        newValues.CommandType    = ResourceStrings.GetString(35803);
                        newValues.CommandAddress = ResourceStrings.GetString(35836);
                    }
                    else
                    {
                        newValues.IsAnswer    = ResourceStrings.GetString(35778);
                        matchingCommand       = DecodeForwardFrame(frame.Data0, frame.Data1);
                        newValues.CommandName = matchingCommand.Field<String>(ResourceStrings.GetString(35376));

                        Int32 commandId = matchingCommand.Field<Int32>(ResourceStrings.GetString(35401));

                        // Id -1, or the constant that CreateCommands also uses for DirectArcPower,
                        // gets the argument byte Data1 appended to its name.
                        if(commandId == -1 || commandId == ConstantTable.GetValue(36))
                        {
                            newValues.CommandName = newValues.CommandName
                                                  + ResourceStrings.GetString(35762)
                                                  + frame.Data1.ToString(CultureInfo.InvariantCulture);
                            newValues.CommandId   = ResourceStrings.GetString(35780);
                        }
                        else if(commandId >= ConstantTable.GetValue(63))
                        {
                            newValues.CommandName = String.Concat(ResourceStrings.GetString(35768), commandId & 0xFF);
                            newValues.CommandId   = String.Concat(ResourceStrings.GetString(35738), commandId & 0xFF);
                        }
                        else
                            newValues.CommandId = ResourceStrings.GetString(35738)
                                                + commandId.ToString(ResourceStrings.GetString(35743));

                        newValues.CommandType    = matchingCommand.Field<String>(ResourceStrings.GetString(35385));
                        newValues.CommandAddress = matchingCommand.Field<String>(ResourceStrings.GetString(35831));
                    }
                }
                else
                {
                    newValues.IsAnswer       = ResourceStrings.GetString(35714);
                    newValues.CommandName    = ResourceStrings.GetString(35836);
                    newValues.CommandId      = ResourceStrings.GetString(35836);
                    newValues.CommandType    = ResourceStrings.GetString(35803);
                    newValues.CommandAddress = ResourceStrings.GetString(35836);
                }

                // Unsigned difference between this frame's timestamp and the previous frame's,
                // read from the static field.
                UInt64 currentTime = frame.Timestamp - _startTime;

                // The first frame after a reset shows _startTime itself, which is 0. For frames at
                // 1000 and 1250, the first shows 0 and the second shows 250.
                newValues.FrameTimeStamp = (_startTime > 0)
                                               ? currentTime.ToString(CultureInfo.InvariantCulture)
                                               : _startTime.ToString(CultureInfo.InvariantCulture);

                OnSniffingData(newValues);

                // Stored after the event is raised, so the next frame's delta is measured from
                // this frame.
                _startTime = frame.Timestamp;
            }

            // Waits 1 ms between polls so the loop does not spin at full speed.
            Thread.Sleep(1);
        }

        daliBuster2.FrameScope.Detach(id);

        daliBuster2.FrameScope.Stop();
    }

    /// <summary>
    /// Wraps the command table in a DaliCommands object and fills in the fixed numeric codes for
    /// light control, DTR handling, test timing and control-device commands. Some codes are
    /// literals and the rest come from ConstantTable.
    /// </summary>
    private static CommLayerInterface.DaliCommands CreateCommands(DataTable commands)
    {
        CommLayerInterface.DaliCommands daliCommands = new CommLayerInterface.DaliCommands(commands);

        ((CommLayerInterface.Commands)daliCommands).LightControl.Up   = 1;
        ((CommLayerInterface.Commands)daliCommands).LightControl.Down = 2;
        ((CommLayerInterface.Commands)daliCommands).LightControl.Max  = 5;
        ((CommLayerInterface.Commands)daliCommands).LightControl.Min  = ConstantTable.GetValue(12);
        ((CommLayerInterface.Commands)daliCommands).LightControl.On   = 8;
        ((CommLayerInterface.Commands)daliCommands).LightControl.Off  = 0;
        ((CommLayerInterface.Commands)daliCommands).LightControl.DirectArcPower   = ConstantTable.GetValue(36);
        ((CommLayerInterface.Commands)daliCommands).LightControl.QueryActualLevel = ConstantTable.GetValue(30);

        daliCommands.GetDtr               = ConstantTable.GetValue(37);
        daliCommands.GetDtr1              = ConstantTable.GetValue(38);
        daliCommands.GetDtr2              = ConstantTable.GetValue(39);
        daliCommands.SetDtr               = ConstantTable.GetValue(6);
        daliCommands.SetDtr1              = ConstantTable.GetValue(40);
        daliCommands.SetDtr2              = ConstantTable.GetValue(41);
        daliCommands.DtrToMaxLevel        = ConstantTable.GetValue(42);
        daliCommands.DtrToMinLevel        = ConstantTable.GetValue(43);
        daliCommands.DtrToPowerOnLevel    = ConstantTable.GetValue(44);
        daliCommands.DtrToFadeTime        = ConstantTable.GetValue(45);
        daliCommands.DtrToFadeRate        = ConstantTable.GetValue(46);
        daliCommands.DtrToSystemFailLevel = ConstantTable.GetValue(47);
        daliCommands.ActualLevelToDtr     = ConstantTable.GetValue(48);
        daliCommands.Reset                = ConstantTable.GetValue(49);
        daliCommands.StepUp               = 3;
        daliCommands.StepDown             = 4;

        ((CommLayerInterface.Commands)daliCommands).ControlDevice.Rest              = ConstantTable.GetValue(50);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.Inhibit           = ConstantTable.GetValue(51);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.ReLight           = ConstantTable.GetValue(52);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.StartFunctionTest = ConstantTable.GetValue(53);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.StartDurationTest = ConstantTable.GetValue(54);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.StopTest          = ConstantTable.GetValue(55);

        daliCommands.ProlongTime          = ConstantTable.GetValue(56);
        daliCommands.FunctionTestInterval = ConstantTable.GetValue(57);
        daliCommands.DurationTestInterval = ConstantTable.GetValue(58);
        daliCommands.TestDelayTimeHigh    = ConstantTable.GetValue(59);
        daliCommands.TestDelayTimeLow     = ConstantTable.GetValue(60);
        daliCommands.TestExecTimeout      = ConstantTable.GetValue(61);

        return daliCommands;
    }

    #endregion PRIVATE METHODS

    #region METHODS

    /// <summary>
    /// Lists every DaliCommands enum name that DaliUtils.Convert accepts, with its numeric id,
    /// name, type, and a parameter count of 2 when ParameterCodeTable has an entry for the name or
    /// 1 otherwise. Names that Convert rejects are skipped.
    /// </summary>
    public CommLayerInterface.Commands GetCommands()
    {
        DataTable table = new DataTable(ResourceStrings.GetString(35416));

        table.Columns.Add(ResourceStrings.GetString(35401), typeof(Int32));
        table.Columns.Add(ResourceStrings.GetString(35376), typeof(String));
        table.Columns.Add(ResourceStrings.GetString(35385), typeof(String));
        table.Columns.Add(ResourceStrings.GetString(35366), typeof(Int32));

        String[] commandNames = Enum.GetNames(typeof(DraviRix.Dali.DaliCommands));

        for(Int32 i = 0; i < commandNames.Length; i++)
        {
            String commandName = commandNames[i];

            IDaliObject daliObject = DaliUtils.Convert(commandName);

            if(daliObject == null)
                continue;

            DaliCommandType cmdType = daliObject.Type;

            String type = cmdType.ToString();

            table.Rows.Add((Int32)Enum.Parse(typeof(DraviRix.Dali.DaliCommands), commandName),
                           commandName,
                           type,
                           ParameterCodeTable.ParameterCodes.ContainsKey(commandName) ? 2 : 1);
        }

        return CreateCommands(table);
    }

    /// <summary>
    /// Stops the current bus before the dialog opens. On any result other than OK the method
    /// returns without restarting anything.
    /// </summary>
    public void ShowSettingsWindow()
    {
        if(_dali != null)
        {
            _dali.Stop();
        }

        DialogResult dr = Dialogs.DaliSelectionDialog(_settingsFile, ref _dali);

        if(dr != DialogResult.OK)
            return;

        // The chosen resource description becomes the selection, and ConnectToBus then builds a
        // new bus object from it through DaliFactory, replacing the instance the dialog returned.
        _daliSettings.SelectedInterface = _dali.ResourceDescription;

        ConnectToBus();
    }

    /// <summary>
    /// For the HID interface key, lists HID devices whose description contains a marker string,
    /// keyed by their numeric id with their serial number as the value; for any other key, lists
    /// serial port names keyed and valued by name. A duplicate key shows a message box and is not
    /// added.
    /// </summary>
    public Dictionary<String, String> GetPorts(String selectedInterface)
    {
        Dictionary<String, String> selectableItems = new Dictionary<String, String>();

        if(selectedInterface == ResourceStrings.GetString(36282))
        {
            KeyValuePair<Int32, String>[] HIDInterfaces = DaliBuster2CommStack.GetHidDevices();

            for(Int32 i = 0; i < HIDInterfaces.Length; i++)
                if(!selectableItems.ContainsKey(HIDInterfaces[i].Key.ToString(CultureInfo.InvariantCulture)))
                {
                    if(!HIDInterfaces[i].Value.Contains(ResourceStrings.GetString(35346)))
                        continue;

                    String DeviceDescription;

                    // May be null when reading the serial number throws a NullReferenceException.
                    DeviceDescription = GetApplicationUniqueId(HIDInterfaces[i].Key);

                    selectableItems.Add(HIDInterfaces[i].Key.ToString(CultureInfo.InvariantCulture),
                                        DeviceDescription);
                }
                else
                    MessageBox.Show(ResourceStrings.GetString(35334));
        }
        else
        {
            String[] serialPorts = SerialPort.GetPortNames();

            for(Int32 i = 0; i < serialPorts.Length; i++)
            {
                String port = serialPorts[i];

                if(!selectableItems.ContainsKey(port))
                    selectableItems.Add(port, port);
                else
                    MessageBox.Show(ResourceStrings.GetString(35334));
            }
        }

        return selectableItems;
    }

    /// <summary>
    /// Builds a new dictionary on every call, with five entries that map an interface key to its
    /// description; Detected checks both sides.
    /// </summary>
    public Dictionary<String, String> GetKnownInterfaces() =>
        new Dictionary<String, String>
        {
            { ResourceStrings.GetString(36282), ResourceStrings.GetString(35531) },
            { ResourceStrings.GetString(35491), ResourceStrings.GetString(35479) },
            { ResourceStrings.GetString(35467), ResourceStrings.GetString(35704) },
            { ResourceStrings.GetString(35689), ResourceStrings.GetString(35650) },
            { ResourceStrings.GetString(35661), ResourceStrings.GetString(35637) }
        };

    /// <summary>
    /// With no selection, only the flag is cleared and any existing _dali is left as it is.
    /// </summary>
    public void ConnectToBus()
    {
        BusResults res;

        if(_daliSettings?.SelectedInterface == null)
        {
            _connected = false;

            return;
        }

        // Starts as the raw value -1, and _connected is computed from this value when the factory
        // returns null.
        res = (BusResults)(-1);

        _dali = DaliFactory.Instance.GetIDali(_daliSettings.SelectedInterface);

        if(_dali != null)
        {
            // A bus in status 3 is stopped before Start is called on it.
            if((Int32)_dali.BusStatus == 3)
            {
                _dali.Stop();
            }

            res = _dali.Start();
        }

        // Any start result other than Fail counts as connected.
        _connected = (res != BusResults.Fail);
    }

    /// <summary>
    /// Stops and drops the bus, then clears the sniffing flag; the sniffing thread is not joined
    /// here and leaves its loop on its next check.
    /// </summary>
    public void DisconnectBus()
    {
        if(_dali != null)
        {
            _dali.Stop();

            _dali = null;
        }

        _connected = false;
        
        ResetSniffingState();
    }

    /// <summary>
    /// The short address is turned into its long form (5 becomes 11) and set on the command,
    /// together with the caller's data, before the read. Only a zero result copies cmd.Value back
    /// into data. A missing bus and the two caught exception types all return the ConstantTable 0
    /// result.
    /// </summary>
    public DaliResults QueryDevice(Byte shortAddress, IDaliObject cmd, ref Byte data)
    {
        if(_dali != null)
        {
            Byte address = DaliLongAddress(shortAddress);

            cmd.Address = address;

            DaliResults result;

            try
            {
                cmd.Data = data;

                result = cmd.Read(_dali, true);
            }
            catch(InvalidOperationException)
            {
                return (DaliResults)ConstantTable.GetValue(0);
            }
            catch(TimeoutException)
            {
                return (DaliResults)ConstantTable.GetValue(0);
            }

            if(result == 0)
                data = cmd.Value;

            return result;
        }

        return (DaliResults)ConstantTable.GetValue(0);
    }

    /// <summary>
    /// Sets the address and data on the command even when no bus is present; the result then stays
    /// the ConstantTable 0 value, which is also returned for the two caught exceptions.
    /// </summary>
    public DaliResults SendCommand(Byte shortAddress, IDaliObject cmd, Byte data)
    {
        DaliResults result = (DaliResults)ConstantTable.GetValue(0);

        cmd.Address = DaliLongAddress(shortAddress);
        cmd.Data    = data;

        if(_dali != null)
        {
            try
            {
                result = cmd.Write(_dali);
            }
            catch (TimeoutException)
            {
                return (DaliResults)ConstantTable.GetValue(0);
            }
            catch (InvalidOperationException)
            {
                return (DaliResults)ConstantTable.GetValue(0);
            }
        }

        return result;
   }

    /// <summary>
    /// Returns false when the sniffer is unavailable or already running. The timestamp is reset so
    /// the first frame shows 0, and the flag is set before the thread starts so its loop runs from
    /// the first check.
    /// </summary>
    public Boolean StartSniffing()
    {
        if(!SnifferAvailable)
            return false;

        if(_sniffing)
            return false;

        _startTime = 0;

        _sniffing = true;

        _snifThread = new Thread(SniffForwardFrames);

        _snifThread.Start();

        return true;
    }

    /// <summary>
    /// The sniffing thread finishes its current batch of frames before it sees the cleared flag.
    /// </summary>
    public void ResetSniffingState() 
    {
        _sniffing  = false;
        _startTime = 0;
    }

    /// <summary>
    /// Writes 1 to switch bus power on or 0 to switch it off, at the ConstantTable 33 location of
    /// the current device's comm stack.
    /// </summary>
    public void SetBusPower(Boolean on)
    {
        if(on)
            DaliBuster2CommStack
               .Instance(GetDeviceId())
               .WriteByte((Byte)ConstantTable.GetValue(33), 0, 0, 1);
        else
            DaliBuster2CommStack
               .Instance(GetDeviceId())
               .WriteByte((Byte)ConstantTable.GetValue(33), 0, 0, 0);
    }

    /// <summary>
    /// Convert.ToUInt32 turns true into 1 and false into 0, and the value is written as a UInt32.
    /// </summary>
    public void SetGlitchFilter(Boolean on)
    {
        DaliBuster2CommStack.Instance(GetDeviceId()).WriteUInt32((Byte)ConstantTable.GetValue(34), 0, 8, Convert.ToUInt32(on));
    }

    /// <summary>
    /// Reads a string from the device; one known reply string is replaced by another resource
    /// string, and an empty reply becomes null.
    /// </summary>
    public String GetApplicationName()
    {
        String hardwareInfo;

        Boolean result = DaliBuster2CommStack.Instance(GetDeviceId()).ReadString(16, 0, 0, out hardwareInfo);

        if(hardwareInfo == ResourceStrings.GetString(35623))
            hardwareInfo = ResourceStrings.GetString(35628);
        else if(String.IsNullOrEmpty(hardwareInfo))
            hardwareInfo = null;

        return hardwareInfo;
    }

    /// <summary>
    /// Uses the given id, or the current device id when none is given, and keeps the text before
    /// the first NUL character; a NullReferenceException yields null.
    /// </summary>
    public String GetApplicationUniqueId(Int32? id = null)
    {
        try
        {
            return DaliBuster2CommStack.GetSerialNumber(id ?? GetDeviceId()).Split('\0')[0];
        }
        catch (NullReferenceException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same read as GetApplicationName but with a last argument of 1; the string is returned
    /// unchanged.
    /// </summary>
    public String GetVersion()
    {
        String hardwareInfo;

        DaliBuster2CommStack.Instance(GetDeviceId()).ReadString(16, 0, 1, out hardwareInfo);

        return hardwareInfo;
    }

    /// <summary>
    /// A zero byte from the device is reported as null, and any other value is returned as is.
    /// </summary>
    public Byte? GetHardwareVersion()
    {
        Byte res;

        Byte? data = null;

        DaliBuster2CommStack.Instance(GetDeviceId()).ReadByte(16, 0, (Byte)ConstantTable.GetValue(12), out res);

        if(res > 0)
            data = res;

        return data;
    }

    /// <summary>
    /// Delegates to DaliFunctional, passing both flags negated plus true, and forwards its progress
    /// to CommissioningProgress. Any exception yields an empty list; otherwise the found addresses
    /// are converted to short form.
    /// </summary>
    public List<Byte> CommissionDevices(Boolean keepShortAddress, Boolean automatic)
    {
        DaliAddress[] newShortAddress = new DaliAddress[0];
        
        DaliFunctional dal = new DaliFunctional(_dali);

        dal.CommissioningStatusEvent += OnCommissioningStatus;

        try
        {
            dal.StartCommissioning(!keepShortAddress,
                                   !automatic,
                                   true,
                                   ref newShortAddress);
        }
        catch(Exception)
        {
            return new List<Byte>();
        }

        List<Byte> myShortAddressList = newShortAddress.Select(DaliShortAddress)
                                                       .ToList();

        return myShortAddressList;
    }

    /// <summary>
    /// Runs the search with the extra checks; the Boolean result is ignored, and any found
    /// addresses are returned converted to short form.
    /// </summary>
    public List<Byte> CommissionOneDevice()
    {
        DaliAddress[] newShortAddress;
        
        try
        {
            BroadcastInitialize(true, out newShortAddress);
        }
        catch (Exception)
        {
            return new List<Byte>();
        }

        List<Byte> myShortAddressList = newShortAddress.Select(DaliShortAddress)
                                                       .ToList();

        return myShortAddressList;
    }

    /// <summary>
    /// Checks whether a USB device with these two ids is connected.
    /// </summary>
    public Boolean IsDeviceAvailable()
    {
        UInt16[] usbData =
            {
                (UInt16)ConstantTable.GetValue(35),
                3
            };

        UsbDetector usbDetector = new UsbDetector(usbData[0], usbData[1]);

        return usbDetector.IsConnected();
    }

    /// <summary>
    /// broadcast initialize method
    /// </summary>
    /// <param name="shortAddressList"> Out Array of the found DaliAddresses </param>
    /// <param name="extraSafe">
    /// if false, no further action is done on the bus after the search
    /// if true, the found addresses are checked again and the bus is searched once more
    /// </param>
    private Boolean BroadcastInitialize(Boolean extraSafe, out DaliAddress[] shortAddressList)
    {
        // Set once a device is added to the list, cleared when the extra checks remove every
        // device, and returned to the caller.
        Boolean init    = false;
        Boolean same    = false;
        // The outer loop ends when same is set (the same address came up twice, or the device
        // already had an address) or when running is cleared (the final COMPARE was not
        // confirmed).
        Boolean running = true;
        
        Byte    oldDefault;
        UInt32  oldANum;
        
        List<DaliAddress> newShortAddress;

        IDaliObject command;
        DaliResults responseData;

        // The default address is changed for the duration of the search and put back after the
        // final TERMINATE, or before the TERMINATE that follows a failed COMPARE.
        oldDefault = DaliObjectBase.DefaultAddress;
        DaliObjectBase.DefaultAddress = (Byte)ConstantTable.GetValue(64);

        // Seeded with a constant so the first address found is compared against a known value.
        oldANum = (UInt32)ConstantTable.GetValue(65);

        newShortAddress = new List<DaliAddress>();

        // The out parameter gets the empty array now, so every early return leaves it assigned.
        shortAddressList = newShortAddress.ToArray();

        // TERMINATE ends any earlier session; INITIALISE with 0xFF selects devices without a short
        // address in DALI, and RANDOMISE makes them pick new random addresses before the pause.
        new Dali_TERMINATE().Write(_dali);

        DaliUtils.SetData(new Dali_INITIALISE(), 0xFF).Write(_dali);

        new Dali_RANDOMISE().Write(_dali);

        Thread.Sleep(ConstantTable.GetValue(66));

        while(!same && running)
        {
            UInt32 aNum = (UInt32)ConstantTable.GetValue(67);

            // Binary search from bit ConstantTable 68 down to bit 0. Each bit is cleared and kept
            // at 0 if some device answers COMPARE (random address at or below the search address).
            // For devices at 5 and 6 and a start of 111: 011 gets no answer so the bit returns to
            // 1; 101 gets an answer; 100 gets none so the bit is set again, giving 101, which is
            // 5.
            for (Int32 i = ConstantTable.GetValue(68); i >= 0; i--)
            {
                // Lets the UI thread process its message queue during the long search.
                Application.DoEvents();

                aNum &= (UInt32)(~(1 << i));

                command = new Dali_SEARCH_ADDRESS_H
                              {
                                  Data = (Byte)((aNum >> 16) & 0xff)
                              };

                command.Write(_dali);

                command = new Dali_SEARCH_ADDRESS_M
                              {
                                  Data = (Byte)((aNum >> 8) & 0xff)
                              };

                command.Write(_dali);

                command = new Dali_SEARCH_ADDRESS_L
                              {
                                  Data = (Byte)(aNum & 0xff)
                              };

                command.Write(_dali);

                responseData = new Dali_COMPARE().Read(_dali, 0);

                // A result equal to the ConstantTable 0 error value restores the default address,
                // ends the session and returns false.
                if(responseData == (DaliResults)ConstantTable.GetValue(0))
                {
                    DaliObjectBase.DefaultAddress = oldDefault;
                    new Dali_TERMINATE().Write(_dali);
                    return false;
                }

                Boolean addressBitIsZero = (responseData == DaliResults.NoDataAvail);

                if(addressBitIsZero)
                    aNum |= (UInt32)(1 << i);
            }
            
            // The final address is sent again and confirmed with COMPARE, which must succeed with
            // value 0xFF for the search to continue.
            command = new Dali_SEARCH_ADDRESS_H
                          {
                              Data = (Byte)((aNum >> 16) & 0xff)
                          };

            command.Write(_dali);

            command = new Dali_SEARCH_ADDRESS_M
                          {
                              Data = (Byte)((aNum >> 8) & 0xff)
                          };

            command.Write(_dali);

            command = new Dali_SEARCH_ADDRESS_L
                          {
                              Data = (Byte)(aNum & 0xff)
                          };

            command.Write(_dali);

            command = new Dali_COMPARE();

            responseData = command.Read(_dali, 0);

            if(responseData != 0 || command.Value != 0xFF)
            {
                running = false;
            }
            else
            {
                // Finding the same address twice means no new device was found, so the search
                // stops.
                if(aNum == oldANum)
                    same = true;
                else
                    oldANum = aNum;

                if(!same)
                {
                    // The selected device is given short address data 0 and read back; if masked
                    // bits of the reply are set, the search stops, otherwise address 0 is recorded
                    // and progress is reported.
                    DaliUtils.SetData(new Dali_PROGRAM_SHORT_ADDRESS(), 0)
                             .Write(_dali);

                    command = new Dali_QUERY_SHORT_ADDRESS();

                    responseData = DaliUtils.SetData(command, 0)
                                            .Read(_dali, 0);

                    if(responseData == 0)
                        if((command.Value & ConstantTable.GetValue(62)) != 0)
                            same = true;
                        else
                        {
                            newShortAddress.Add(0);
                            init = true;

                            CommissioningEventArgs returnedInformation = new CommissioningEventArgs
                                                                         {
                                                                             LastDaliAddressFound = 0,
                                                                             NumberOfFoundDevices = newShortAddress.Count
                                                                         };

                            OnCommissioningStatus(null, returnedInformation);
                        }

                    if(!same)
                    {
                        // WITHDRAW removes the device from later COMPAREs, and the break starts a
                        // new outer pass from a fresh search address.
                        new Dali_WITHDRAW().Write(_dali);

                        break;
                    }
                }
            }
        }

        new Dali_TERMINATE().Write(_dali);

        // Restored after the final TERMINATE, as the comment above requires.
        DaliObjectBase.DefaultAddress = oldDefault;

        // Each found address is checked by asking for its random address, H first and then M and L
        // only while it answers. Devices that do not answer get DTR 0xFF stored as their short
        // address, which clears it. They are then dropped from the list and searched again once,
        // without these checks.
        if(extraSafe)
        {
            List<DaliAddress> unansweredAddresses = new List<DaliAddress>();

            foreach(DaliAddress address in newShortAddress)
            {
                // INITIALISE with data of address|1 uses the addressed form, so only that device
                // takes part.
                DaliUtils.SetData(new Dali_INITIALISE(), (Byte)((Byte)address | 0x01))
                         .Write(_dali);

                new Dali_RANDOMISE().Write(_dali);
                
                responseData = DaliUtils.SetAddress(new Dali_QUERY_RANDOM_ADDRESS_H(), (Byte)address)
                                        .Read(_dali, 0);

                // Returning here skips the final copy, so the caller receives the empty array
                // assigned at the start.
                if(responseData == (DaliResults)ConstantTable.GetValue(0))
                    return false;

                // Any nonzero result is treated as no answer, and the M and L queries are skipped.
                Boolean noAnswer = responseData != 0;

                if(!noAnswer)
                {
                    responseData = DaliUtils.SetAddress(new Dali_QUERY_RANDOM_ADDRESS_M(), (Byte)address)
                                            .Read(_dali, 0);

                    if(responseData == (DaliResults)ConstantTable.GetValue(0))
                        return false;

                    noAnswer = responseData != 0;
                }

                if(!noAnswer)
                {
                    responseData = DaliUtils.SetAddress(new Dali_QUERY_RANDOM_ADDRESS_L(), (Byte)address)
                                            .Read(_dali, 0);

                    if(responseData == (DaliResults)ConstantTable.GetValue(0))
                        return false;

                    noAnswer = responseData != 0;
                }

                if(noAnswer)
                    unansweredAddresses.Add(address);

                new Dali_TERMINATE().Write(_dali);
            }

            if(unansweredAddresses.Count > 0)
            {
                foreach(DaliAddress address in unansweredAddresses)
                {
                    DaliUtils.SetData(new Dali_DATA_TRANSFER_REGISTER(), 0xff).Write(_dali);
                    DaliUtils.SetAddress(new Dali_STORE_DTR_AS_SHORT_ADDRESS(), (Byte)address).Write(_dali);

                    // Removes the first matching entry from the list.
                    newShortAddress.Remove(address);
                }

                if(newShortAddress.Count == 0)
                    init = false;

                DaliAddress[] retryList;

                // The retry passes extraSafe as false, so recursion goes at most one level deep;
                // its finds are appended to the list.
                if(BroadcastInitialize(false, out retryList))
                {
                    newShortAddress.AddRange(retryList);

                    init = true;
                }
            }
        }

        shortAddressList = newShortAddress.ToArray();

        return init;
    }

    #endregion METHODS

    #region LOGGING, EVENTS AND ADDRESS METHODS

    private void OnLogged(LoggingEventArgs e)
    {
        Logged?.Invoke(this, e);
    }

    private void OnSniffingData(SniffingEventArgs e)
    {
        SniffingDataReceived?.Invoke(this, e);
    }

    /// <summary>
    /// Joins severity, origin and message with a separator resource string and stamps the event
    /// with the local time.
    /// </summary>
    private void OnLogMessage(Severity severity, String origin, String logMessage)
    {
        LoggingEventArgs loggingEventArgs = new LoggingEventArgs();

        loggingEventArgs.Message   = String.Concat(severity,
                                                   ResourceStrings.GetString(35716),
                                                   origin,
                                                   ResourceStrings.GetString(35716),
                                                   logMessage);
        loggingEventArgs.TimeStamp = DateTime.Now;

        OnLogged(loggingEventArgs);
    }

    /// <summary>
    /// Reached from DaliFunctional events and, with a null sender, from BroadcastInitialize; only
    /// the device count is passed on.
    /// </summary>
    private void OnCommissioningStatus(Object sender, CommissioningEventArgs e)
    {
        RaiseCommissioning(e.NumberOfFoundDevices);
    }

    private void RaiseCommissioning(Int32 numberOfDevices)
    {
        CommissioningProgress?.Invoke(this, new DiscoverEventArgs(ResourceStrings.GetString(35720), numberOfDevices));
    }
    
    /// <summary>
    /// Masks the long address and drops its lowest bit, which mirrors DaliLongAddress (2n+1); for
    /// example, 11 (0b1011) gives back 5 when the mask keeps the bits above bit 0.
    /// </summary>
    private static Byte DaliShortAddress(DaliAddress address) => 
        (Byte)(((Byte)address & ConstantTable.GetValue(62)) >> 1);

    //This method converts addresses from short to long
    private static Byte DaliLongAddress(Byte shortAddress) =>
        (Byte)((shortAddress << 1) + 1);

    #endregion
}

/*
 * Drives a Lunatone DALI USB interface through LunaToneNative for the CommLayerBase layer: it
 * opens and closes the device named by SelectedInterface, sends single DALI frames, and
 * commissions control gear. Every frame passes through the three DaliCmd overloads, which map a
 * DaliCommands value to the LunaToneDaliCommands member with the same number, call SendData, turn
 * negative results into DaliResults and raise Logged. Commissioning runs the DALI random-address
 * search: TERMINATE, INITIALISE and RANDOMISE, then a 24-bit COMPARE binary search, then program,
 * verify and WITHDRAW each device in turn. The state these steps share is the connection flag, the
 * selected interface string and the static DaliObjectBase.DefaultAddress, which commissioning
 * swaps for its run. ConnectToBus must open the device before any frame reaches the bus; until
 * then DaliCmd only returns its not-connected code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DaliCommunicationModule;
using DaliCommunicationModule.LunaTone;
using DraviRix.Dali;
using Utility.IO;

/// <summary>
/// 
/// </summary>
internal class LunatoneDaliDevice : CommLayerBase
{
    #region Constants

    /// <summary>
    /// Address bytes of DALI special commands. DaliCmd passes them as the address argument, so for
    /// these frames the address byte itself selects the command and the data byte carries its
    /// value.
    /// </summary>
    private const int ADDRESS_BYTE_COMMAND_TERMINATE = 161;
    private const int ADDRESS_BYTE_COMMAND_INITIALISE = 165;
    private const int ADDRESS_BYTE_COMMAND_RANDOMISE = 167;
    private const int ADDRESS_BYTE_COMMAND_COMPARE = 169;
    private const int ADDRESS_BYTE_COMMAND_PROGRAM_SHORT_ADDRESS = 183;
    private const int ADDRESS_BYTE_COMMAND_QUERY_SHORT_ADDRESS = 187;
    private const int ADDRESS_BYTE_COMMAND_WITHDRAW = 171;
    private const int ADDRESS_BYTE_COMMAND_SEARCH_ADDRESS_H = 177;
    private const int ADDRESS_BYTE_COMMAND_SEARCH_ADDRESS_M = 179;
    private const int ADDRESS_BYTE_COMMAND_SEARCH_ADDRESS_L = 181;
    private const int ADDRESS_BYTE_COMMAND_DTR = 163;
    public const string LUNATONE_INTERFACE_IDENTIFIER = "Lunatone";
    /// <summary>
    /// Action tags for DaliCmd. ConvertResult uses the Read tag to tell a missing reply from a
    /// successful write, and every log line includes the tag.
    /// </summary>
    private const string HANDLE_COMMAND_READ = "Read";
    private const string HANDLE_COMMAND_WRITE = "Write";

    #endregion

    #region Events

    /// <summary>
    /// Raised by every OnLoggingEventHandler overload, which each DaliCmd call reaches, so
    /// subscribers see one entry per bus frame plus the commissioning messages, each stamped with
    /// local time.
    /// </summary>
    public event EventHandler<LoggingEventArgs> Logged;
    public event EventHandler<SniffingEventArgs> SniffingDataReceived;
    /// <summary>
    /// Raised through OnCommissioningEventHandler once for each device whose programmed short
    /// address reads back correctly.
    /// </summary>
    public event EventHandler<DiscoverEventArgs> CommissioningProgress;

    #endregion

    #region Member variables

    /// <summary>
    /// 
    /// </summary>
    private bool _isConnected;

    /// <summary>
    /// 
    /// </summary>
    private string _selectedInterface;

    #endregion

    #region Constructor

    /// <summary>
    /// On a new instance SelectedInterface is still null, so this call finds no serial number and
    /// leaves the device closed. A caller sets SelectedInterface and then calls ConnectToBus again
    /// to open it.
    /// </summary>
    public LunatoneDaliDevice()
    {
        ConnectToBus();
    }

    /// <summary>
    /// Runs on the finalizer thread. DisconnectBus calls the native CloseDevice only when
    /// IsConnected is still true, so a device that was never opened is not touched.
    /// </summary>
    ~LunatoneDaliDevice()
    {
        ResetSniffingState();
        DisconnectBus();
    }

    #endregion

    #region Methods

    /// <summary>
    /// 
    /// </summary>
    public void ConnectToBus()
    {
        // No port (the serial) after the separator in SelectedInterface leaves the device closed.
        if (string.IsNullOrWhiteSpace(GetSelectedSerialNumber()))
        {
            DisconnectBus();
            return;
        }

        // Closes any open handle before reopening so ConnectToBus can be called again on another
        // selection.
        DisconnectBus();

        // IsConnected follows the native open result. When it is false, every later DaliCmd call
        // logs and returns the not-connected code without sending anything.
        IsConnected = LunaToneNative.OpenDevice(GetSelectedSerialNumber());

        // Bus power is switched on after the open, because SetBusPower does nothing while
        // IsConnected is false.
        SetBusPower(true);
    }

    /// <summary>
    /// 
    /// </summary>
    public void DisconnectBus()
    {
        // The native close runs only for a handle opened here, so DisconnectBus can be called
        // repeatedly and before any connection.
        if (IsConnected)
        {
            LunaToneNative.CloseDevice();
        }

        IsConnected = false;
        ResetSniffingState();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="selectedInterface"></param>
    /// <returns></returns>
    public Dictionary<string, string> GetPorts(string selectedInterface)
    {
        var itfList = new Dictionary<string, string>();

        // Serial numbers are listed only when selectedInterface exactly equals the single known
        // interface key; any other value, including null, gives an empty dictionary. Each serial
        // is both key and value, and Dictionary.Add throws ArgumentException if the native list
        // repeats a serial.
        if (GetKnownInterfaces().Any(x => x.Key.Equals(selectedInterface)))
        {
            foreach (var devInterface in LunaToneNative.FindDeviceSerialNumbers())
            {
                itfList.Add(devInterface, devInterface);
            }
        }

        return itfList;
    }

    /// <summary>
    /// 
    /// </summary>
    public void ShowSettingsWindow()
    {
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public CommLayerInterface.Commands GetCommands()
    {
        // The table has four columns, whose captions come from resource strings: command number,
        // command name, data type name, and a parameter count of 2 or 1.
        var commands = new DataTable(ResourceStrings.GetString(35416));

        commands.Columns.Add(ResourceStrings.GetString(35401), typeof(int));
        commands.Columns.Add(ResourceStrings.GetString(35376), typeof(string));
        commands.Columns.Add(ResourceStrings.GetString(35385), typeof(string));
        commands.Columns.Add(ResourceStrings.GetString(35366), typeof(int));

        var cmds = Enum.GetNames(typeof(LunaToneDaliCommands));

        for (var i = 0; i < cmds.Length; ++i)
        {
            var cmd = cmds[i];

            LunaToneDaliCommands lunatoneCmd;

            // The name comes from Enum.GetNames, so parsing it back returns that member; the bool
            // result is not needed.
            EnumFromString(cmd, out lunatoneCmd);

            var lunatoneCmdValue = (int)lunatoneCmd;

            DaliCommands daliCommandValue;

            // Only Lunatone commands whose number also names a DaliCommands member get a row.
            // EnumFromValue turns a negative number into its absolute value (with one special case
            // from ConstantTable), so a Lunatone value of -3 matches the DaliCommands member
            // numbered 3.
            if (!EnumFromValue(lunatoneCmdValue, out daliCommandValue))
            {
                continue;
            }

            string daliCmd;
            EnumToString(daliCommandValue, out daliCmd);

            // DaliUtils.Convert builds the command object from its name; commands it cannot build
            // have no data type and are skipped.
            var daliObject = DaliUtils.Convert(daliCmd);

            if (daliObject == null)
            {
                continue;
            }

            var dataType = daliObject.Type;
            var dataTypeStr = dataType.ToString();

            // The number column holds the DaliCommands value re-parsed from its name. This is the
            // positive number after any remapping in EnumFromValue, not necessarily the raw
            // Lunatone value. The count is 2 only for names listed in ParameterCodeTable.
            commands.Rows.Add((int)Enum.Parse(typeof(DaliCommands), daliCmd),
                              daliCmd,
                              dataTypeStr,
                              ParameterCodeTable.ParameterCodes.ContainsKey(daliCmd) ? 2 : 1);
        }

        // The returned object carries the rows above plus the fixed command codes that
        // CreateCommands fills in.
        return CreateCommands(commands);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public Dictionary<string, string> GetKnownInterfaces()
    {
        // Key and value are the same resource string, the one GetApplicationName returns. Detected
        // and GetPorts compare SelectedInterface against it.
        var itfList = new Dictionary<string, string>
        {
            {
                ResourceStrings.GetString(36468), ResourceStrings.GetString(36468)
            }
        };

        return itfList;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="shortAddress"></param>
    /// <param name="cmd"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public DaliResults QueryDevice(byte shortAddress, IDaliObject cmd, ref byte data)
    {
        // Moves the short address into bits 1 to 6 of the DALI address byte, leaving bit 0 clear
        // as the standard requires for a command frame. Short address 5 becomes 10. Values above
        // 127 lose their top bit in the byte cast: 200 gives 400, which becomes 144.
        return DaliCmd((byte)(shortAddress << 1), cmd, ref data);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="shortAddress"></param>
    /// <param name="cmd"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public DaliResults SendCommand(byte shortAddress, IDaliObject cmd, byte data)
    {
        // Uses the same address shift as QueryDevice but goes through the write path, so any reply
        // byte is discarded.
        return DaliCmd((byte)(shortAddress << 1), cmd, data);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public bool StartSniffing()
    {
        // This interface does not support sniffing, matching SnifferAvailable.
        return false;
    }

    /// <summary>
    /// 
    /// </summary>
    public void ResetSniffingState()
    {
    }

    /// <summary>
    /// 
    /// </summary>
    public void SetBusPower(bool on)
    {
        if (IsConnected)
        {
            // While disconnected, a request to switch bus power is silently ignored.
            LunaToneNative.SetBusPower(on);
        }
    }

    /// <summary>
    /// 
    /// </summary>
    public void SetGlitchFilter(bool on)
    {
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public string GetApplicationName()
    {
        return ResourceStrings.GetString(36468);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public string GetApplicationUniqueId(int? id = null)
    {
        // The id argument plays no part. The result is the serial part of SelectedInterface, but
        // only while a device is open.
        if (!IsConnected)
        {
            return string.Empty;
        }

        return GetSelectedSerialNumber();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public string GetVersion()
    {
        if (!IsConnected)
        {
            return string.Empty;
        }

        var version = new StringBuilder();

        // The native library fills the StringBuilder with its DLL version text; this happens only
        // once a device is open.
        LunaToneNative.GetDllVersionString(version);

        return version.ToString();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public byte? GetHardwareVersion()
    {
        return null;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="keepShortAddress"></param>
    /// <param name="automatic"></param>
    /// <returns></returns>
    public List<byte> CommissionDevices(bool keepShortAddress, bool automatic)
    {
        // With no open device, the bus is left alone and the result is empty.
        if (!IsConnected)
        {
            return new List<byte>();
        }

        var shortAddressList = new DaliAddress[0];

        try
        {
            // keepShortAddress false becomes clearDevices true, so all gear is initialised and the
            // whole candidate range is reused; true addresses only gear that has no short address.
            // automatic false turns on the per-device prompt. Verification is always on here. The
            // bool result is ignored, and whatever was found is returned.
            DaliBusCommission(keepShortAddress == false, automatic == false, true, ref shortAddressList);
        }
        catch (Exception ex)
        {
            // Any exception during commissioning is logged and yields an empty list; the bus may
            // then be left in an initialise state.
            OnLoggingEventHandler(ex.Message);
            return new List<byte>();
        }

        // The found values are address bytes; ConvertToShortAddress turns them back into short
        // address numbers, for example 10 into 5.
        var addresses = shortAddressList.Select(ConvertToShortAddress).ToList();

        return addresses;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public List<byte> CommissionOneDevice()
    {
        if (!IsConnected)
        {
            return new List<byte>();
        }

        var shortAddressList = new DaliAddress[0];

        try
        {
            // Commissions a single unaddressed device with verification on. The catch below logs
            // any exception and returns an empty list, like CommissionDevices.
            DaliBusCommission(true, out shortAddressList);
        }
        catch (Exception ex)
        {
            OnLoggingEventHandler(ex.Message);
            return new List<byte>();
        }

        var addresses = shortAddressList.Select(ConvertToShortAddress).ToList();

        return addresses;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public bool IsDeviceAvailable()
    {
        // The check looks for a USB device matching two identifiers from ConstantTable. It does
        // not depend on IsConnected or SelectedInterface, so it can report a device that has not
        // been opened.
        ushort[] regDaliUsb = { (ushort)ConstantTable.GetValue(90), (ushort)ConstantTable.GetValue(49) };

        var detector = new UsbDetector(regDaliUsb[0], regDaliUsb[1]);

        return detector.IsConnected();
    }

    #region Commissioning

    /// <summary>
    /// 
    /// </summary>
    /// <param name="clearDevices"></param>
    /// <param name="manual"></param>
    /// <param name="extraSafe"></param>
    /// <param name="shortAddressList"></param>
    /// <returns></returns>
    private bool DaliBusCommission(bool clearDevices, bool manual, bool extraSafe, ref DaliAddress[] shortAddressList)
    {
        // The value saved here must be written back before each return that follows; the returns
        // that come after the restore below need not repeat it.
        var defaultAddress = DaliObjectBase.DefaultAddress;

        // Replaces the shared DaliObjectBase.DefaultAddress for the run and puts it back at every
        // exit; because this is static state, other users of DaliObjectBase see the changed value
        // while commissioning runs.
        DaliObjectBase.DefaultAddress = (byte)ConstantTable.GetValue(64);

        var result = false;
        // Every search result is built by clearing bits of initialSearchAddress and setting some
        // back, so it never exceeds that value. lastSearchAddress therefore starts at one above
        // it, a value the first confirmed result cannot equal.
        var initialSearchAddress = (uint)ConstantTable.GetValue(67);
        var lastSearchAddress = initialSearchAddress + 1;
        var searching = true;
        var error = false;
        var devicesLeft = true;
        var freeAddresses = new List<DaliAddress>();
        var foundAddresses = new List<DaliAddress>();

        // The out array is set to empty first, so every early return hands the caller an empty
        // array.
        shortAddressList = foundAddresses.ToArray();

        var noNewDevices = false;
        var noControlGear = false;
        byte response = 0;

        // A probe at the swapped default address decides whether any gear is present. Only
        // NoDataAvail counts as absent; every other result lets the run go on.
        var daliResult = DaliCmd(DaliObjectBase.DefaultAddress, new Dali_QUERY_CONTROL_GEAR(), ref response);

        if (daliResult == DaliResults.NoDataAvail)
        {
            noControlGear = true;
        }

        if (noControlGear)
        {
            OnLoggingEventHandler(ResourceStrings.GetString(34410));
        }
        else
        {
            byte initialiseData;

            // INITIALISE data 0 lets every gear join the search. With verification on, all short
            // addresses at the ConstantTable address are deleted first, so that every candidate
            // address can be handed out again.
            if (clearDevices)
            {
                initialiseData = 0;

                if (extraSafe)
                {
                    DeleteShortAddress((DaliAddress)ConstantTable.GetValue(64));
                }

                // Candidate short addresses are the DaliAddress members whose names contain
                // resource string 33938. FindFreeShortAddresses and FindDuplicateShortAddresses
                // use the same filter.
                foreach (DaliAddress address in Enum.GetValues(typeof(DaliAddress)))
                {
                    if (address.ToString().Contains(ResourceStrings.GetString(33938)))
                    {
                        freeAddresses.Add(address);
                    }
                }
            }
            else
            {
                // INITIALISE data 255 admits only gear that has no short address, so gear that is
                // already addressed keeps its address.
                initialiseData = 255;

                // A NoDataAvail reply means no gear is missing a short address, and the
                // random-address search is then skipped entirely.
                daliResult = DaliCmd(DaliObjectBase.DefaultAddress, new Dali_QUERY_MISSING_SHORT_ADDRESS(), ref response);

                // This is the code DaliCmd returns when no device is open. It aborts the run after
                // DefaultAddress is restored, and the same check appears after every later query.
                if ((int)daliResult == ConstantTable.GetValue(0))
                {
                    OnLoggingEventHandler(ResourceStrings.GetString(34339));
                    DaliObjectBase.DefaultAddress = defaultAddress;
                    return false;
                }

                if (daliResult == DaliResults.NoDataAvail)
                {
                    noNewDevices = true;
                    OnLoggingEventHandler(ResourceStrings.GetString(34519));
                }
                else
                {
                    var addresses = new DaliAddress[0];

                    // Duplicates are looked for only with verification on. Answering Yes to the
                    // first prompt deletes them. Answering No leads to a second prompt, where Yes
                    // aborts the run and No goes on with the duplicates left in place.
                    if (extraSafe && FindDuplicateShortAddresses(ref addresses))
                    {
                        if (MessageBox.Show(ResourceStrings.GetString(34461) + addresses.Length + ResourceStrings.GetString(34437), ResourceStrings.GetString(34676), MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            foreach (var duplicate in addresses)
                            {
                                DeleteShortAddress(duplicate);
                            }
                        }
                        else if (MessageBox.Show(ResourceStrings.GetString(34656), ResourceStrings.GetString(34676), MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            DaliObjectBase.DefaultAddress = defaultAddress;
                            return false;
                        }
                    }

                    // The addresses array is overwritten with the candidates that no gear answers.
                    // Duplicates deleted just above no longer answer, so they come back as free.
                    if (FindFreeShortAddresses(ref addresses))
                    {
                        freeAddresses.AddRange(addresses);
                    }
                }
            }

            if (!noNewDevices)
            {
                // TERMINATE ends any earlier initialise state before INITIALISE opens a new one
                // and RANDOMISE gives each joined gear a new random address. The sleep, a
                // ConstantTable number of milliseconds, comes before the first COMPARE.
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_TERMINATE, new Dali_TERMINATE(), (byte)0);
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_INITIALISE, new Dali_INITIALISE(), initialiseData);
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_RANDOMISE, new Dali_RANDOMISE(), (byte)0);
                Thread.Sleep(ConstantTable.GetValue(66));

                // Each pass addresses one device. Gear still in the search when free addresses run
                // out stays unaddressed, and the TERMINATE after the loop ends its initialise
                // state.
                while (devicesLeft && !error && searching && freeAddresses.Count > 0)
                {
                    // Each pass starts again from the top of the range, because the device found
                    // in the previous pass has been withdrawn and no longer answers.
                    var searchAddress = initialSearchAddress;

                    SetSearchAddress(searchAddress);

                    // At the initial search address, any remaining gear whose random address is at
                    // or below it answers. Silence here means no device is left.
                    daliResult = DaliCmd((byte)ADDRESS_BYTE_COMMAND_COMPARE, new Dali_COMPARE(), ref response);

                    if ((int)daliResult == ConstantTable.GetValue(0))
                    {
                        OnLoggingEventHandler(ResourceStrings.GetString(34339));
                        DaliObjectBase.DefaultAddress = defaultAddress;
                        return false;
                    }

                    if (daliResult == DaliResults.NoDataAvail)
                    {
                        devicesLeft = false;
                    }

                    if (!devicesLeft)
                    {
                        continue;
                    }

                    // Binary search from the top bit down: clear the bit, and if no gear answers,
                    // set it back. With the higher bits already settled and the low three bits at
                    // 111, a lowest random address of 5 (101) gives: 011 silent, so 111; 101
                    // answers, so it stays; 100 silent, so 101.
                    for (var bit = 23; bit >= 0; bit--)
                    {
                        // Pending window messages are handled between steps so the UI keeps
                        // responding during the 24 steps, each of which sends several frames.
                        Application.DoEvents();

                        searchAddress &= (uint)~(1 << bit);

                        SetSearchAddress(searchAddress);

                        daliResult = DaliCmd((byte)ADDRESS_BYTE_COMMAND_COMPARE, new Dali_COMPARE(), ref response);

                        if ((int)daliResult == ConstantTable.GetValue(0))
                        {
                            OnLoggingEventHandler(ResourceStrings.GetString(34339));
                            DaliObjectBase.DefaultAddress = defaultAddress;
                            return false;
                        }

                        if (daliResult == DaliResults.NoDataAvail)
                        {
                            searchAddress |= (uint)(1 << bit);
                        }
                    }

                    // The final search address is loaded again so that one more COMPARE can
                    // confirm that a device really sits exactly there.
                    SetSearchAddress(searchAddress);

                    daliResult = DaliCmd((byte)ADDRESS_BYTE_COMMAND_COMPARE, new Dali_COMPARE(), ref response);

                    // A failed COMPARE counts as no confirm, so a reply byte left over from an
                    // earlier reply is not checked.
                    if (daliResult != DaliResults.OK || response != 255)
                    {
                        searching = false;

                        OnLoggingEventHandler(ResourceStrings.GetString(34667) + searchAddress + ResourceStrings.GetString(34583));

                        continue;
                    }

                    OnLoggingEventHandler(ResourceStrings.GetString(34803) + searchAddress);

                    // Getting the same address as in the previous pass means the device found then
                    // still answers COMPARE; flagging the error ends the loop instead of repeating
                    // it.
                    if (searchAddress == lastSearchAddress)
                    {
                        error = true;

                        OnLoggingEventHandler(ResourceStrings.GetString(34739));
                    }
                    else
                    {
                        lastSearchAddress = searchAddress;
                    }

                    if (error)
                    {
                        continue;
                    }

                    byte shortAddressByte;

                    if (manual)
                    {
                        // The device first receives the lowest free candidate, sent in the
                        // 0AAAAAA1 data format, so 14 is sent as 29. The address the user chooses
                        // overwrites it at the PROGRAM_SHORT_ADDRESS step that follows the prompt.
                        DaliCmd((byte)ADDRESS_BYTE_COMMAND_PROGRAM_SHORT_ADDRESS, new Dali_PROGRAM_SHORT_ADDRESS(), (byte)(((byte)freeAddresses[0] << 1) + 1));

                        // This resource string is the text box's starting text. After a rejected
                        // entry the text becomes resource string 32796 and the dialog opens again.
                        var input = ResourceStrings.GetString(32871);

                        while (true)
                        {
                            var dialogResult = ShowInputDialog(ref input);
                            var text = input;

                            if (dialogResult == DialogResult.Cancel)
                            {
                                OnLoggingEventHandler(ResourceStrings.GetString(32856));
                                DaliObjectBase.DefaultAddress = defaultAddress;
                                return false;
                            }

                            int value;

                            // An entry is accepted only if it is an integer whose value shifted
                            // left by one, cast to a byte, is still a free candidate; entering 7
                            // checks 14. Text that is not a number, or an address already used,
                            // asks again, so the loop ends only with a valid address or Cancel.
                            if (int.TryParse(text, out value))
                            {
                                shortAddressByte = (byte)(value << 1);

                                if (freeAddresses.Contains((DaliAddress)shortAddressByte))
                                {
                                    break;
                                }
                            }

                            input = ResourceStrings.GetString(32796);
                        }
                    }
                    else
                    {
                        // Free candidates are in Enum.GetValues order, which is ascending by
                        // value, so automatic mode hands out the lowest free address first.
                        shortAddressByte = (byte)freeAddresses[0];
                    }

                    // Adding 1 sets bit 0, which the DALI format 0AAAAAA1 for
                    // PROGRAM_SHORT_ADDRESS data requires; address byte 14 is sent as 15.
                    DaliCmd((byte)ADDRESS_BYTE_COMMAND_PROGRAM_SHORT_ADDRESS, new Dali_PROGRAM_SHORT_ADDRESS(), (byte)(shortAddressByte + 1));

                    // The explicit Read action makes ConvertResult report a missing reply as
                    // NoDataAvail. The reply is masked with ConstantTable value 62 before it is
                    // compared with the address byte just programmed.
                    daliResult = DaliCmd(HANDLE_COMMAND_READ, (byte)ADDRESS_BYTE_COMMAND_QUERY_SHORT_ADDRESS, new Dali_QUERY_SHORT_ADDRESS(), shortAddressByte, ref response);

                    // When no reply comes, the device is neither flagged as an error nor recorded
                    // as found, but the steps below still use up its address and withdraw it.
                    if (daliResult == DaliResults.OK)
                    {
                        if ((response & ConstantTable.GetValue(62)) != shortAddressByte)
                        {
                            error = true;

                            OnLoggingEventHandler(ResourceStrings.GetString(33001) + response + ResourceStrings.GetString(32912) + (shortAddressByte >> 1));
                        }
                        else
                        {
                            OnLoggingEventHandler(ResourceStrings.GetString(33142) + (shortAddressByte >> 1));

                            // The address byte form is stored here; callers turn it into a short
                            // address number through ConvertToShortAddress.
                            foundAddresses.Add((DaliAddress)shortAddressByte);

                            result = true;

                            OnCommissioningEventHandler(new CommissioningEventArgs
                            {
                                LastDaliAddressFound = (DaliAddress)shortAddressByte,
                                NumberOfFoundDevices = foundAddresses.Count
                            });
                        }
                    }

                    if (!error)
                    {
                        // WITHDRAW removes the device from later COMPARE replies, so the next pass
                        // finds the next-lowest random address.
                        freeAddresses.Remove((DaliAddress)shortAddressByte);

                        DaliCmd((byte)ADDRESS_BYTE_COMMAND_WITHDRAW, new Dali_WITHDRAW(), (byte)0);

                        OnLoggingEventHandler(ResourceStrings.GetString(33081));
                    }
                }

                DaliCmd((byte)ADDRESS_BYTE_COMMAND_TERMINATE, new Dali_TERMINATE(), (byte)0);
            }
        }

        // Also restored when there is no control gear or no new devices.
        DaliObjectBase.DefaultAddress = defaultAddress;

        // Each found address is checked on its own: INITIALISE with that address, RANDOMISE, then
        // a query of the random address bytes H, M and L, stopping at the first reply that is not
        // OK. Early returns in this block leave the caller with the empty array set at the start,
        // even though devices were programmed.
        if (extraSafe)
        {
            var problemAddresses = new List<DaliAddress>();

            foreach (var address in foundAddresses)
            {
                // The address byte with bit 0 set admits only gear holding that short address;
                // byte 14 gives 15, which selects short address 7.
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_INITIALISE, new Dali_INITIALISE(), (byte)((byte)address | 1));
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_RANDOMISE, new Dali_RANDOMISE(), null);

                daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_H(), ref response);

                if ((int)daliResult == ConstantTable.GetValue(0))
                {
                    OnLoggingEventHandler(ResourceStrings.GetString(34339));
                    return false;
                }

                var noAnswer = daliResult != DaliResults.OK;

                if (!noAnswer)
                {
                    daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_M(), ref response);

                    if ((int)daliResult == ConstantTable.GetValue(0))
                    {
                        OnLoggingEventHandler(ResourceStrings.GetString(34339));
                        return false;
                    }

                    noAnswer = daliResult != DaliResults.OK;
                }

                if (!noAnswer)
                {
                    daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_L(), ref response);

                    if ((int)daliResult == ConstantTable.GetValue(0))
                    {
                        OnLoggingEventHandler(ResourceStrings.GetString(34339));
                        return false;
                    }

                    noAnswer = daliResult != DaliResults.OK;
                }

                if (noAnswer)
                {
                    OnLoggingEventHandler(ResourceStrings.GetString(33269) + ((byte)address >> 1));

                    problemAddresses.Add(address);
                }

                DaliCmd((byte)ADDRESS_BYTE_COMMAND_TERMINATE, new Dali_TERMINATE(), null);
            }

            // Answering Yes deletes each failing address and drops it from the list; answering No
            // keeps it in the list.
            if (problemAddresses.Count > 0 &&
                MessageBox.Show(ResourceStrings.GetString(34461) + problemAddresses.Count + ResourceStrings.GetString(34437), ResourceStrings.GetString(34676), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                foreach (var address in problemAddresses)
                {
                    DeleteShortAddress(address);
                    foundAddresses.Remove(address);
                }

                if (foundAddresses.Count == 0)
                {
                    result = false;
                }

                // The retry passes clearDevices false, so only gear without a short address joins,
                // including the gear just deleted. Manual mode and verification carry over, so the
                // retry may prompt and recurse again.
                if (MessageBox.Show(ResourceStrings.GetString(33204), ResourceStrings.GetString(34676), MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    var retryAddresses = new DaliAddress[0];

                    if (DaliBusCommission(false, manual, extraSafe, ref retryAddresses))
                    {
                        foundAddresses.AddRange(retryAddresses);
                        result = true;
                    }
                }
            }
        }

        shortAddressList = foundAddresses.ToArray();

        // The count logged is the length of the final list, which includes any addresses added by
        // a retry.
        OnLoggingEventHandler(ResourceStrings.GetString(33153) + shortAddressList.Length + ResourceStrings.GetString(33386));

        return result;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="extraSafe"></param>
    /// <param name="shortAddressList"></param>
    /// <returns></returns>
    private bool DaliBusCommission(bool extraSafe, out DaliAddress[] shortAddressList)
    {
        // Single-device variant: it swaps DefaultAddress in the same way and restores it before
        // each return that comes before the verification block.
        var defaultAddress = DaliObjectBase.DefaultAddress;

        DaliObjectBase.DefaultAddress = (byte)ConstantTable.GetValue(64);

        var result = false;
        // The first confirmed result is compared against this ConstantTable value instead of
        // against the previous pass.
        var lastSearchAddress = (uint)ConstantTable.GetValue(65);
        var searching = true;
        var error = false;
        var foundAddresses = new List<DaliAddress>();

        shortAddressList = foundAddresses.ToArray();

        byte response = 0;
        DaliResults daliResult;

        // INITIALISE data 255 admits only gear that has no short address.
        DaliCmd((byte)ADDRESS_BYTE_COMMAND_TERMINATE, new Dali_TERMINATE(), (byte)0);
        DaliCmd((byte)ADDRESS_BYTE_COMMAND_INITIALISE, new Dali_INITIALISE(), (byte)255);
        DaliCmd((byte)ADDRESS_BYTE_COMMAND_RANDOMISE, new Dali_RANDOMISE(), (byte)0);
        Thread.Sleep(ConstantTable.GetValue(66));

        // Every path through the body ends the loop, by no confirmation, a repeated address, a
        // wrong read-back or the break after WITHDRAW, so at most one device is addressed.
        while (!error & searching)
        {
            var searchAddress = (uint)ConstantTable.GetValue(67);

            for (var bit = 23; bit >= 0; bit--)
            {
                Application.DoEvents();

                searchAddress &= (uint)~(1 << bit);

                SetSearchAddress(searchAddress);

                daliResult = DaliCmd((byte)ADDRESS_BYTE_COMMAND_COMPARE, new Dali_COMPARE(), ref response);

                if ((int)daliResult == ConstantTable.GetValue(0))
                {
                    OnLoggingEventHandler(ResourceStrings.GetString(33592));
                    DaliObjectBase.DefaultAddress = defaultAddress;
                    return false;
                }

                if (daliResult == DaliResults.NoDataAvail)
                {
                    searchAddress |= (uint)(1 << bit);
                }
            }

            SetSearchAddress(searchAddress);

            daliResult = DaliCmd((byte)ADDRESS_BYTE_COMMAND_COMPARE, new Dali_COMPARE(), ref response);

            // If no gear takes part, every bit is set back, the final COMPARE stays silent, and
            // the search ends with nothing found.
            if (daliResult != DaliResults.OK || response != 255)
            {
                searching = false;
                continue;
            }

            if (searchAddress == lastSearchAddress)
            {
                error = true;
            }
            else
            {
                lastSearchAddress = searchAddress;
            }

            if (error)
            {
                continue;
            }

            // Data 1 is short address 0 in the 0AAAAAA1 format. The device is given address 0
            // without checking whether other gear already holds it.
            DaliCmd((byte)ADDRESS_BYTE_COMMAND_PROGRAM_SHORT_ADDRESS, new Dali_PROGRAM_SHORT_ADDRESS(), (byte)1);

            daliResult = DaliCmd(HANDLE_COMMAND_READ, (byte)ADDRESS_BYTE_COMMAND_QUERY_SHORT_ADDRESS, new Dali_QUERY_SHORT_ADDRESS(), (byte)0, ref response);

            if (daliResult == DaliResults.OK)
            {
                // The masked reply must be 0, the address just programmed; any other value flags
                // an error and ends the loop without a WITHDRAW.
                if ((response & ConstantTable.GetValue(62)) != 0)
                {
                    error = true;
                }
                else
                {
                    foundAddresses.Add((DaliAddress)0);

                    result = true;

                    OnCommissioningEventHandler(new CommissioningEventArgs
                    {
                        LastDaliAddressFound = (DaliAddress)0,
                        NumberOfFoundDevices = foundAddresses.Count
                    });
                }
            }

            // The device is withdrawn and the loop ends even when the read-back got no reply; in
            // that case nothing is added and the result stays false.
            if (!error)
            {
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_WITHDRAW, new Dali_WITHDRAW(), (byte)0);
                break;
            }
        }

        DaliCmd((byte)ADDRESS_BYTE_COMMAND_TERMINATE, new Dali_TERMINATE(), (byte)0);

        DaliObjectBase.DefaultAddress = defaultAddress;

        // Performs the same per-address check as the first overload, without prompts or log
        // messages; early returns here leave the caller the empty array set at the start.
        if (extraSafe)
        {
            var problemAddresses = new List<DaliAddress>();

            foreach (var address in foundAddresses)
            {
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_INITIALISE, new Dali_INITIALISE(), (byte)((byte)address | 1));
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_RANDOMISE, new Dali_RANDOMISE(), null);

                daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_H(), ref response);

                if ((int)daliResult == ConstantTable.GetValue(0))
                {
                    return false;
                }

                var noAnswer = daliResult != DaliResults.OK;

                if (!noAnswer)
                {
                    daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_M(), ref response);

                    if ((int)daliResult == ConstantTable.GetValue(0))
                    {
                        return false;
                    }

                    noAnswer = daliResult != DaliResults.OK;
                }

                if (!noAnswer)
                {
                    daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_L(), ref response);

                    if ((int)daliResult == ConstantTable.GetValue(0))
                    {
                        return false;
                    }

                    noAnswer = daliResult != DaliResults.OK;
                }

                if (noAnswer)
                {
                    problemAddresses.Add(address);
                }

                DaliCmd((byte)ADDRESS_BYTE_COMMAND_TERMINATE, new Dali_TERMINATE(), null);
            }

            // Failing addresses are deleted and dropped without asking the user.
            if (problemAddresses.Count > 0)
            {
                foreach (var address in problemAddresses)
                {
                    DeleteShortAddress(address);
                    foundAddresses.Remove(address);
                }

                if (foundAddresses.Count == 0)
                {
                    result = false;
                }

                DaliAddress[] retryAddresses;

                // Retries once, with no user prompt and without this verification, so a device that
                // keeps failing it does not recurse further.
                if (DaliBusCommission(false, out retryAddresses))
                {
                    foundAddresses.AddRange(retryAddresses);
                    result = true;
                }
            }
        }

        shortAddressList = foundAddresses.ToArray();

        return result;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="searchAddress"></param>
    private void SetSearchAddress(uint searchAddress)
    {
        // The 24-bit value is split into three bytes, high first; 0x012345 is sent as H 0x01, M
        // 0x23 and L 0x45. Bits above 23 are dropped.
        DaliCmd((byte)ADDRESS_BYTE_COMMAND_SEARCH_ADDRESS_H, new Dali_SEARCH_ADDRESS_H(), (byte)((int)(searchAddress >> 16) & 255));
        DaliCmd((byte)ADDRESS_BYTE_COMMAND_SEARCH_ADDRESS_M, new Dali_SEARCH_ADDRESS_M(), (byte)((int)(searchAddress >> 8) & 255));
        DaliCmd((byte)ADDRESS_BYTE_COMMAND_SEARCH_ADDRESS_L, new Dali_SEARCH_ADDRESS_L(), (byte)((int)searchAddress & 255));
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="address"></param>
    private void DeleteShortAddress(DaliAddress address)
    {
        // Loads 255 into DTR, then tells the gear at this address to store DTR as its short
        // address. In DALI, 255 means no short address, so the gear loses its address.
        DaliCmd((byte)ADDRESS_BYTE_COMMAND_DTR, new Dali_DATA_TRANSFER_REGISTER(), (byte)255);
        DaliCmd((byte)address, new Dali_STORE_DTR_AS_SHORT_ADDRESS(), null);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="freeShortAddresses"></param>
    /// <returns></returns>
    private bool FindFreeShortAddresses(ref DaliAddress[] freeShortAddresses)
    {
        var found = false;
        var freeAddresses = new List<DaliAddress>();
        byte response = 0;

        // A candidate is free only when QUERY_CONTROL_GEAR gets NoDataAvail; any other result,
        // failures included, counts as occupied.
        foreach (DaliAddress address in Enum.GetValues(typeof(DaliAddress)))
        {
            if (!address.ToString().Contains(ResourceStrings.GetString(33938)))
            {
                continue;
            }

            if (DaliCmd((byte)address, new Dali_QUERY_CONTROL_GEAR(), ref response) != DaliResults.NoDataAvail)
            {
                continue;
            }

            freeAddresses.Add(address);

            found = true;
        }

        freeShortAddresses = freeAddresses.ToArray();

        return found;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="duplicatesShortAddresses"></param>
    /// <returns></returns>
    private bool FindDuplicateShortAddresses(ref DaliAddress[] duplicatesShortAddresses)
    {
        var found = false;
        var duplicates = new List<DaliAddress>();
        var noControlGear = false;
        byte response = 0;

        // A probe at the ConstantTable address decides whether any gear is present; when none
        // answers, the per-address scan is skipped and the result is false.
        var daliResult = DaliCmd((byte)ConstantTable.GetValue(64), new Dali_QUERY_CONTROL_GEAR(), ref response);

        if ((int)daliResult == ConstantTable.GetValue(0))
        {
            OnLoggingEventHandler(ResourceStrings.GetString(33357));
            return false;
        }

        if (daliResult == DaliResults.NoDataAvail)
        {
            noControlGear = true;
        }

        if (noControlGear)
        {
            OnLoggingEventHandler(ResourceStrings.GetString(33513));
        }
        else
        {
            foreach (DaliAddress address in Enum.GetValues(typeof(DaliAddress)))
            {
                if (!address.ToString().Contains(ResourceStrings.GetString(33938)))
                {
                    continue;
                }

                daliResult = DaliCmd((byte)address, new Dali_QUERY_CONTROL_GEAR(), ref response);

                if ((int)daliResult == ConstantTable.GetValue(0))
                {
                    OnLoggingEventHandler(ResourceStrings.GetString(33357));
                    return false;
                }

                if (daliResult == DaliResults.NoDataAvail)
                {
                    continue;
                }

                // TERMINATE, then INITIALISE with the address byte plus bit 0, then RANDOMISE:
                // only gear holding this short address joins the search, and then its random
                // address is queried.
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_TERMINATE, new Dali_TERMINATE(), null);
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_INITIALISE, new Dali_INITIALISE(), (byte)((byte)address | 1));
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_RANDOMISE, new Dali_RANDOMISE(), null);

                daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_H(), ref response);

                if ((int)daliResult == ConstantTable.GetValue(0))
                {
                    OnLoggingEventHandler(ResourceStrings.GetString(33357));
                    return false;
                }

                // The first query that is not OK marks the address, and the remaining
                // random-address queries are skipped.
                var noAnswer = daliResult != DaliResults.OK;

                if (!noAnswer)
                {
                    daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_M(), ref response);

                    if ((int)daliResult == ConstantTable.GetValue(0))
                    {
                        OnLoggingEventHandler(ResourceStrings.GetString(33357));
                        return false;
                    }

                    noAnswer = daliResult != DaliResults.OK;
                }

                if (!noAnswer)
                {
                    daliResult = DaliCmd((byte)address, new Dali_QUERY_RANDOM_ADDRESS_L(), ref response);

                    if ((int)daliResult == ConstantTable.GetValue(0))
                    {
                        OnLoggingEventHandler(ResourceStrings.GetString(33357));
                        return false;
                    }

                    noAnswer = daliResult != DaliResults.OK;
                }

                if (noAnswer)
                {
                    OnLoggingEventHandler(ResourceStrings.GetString(33454) + ((byte)address >> 1));

                    duplicates.Add(address);

                    found = true;
                }

                // Each candidate ends with TERMINATE, so the next one starts from a clean state.
                DaliCmd((byte)ADDRESS_BYTE_COMMAND_TERMINATE, new Dali_TERMINATE(), null);
            }
        }

        // The early returns above skip this assignment, which leaves the caller's array unchanged.
        duplicatesShortAddresses = duplicates.ToArray();

        return found;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    private DialogResult ShowInputDialog(ref string input)
    {
        // Sizes and positions come from ConstantTable. The text box is inset 5 pixels on each
        // side, and the two buttons sit side by side at the right edge, OK to the left of Cancel.
        var size = new Size(ConstantTable.GetValue(85), ConstantTable.GetValue(86));

        DialogResult dialogResult;

        using (var inputBox = new Form())
        {
            inputBox.FormBorderStyle = FormBorderStyle.FixedDialog;
            inputBox.ClientSize = size;
            inputBox.Text = ResourceStrings.GetString(33587);

            var textBox = new TextBox();
            textBox.Size = new Size(size.Width - 10, 23);
            textBox.Location = new Point(5, 5);
            textBox.Text = input;
            inputBox.Controls.Add(textBox);

            var okButton = new Button();
            okButton.DialogResult = DialogResult.OK;
            okButton.Name = ResourceStrings.GetString(33625);
            okButton.Size = new Size(ConstantTable.GetValue(87), 23);
            okButton.Text = ResourceStrings.GetString(33588);
            okButton.Location = new Point(size.Width - ConstantTable.GetValue(88) - ConstantTable.GetValue(88), ConstantTable.GetValue(89));
            inputBox.Controls.Add(okButton);

            var cancelButton = new Button();
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Name = ResourceStrings.GetString(33606);
            cancelButton.Size = new Size(ConstantTable.GetValue(87), 23);
            cancelButton.Text = ResourceStrings.GetString(33617);
            cancelButton.Location = new Point(size.Width - ConstantTable.GetValue(88), ConstantTable.GetValue(89));
            inputBox.Controls.Add(cancelButton);

            // Enter clicks OK and Escape clicks Cancel. Closing the form from its title bar also
            // makes ShowDialog return Cancel.
            inputBox.AcceptButton = okButton;
            inputBox.CancelButton = cancelButton;

            dialogResult = inputBox.ShowDialog();

            // The text is copied back before the using block disposes the form, even after Cancel.
            input = textBox.Text;
        }

        return dialogResult;
    }

    #endregion

    /// <summary>
    /// 
    /// </summary>
    /// <param name="commands"></param>
    /// <returns></returns>
    private static CommLayerInterface.DaliCommands CreateCommands(DataTable commands)
    {
        // Some codes are literal numbers and the rest come from ConstantTable. The LightControl
        // and ControlDevice members are set through the base Commands type.
        var daliCommands = new CommLayerInterface.DaliCommands(commands);

        ((CommLayerInterface.Commands)daliCommands).LightControl.Up = 1;
        ((CommLayerInterface.Commands)daliCommands).LightControl.Down = 2;
        ((CommLayerInterface.Commands)daliCommands).LightControl.Max = 5;
        ((CommLayerInterface.Commands)daliCommands).LightControl.Min = 6;
        ((CommLayerInterface.Commands)daliCommands).LightControl.On = 8;
        ((CommLayerInterface.Commands)daliCommands).LightControl.Off = 0;
        ((CommLayerInterface.Commands)daliCommands).LightControl.DirectArcPower = ConstantTable.GetValue(91);
        ((CommLayerInterface.Commands)daliCommands).LightControl.QueryActualLevel = ConstantTable.GetValue(30);
        daliCommands.GetDtr = ConstantTable.GetValue(37);
        daliCommands.GetDtr1 = ConstantTable.GetValue(38);
        daliCommands.GetDtr2 = ConstantTable.GetValue(39);
        daliCommands.SetDtr = ConstantTable.GetValue(6);
        daliCommands.SetDtr1 = ConstantTable.GetValue(40);
        daliCommands.SetDtr2 = ConstantTable.GetValue(41);
        daliCommands.DtrToMaxLevel = ConstantTable.GetValue(42);
        daliCommands.DtrToMinLevel = ConstantTable.GetValue(43);
        daliCommands.DtrToPowerOnLevel = ConstantTable.GetValue(44);
        daliCommands.DtrToFadeTime = ConstantTable.GetValue(45);
        daliCommands.DtrToFadeRate = ConstantTable.GetValue(46);
        daliCommands.DtrToSystemFailLevel = ConstantTable.GetValue(47);
        daliCommands.ActualLevelToDtr = ConstantTable.GetValue(48);
        daliCommands.Reset = ConstantTable.GetValue(49);
        daliCommands.StepUp = 3;
        daliCommands.StepDown = 4;
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.Rest = ConstantTable.GetValue(92);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.Inhibit = ConstantTable.GetValue(93);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.ReLight = ConstantTable.GetValue(94);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.StartFunctionTest = ConstantTable.GetValue(95);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.StartDurationTest = ConstantTable.GetValue(96);
        ((CommLayerInterface.Commands)daliCommands).ControlDevice.StopTest = ConstantTable.GetValue(97);
        daliCommands.ProlongTime = ConstantTable.GetValue(98);
        daliCommands.FunctionTestInterval = ConstantTable.GetValue(99);
        daliCommands.DurationTestInterval = ConstantTable.GetValue(100);
        daliCommands.TestDelayTimeHigh = ConstantTable.GetValue(101);
        daliCommands.TestDelayTimeLow = ConstantTable.GetValue(102);
        daliCommands.TestExecTimeout = ConstantTable.GetValue(103);

        return daliCommands;
    }

    /// <summary>
    /// The right shift undoes the left shift that QueryDevice and the commissioning code use to
    /// build address bytes; 10 maps back to 5 as long as the mask keeps those bits.
    /// </summary>
    private static byte ConvertToShortAddress(DaliAddress address)
    {
        return (byte)(((byte)address & ConstantTable.GetValue(62)) >> 1);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="result"></param>
    /// <param name="action"></param>
    /// <returns></returns>
    private static DaliResults ConvertResult(int result, string action)
    {
        // SendData status codes are read as an offset from ConstantTable value 0, the code that is
        // also returned when no device is open. An offset that matches no case maps back to that
        // code.
        switch (result - ConstantTable.GetValue(0))
        {
            case 1:
                return (DaliResults)ConstantTable.GetValue(70);
            case 2:
                // For a read, this status means no reply came; a write expects no reply, so the
                // same status counts as success.
                if (action.Equals(HANDLE_COMMAND_READ))
                {
                    return DaliResults.NoDataAvail;
                }
                return DaliResults.OK;
            case 3:
                return DaliResults.OK;
            default:
                return (DaliResults)ConstantTable.GetValue(0);
        }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="enumString"></param>
    /// <param name="enumValue"></param>
    /// <returns></returns>
    private bool EnumFromString<T>(string enumString, out T enumValue)
    {
        // Null or whitespace input skips the converter and goes straight to the fallback below.
        try
        {
            if (!string.IsNullOrWhiteSpace(enumString))
            {
                var ecConv = new EnumConverter(typeof(T));

                enumValue = (T)ecConv.ConvertFrom(enumString);

                return true;
            }
        }
        catch (NotSupportedException)
        {

        }

        // On failure the out value is set through EnumFromValue with 0, which resolves to the
        // enum name for 0; if 0 is not defined, the value is the type's default.
        EnumFromValue(0, out enumValue);

        return false;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="enumValue"></param>
    /// <param name="enumString"></param>
    private void EnumToString<T>(T enumValue, out string enumString)
    {
        try
        {
            // Any exception while naming the value falls back to converting 0.
            var ecConv = new EnumConverter(typeof(T));

            enumString = (string)ecConv.ConvertTo(enumValue, typeof(string));
        }
        catch (Exception)
        {
            var ecConv = new EnumConverter(typeof(T));

            enumString = (string)ecConv.ConvertTo(0, typeof(string));
        }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="enumValue"></param>
    /// <param name="enumItem"></param>
    /// <returns></returns>
    private bool EnumFromValue<T>(int enumValue, out T enumItem)
    {
        // Negative values become positive, except the one ConstantTable value that is mapped to
        // another ConstantTable value; -5 becomes 5. If the type has no member with the resulting
        // value, Enum.GetName returns null and EnumFromString then reports false.
        var absValue = enumValue;

        if (enumValue < 0)
        {
            if (absValue == ConstantTable.GetValue(36))
            {
                absValue = ConstantTable.GetValue(91);
            }
            else
            {
                absValue = Math.Abs(absValue);
            }
        }

        var enumString = Enum.GetName(typeof(T), absValue);

        var result = EnumFromString(enumString, out enumItem);

        return result;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    private string GetSelectedSerialNumber()
    {
        // With more than one separator only the second segment is used: for "key:port:x" the
        // result is "port".
        var separator = (char)ConstantTable.GetValue(32);
        if (!string.IsNullOrWhiteSpace(SelectedInterface) && SelectedInterface.Contains(separator))
        {
            // Takes the port after the separator ("key:port") as the device serial passed to
            // OpenDevice.
            return SelectedInterface.Split(separator)[1];
        }

        return string.Empty;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="address"></param>
    /// <param name="cmd"></param>
    /// <param name="readByte"></param>
    /// <returns></returns>
    private DaliResults DaliCmd(byte address, IDaliObject cmd, ref byte readByte)
    {
        // Read overload: the data byte sent is 0. readByte changes only when SendData returns a
        // non-negative value, so after a failure the caller's earlier value stays.
        return DaliCmd(HANDLE_COMMAND_READ, address, cmd, default(byte?), ref readByte);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="address"></param>
    /// <param name="cmd"></param>
    /// <param name="writeByte"></param>
    /// <returns></returns>
    private DaliResults DaliCmd(byte address, IDaliObject cmd, byte? writeByte)
    {
        // Write overload: any reply byte goes into this local and is dropped.
        var dummy = (byte)0;

        return DaliCmd(HANDLE_COMMAND_WRITE, address, cmd, writeByte, ref dummy);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="action"></param>
    /// <param name="address"></param>
    /// <param name="cmd"></param>
    /// <param name="writeByte"></param>
    /// <param name="readByte"></param>
    /// <returns></returns>
    private DaliResults DaliCmd(string action, byte address, IDaliObject cmd, byte? writeByte, ref byte readByte)
    {
        // Without an open device, nothing is sent; the call is logged with its address only and
        // returns the not-connected code.
        if (!IsConnected)
        {
            OnLoggingEventHandler(action, (DaliResults)ConstantTable.GetValue(0), address);

            return (DaliResults)ConstantTable.GetValue(0);
        }

        var daliCommand = cmd.Command;

        LunaToneDaliCommands lunatoneCommand;

        // The DaliCommands number must also name a LunaToneDaliCommands member; otherwise the
        // ConstantTable value 72 result is logged and returned without sending.
        if (!EnumFromValue((int)daliCommand, out lunatoneCommand))
        {
            OnLoggingEventHandler(action, (DaliResults)ConstantTable.GetValue(72), lunatoneCommand, address, cmd.SendTwice);

            return (DaliResults)ConstantTable.GetValue(72);
        }

        // A null write byte is sent as 0. The address is passed as given, because callers have
        // already shifted short addresses or supplied special-command bytes.
        var result = LunaToneNative.SendData((uint)lunatoneCommand, (uint)(writeByte ?? 0), address, cmd.SendTwice);

        // A negative value is a status code; zero or more is the reply byte.
        if (result < 0)
        {
            var convertedResult = ConvertResult(result, action);

            OnLoggingEventHandler(action, convertedResult, lunatoneCommand, address, cmd.SendTwice);

            return convertedResult;
        }

        // Convert.ToByte throws OverflowException for a value above 255; CommissionDevices and
        // CommissionOneDevice catch it and log it.
        readByte = Convert.ToByte(result);

        OnLoggingEventHandler(action, DaliResults.OK, lunatoneCommand, address, cmd.SendTwice);

        return DaliResults.OK;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="error"></param>
    private void OnLoggingEventHandler(string error)
    {
        var e = new LoggingEventArgs
        {
            TimeStamp = DateTime.Now,
            Message = error
        };

        Logged?.Invoke(this, e);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="action"></param>
    /// <param name="result"></param>
    /// <param name="address"></param>
    private void OnLoggingEventHandler(string action, DaliResults result, byte address)
    {
        // The message joins resource-string fragments with the action, the address formatted by
        // resource format string 36409, and the result name.
        var e = new LoggingEventArgs();

        e.TimeStamp = DateTime.Now;

        string resultString;
        EnumToString(result, out resultString);

        e.Message = ResourceStrings.GetString(33583) + action +
                    ResourceStrings.GetString(33563) + address.ToString(ResourceStrings.GetString(36409)) +
                    ResourceStrings.GetString(33538) + resultString;

        Logged?.Invoke(this, e);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="action"></param>
    /// <param name="result"></param>
    /// <param name="command"></param>
    /// <param name="address"></param>
    /// <param name="sendTwice"></param>
    private void OnLoggingEventHandler(string action, DaliResults result, LunaToneDaliCommands command, byte address, bool sendTwice)
    {
        var e = new LoggingEventArgs();

        e.TimeStamp = DateTime.Now;

        string resultString;
        EnumToString(result, out resultString);

        // When no reply came, the command code is left out of the message and a different fragment
        // is placed before the send-twice flag.
        if (result != DaliResults.NoDataAvail)
        {
            e.Message = ResourceStrings.GetString(33583) + action +
                        ResourceStrings.GetString(33563) + address.ToString(ResourceStrings.GetString(36409)) +
                        ResourceStrings.GetString(33545) + ((int)command).ToString(ResourceStrings.GetString(36409)) +
                        ResourceStrings.GetString(33778) + sendTwice +
                        ResourceStrings.GetString(33538) + resultString;
        }
        else
        {
            e.Message = ResourceStrings.GetString(33583) + action +
                        ResourceStrings.GetString(33563) + address.ToString(ResourceStrings.GetString(36409)) +
                        ResourceStrings.GetString(33788) + sendTwice +
                        ResourceStrings.GetString(33538) + resultString;
        }

        Logged?.Invoke(this, e);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="e"></param>
    private void OnCommissioningEventHandler(CommissioningEventArgs e)
    {
        // Copying the delegate to a local first means a handler removed on another thread between
        // the null check and the call cannot cause a null reference.
        var onDiscoverEvent = CommissioningProgress;

        if (onDiscoverEvent != null)
        {
            // Subscribers receive fixed resource text and the running device count.
            onDiscoverEvent(this, new DiscoverEventArgs(ResourceStrings.GetString(35720), e.NumberOfFoundDevices));
        }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    private bool SearchInterfaceItfType(KeyValuePair<string, string> x)
    {
        // Compares SelectedInterface with the map value. GetKnownInterfaces uses the same string
        // for key and value, so this and the key test give the same answer.
        return x.Value.Equals(SelectedInterface);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    private bool SearchInterfaceItfName(KeyValuePair<string, string> x)
    {
        return x.Key.Equals(SelectedInterface);
    }

    #endregion

    #region Properties

    /// <summary>
    /// 
    /// </summary>
    public bool IsConnected
    {
        // Only ConnectToBus and DisconnectBus change this flag, and it becomes true only when
        // OpenDevice succeeds.
        get
        {
            return _isConnected;
        }
        private set
        {
            _isConnected = value;
        }
    }

    /// <summary>
    /// 
    /// </summary>
    public string SelectedInterface
    {
        get
        {
            return _selectedInterface;
        }
        // Setting a new value does not reconnect; ConnectToBus must be called afterwards to open
        // the device named after the separator.
        set
        {
            _selectedInterface = value;
        }
    }

    /// <summary>
    /// 
    /// </summary>
    public bool SnifferAvailable
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// 
    /// </summary>
    public bool PowerSwitchable
    {
        get
        {
            // Bus power can be switched through SetBusPower, which acts only while a device is
            // open.
            return true;
        }
    }

    /// <summary>
    /// 
    /// </summary>
    public bool Detected
    {
        get
        {
            // A value without a separator must equal the known interface string exactly; with a
            // separator, any serial after it is accepted, since only the type part is checked
            // here.
            if (string.IsNullOrWhiteSpace(SelectedInterface))
            {
                return false;
            }

            // With a separator, only the part before it is checked as the interface type; otherwise
            // the whole value must match a map value or key.
            var separator = (char)ConstantTable.GetValue(32);
            if (SelectedInterface.Contains(separator))
            {
                var selectedItfType = SelectedInterface.Split(separator)[0];

                return GetKnownInterfaces().Any(x => x.Key.Equals(selectedItfType));
            }

            if (GetKnownInterfaces().Any(SearchInterfaceItfType))
            {
                return true;
            }

            if (GetKnownInterfaces().Any(SearchInterfaceItfName))
            {
                return true;
            }

            return false;
        }
    }

    #endregion
}

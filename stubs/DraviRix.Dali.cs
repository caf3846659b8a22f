// Stand-in for the DALI part of the interface driver (DraviRix.Dali): the command objects, which build
// their forward frames and send them through an IDali bus, the helpers around them, and the automatic
// commissioning by random-address search.
using System;
using System.Collections.Generic;
using System.Threading;

namespace DraviRix.Dali
{
    /// <summary>Command ids: -1 DIRECT ARC POWER, 0..0xFF commands, 0x100 + n the special command with
    /// address byte 0xA1 + 2n, (device type &lt;&lt; 16) | opcode the commands of a device type.</summary>
    public enum DaliCommands
    {
        DIRECT_ARC_POWER = -1,
        OFF = 0, UP = 1, DOWN = 2, STEP_UP = 3, STEP_DOWN = 4, RECALL_MAX_LEVEL = 5, RECALL_MIN_LEVEL = 6, ON_AND_STEP_UP = 8,
        RESET = 0x20, STORE_ACTUAL_LEVEL_IN_DTR = 0x21, SET_OPERATING_MODE = 0x23,
        STORE_DTR_AS_MAX_LEVEL = 0x2A, STORE_DTR_AS_MIN_LEVEL = 0x2B, STORE_DTR_AS_SYSTEM_FAILURE_LEVEL = 0x2C,
        STORE_DTR_AS_POWER_ON_LEVEL = 0x2D, STORE_DTR_AS_FADE_TIME = 0x2E, STORE_DTR_AS_FADE_RATE = 0x2F,
        ADD_TO_GROUP_0 = 0x60, ADD_TO_GROUP_1, ADD_TO_GROUP_2, ADD_TO_GROUP_3, ADD_TO_GROUP_4, ADD_TO_GROUP_5,
        ADD_TO_GROUP_6, ADD_TO_GROUP_7, ADD_TO_GROUP_8, ADD_TO_GROUP_9, ADD_TO_GROUP_10, ADD_TO_GROUP_11,
        ADD_TO_GROUP_12, ADD_TO_GROUP_13, ADD_TO_GROUP_14, ADD_TO_GROUP_15,
        REMOVE_FROM_GROUP_0 = 0x70, REMOVE_FROM_GROUP_1, REMOVE_FROM_GROUP_2, REMOVE_FROM_GROUP_3, REMOVE_FROM_GROUP_4,
        REMOVE_FROM_GROUP_5, REMOVE_FROM_GROUP_6, REMOVE_FROM_GROUP_7, REMOVE_FROM_GROUP_8, REMOVE_FROM_GROUP_9,
        REMOVE_FROM_GROUP_10, REMOVE_FROM_GROUP_11, REMOVE_FROM_GROUP_12, REMOVE_FROM_GROUP_13, REMOVE_FROM_GROUP_14,
        REMOVE_FROM_GROUP_15,
        STORE_DTR_AS_SHORT_ADDRESS = 0x80, ENABLE_WRITE_MEMORY = 0x81,
        QUERY_CONTROL_GEAR = 0x91, QUERY_MISSING_SHORT_ADDRESS = 0x96, QUERY_VERSION_NUMBER = 0x97,
        QUERY_CONTENT_DTR0 = 0x98, QUERY_DEVICE_TYPE = 0x99, QUERY_CONTENT_DTR1 = 0x9C, QUERY_CONTENT_DTR2 = 0x9D,
        QUERY_ACTUAL_LEVEL = 0xA0, QUERY_GROUPS_0_7 = 0xC0, QUERY_GROUPS_8_15 = 0xC1,
        QUERY_RANDOM_ADDRESS_H = 0xC2, QUERY_RANDOM_ADDRESS_M = 0xC3, QUERY_RANDOM_ADDRESS_L = 0xC4, READ_MEMORY_LOCATION = 0xC5,
        TERMINATE = 0x100, DATA_TRANSFER_REGISTER = 0x101, INITIALISE = 0x102, RANDOMISE = 0x103, COMPARE = 0x104, WITHDRAW = 0x105,
        SEARCH_ADDRESS_H = 0x108, SEARCH_ADDRESS_M = 0x109, SEARCH_ADDRESS_L = 0x10A, PROGRAM_SHORT_ADDRESS = 0x10B,
        VERIFY_SHORT_ADDRESS = 0x10C, QUERY_SHORT_ADDRESS = 0x10D, ENABLE_DEVICE_TYPE = 0x110,
        DATA_TRANSFER_REGISTER_1 = 0x111, DATA_TRANSFER_REGISTER_2 = 0x112, WRITE_MEMORY_LOCATION = 0x113,
        EM_REST = 0x100E0, EM_INHIBIT = 0x100E1, EM_RELIGHT_RESET_INHIBIT = 0x100E2, EM_START_FUNCTION_TEST = 0x100E3,
        EM_START_DURATION_TEST = 0x100E4, EM_STOP_TEST = 0x100E5, EM_STORE_TEST_DELAY_TIME_HIGH = 0x100EA,
        EM_STORE_TEST_DELAY_TIME_LOW = 0x100EB, EM_STORE_FUNCTION_TEST_INTERVAL = 0x100EC,
        EM_STORE_DURATION_TEST_INTERVAL = 0x100ED, EM_STORE_TEST_EXECUTION_TIMEOUT = 0x100EE, EM_STORE_PROLONG_TIME = 0x100EF,
        QUERY_EXTENDED_VERSION_DT1 = 0x100FF, QUERY_EXTENDED_VERSION_DT2 = 0x200FF,
        QUERY_EXTENDED_VERSION_DT6 = 0x600FF, QUERY_EXTENDED_VERSION_DT8 = 0x800FF
    }

    public enum DaliResults
    {
        OK = 0,
        NoDataAvail = -1,
        Collision = -2,
        Timeout = -3,
        Error = -4,
        NotSupported = -5
    }

    public enum DaliCommandType
    {
        DirectArcPower,
        Standard,
        Special,
        DeviceType
    }

    /// <summary>The 64 short addresses in address-byte form (2 * short address).</summary>
    public enum DaliAddress : byte
    {
        A0 = 0, A1 = 2, A2 = 4, A3 = 6, A4 = 8, A5 = 10, A6 = 12, A7 = 14, A8 = 16, A9 = 18,
        A10 = 20, A11 = 22, A12 = 24, A13 = 26, A14 = 28, A15 = 30, A16 = 32, A17 = 34, A18 = 36, A19 = 38,
        A20 = 40, A21 = 42, A22 = 44, A23 = 46, A24 = 48, A25 = 50, A26 = 52, A27 = 54, A28 = 56, A29 = 58,
        A30 = 60, A31 = 62, A32 = 64, A33 = 66, A34 = 68, A35 = 70, A36 = 72, A37 = 74, A38 = 76, A39 = 78,
        A40 = 80, A41 = 82, A42 = 84, A43 = 86, A44 = 88, A45 = 90, A46 = 92, A47 = 94, A48 = 96, A49 = 98,
        A50 = 100, A51 = 102, A52 = 104, A53 = 106, A54 = 108, A55 = 110, A56 = 112, A57 = 114, A58 = 116, A59 = 118,
        A60 = 120, A61 = 122, A62 = 124, A63 = 126
    }

    public enum BusResults
    {
        OK,
        Fail
    }

    public enum BusStatus
    {
        Stopped = 0,
        Started = 3
    }

    /// <summary>A DALI bus: sends one forward frame and gives back the answer byte, if any.</summary>
    public interface IDali
    {
        string ResourceDescription { get; }
        BusStatus BusStatus { get; }
        BusResults Start();
        BusResults Stop();
        DaliResults Send(byte address, byte data, bool sendTwice, out byte answer);
    }

    public interface IDaliObject
    {
        DaliCommands Command { get; }
        DaliCommandType Type { get; }
        bool Query { get; }
        bool SendTwice { get; }
        byte Address { get; set; }
        byte Data { get; set; }
        byte Value { get; }
        DaliResults Read(IDali dali, bool throwOnError);
        DaliResults Read(IDali dali, int retries);
        DaliResults Write(IDali dali);
    }

    /// <summary>A DALI command with its address byte and data byte, which builds its own frames.</summary>
    public class DaliObjectBase : IDaliObject
    {
        public DaliObjectBase(DaliCommands command)
        {
            Command = command;
            Address = DefaultAddress;
        }

        /// <summary>The address byte that new objects start with.</summary>
        public static byte DefaultAddress { get; set; } = 0xFF;

        public DaliCommands Command { get; }
        public byte Address { get; set; }
        public byte Data { get; set; }
        public byte Value { get; private set; }

        public DaliCommandType Type
        {
            get
            {
                var id = (int)Command;
                return id < 0 ? DaliCommandType.DirectArcPower
                    : id >= 0x10000 ? DaliCommandType.DeviceType
                    : id >= 0x100 ? DaliCommandType.Special
                    : DaliCommandType.Standard;
            }
        }

        public bool Query
        {
            get
            {
                var id = (int)Command;
                switch (Type)
                {
                    case DaliCommandType.Standard: return id >= 0x90;
                    case DaliCommandType.DeviceType: return (id & 0xFF) >= 0xF0;
                    case DaliCommandType.Special:
                        return Command == DaliCommands.COMPARE || Command == DaliCommands.VERIFY_SHORT_ADDRESS || Command == DaliCommands.QUERY_SHORT_ADDRESS;
                    default: return false;
                }
            }
        }

        public bool SendTwice
        {
            get
            {
                var id = (int)Command;
                return Type == DaliCommandType.Standard && id >= 0x20 && id <= 0x81 || Command == DaliCommands.INITIALISE || Command == DaliCommands.RANDOMISE;
            }
        }

        /// <summary>Sends the command; errors of the bus throw when throwOnError is set.</summary>
        public DaliResults Read(IDali dali, bool throwOnError)
        {
            var result = Read(dali, 0);
            if (throwOnError && result == DaliResults.Error)
                throw new InvalidOperationException("The DALI bus is not running.");
            return result;
        }

        /// <summary>Sends the command and takes its answer into Value; a missing answer is asked for again up to retries times.</summary>
        public DaliResults Read(IDali dali, int retries)
        {
            DaliResults result;
            do
            {
                result = Transfer(dali, out var answer);
                if (result == DaliResults.OK)
                    Value = answer;
            } while (result == DaliResults.NoDataAvail && retries-- > 0);
            return result;
        }

        /// <summary>Sends the command; an answer is not waited for.</summary>
        public DaliResults Write(IDali dali)
        {
            if (Transfer(dali, out _) == DaliResults.Error)
                throw new InvalidOperationException("The DALI bus is not running.");
            return DaliResults.OK;
        }

        private DaliResults Transfer(IDali dali, out byte answer)
        {
            var id = (int)Command;
            switch (Type)
            {
                case DaliCommandType.DirectArcPower:
                    return dali.Send((byte)(Address & 0xFE), Data, false, out answer);
                case DaliCommandType.Special:
                    return dali.Send((byte)(0xA1 + 2 * (id - 0x100)), Data, SendTwice, out answer);
                case DaliCommandType.DeviceType:
                    var enable = dali.Send(0xC1, (byte)(id >> 16), false, out answer);
                    if (enable == DaliResults.Error)
                        return enable;
                    return dali.Send((byte)(Address | 1), (byte)id, SendTwice, out answer);
                default:
                    return dali.Send((byte)(Address | 1), (byte)id, SendTwice, out answer);
            }
        }
    }

    public class Dali_COMPARE : DaliObjectBase { public Dali_COMPARE() : base(DaliCommands.COMPARE) { } }
    public class Dali_DATA_TRANSFER_REGISTER : DaliObjectBase { public Dali_DATA_TRANSFER_REGISTER() : base(DaliCommands.DATA_TRANSFER_REGISTER) { } }
    public class Dali_DATA_TRANSFER_REGISTER_1 : DaliObjectBase { public Dali_DATA_TRANSFER_REGISTER_1() : base(DaliCommands.DATA_TRANSFER_REGISTER_1) { } }
    public class Dali_DATA_TRANSFER_REGISTER_2 : DaliObjectBase { public Dali_DATA_TRANSFER_REGISTER_2() : base(DaliCommands.DATA_TRANSFER_REGISTER_2) { } }
    public class Dali_ENABLE_WRITE_MEMORY : DaliObjectBase { public Dali_ENABLE_WRITE_MEMORY() : base(DaliCommands.ENABLE_WRITE_MEMORY) { } }
    public class Dali_INITIALISE : DaliObjectBase { public Dali_INITIALISE() : base(DaliCommands.INITIALISE) { } }
    public class Dali_PROGRAM_SHORT_ADDRESS : DaliObjectBase { public Dali_PROGRAM_SHORT_ADDRESS() : base(DaliCommands.PROGRAM_SHORT_ADDRESS) { } }
    public class Dali_QUERY_CONTROL_GEAR : DaliObjectBase { public Dali_QUERY_CONTROL_GEAR() : base(DaliCommands.QUERY_CONTROL_GEAR) { } }
    public class Dali_QUERY_MISSING_SHORT_ADDRESS : DaliObjectBase { public Dali_QUERY_MISSING_SHORT_ADDRESS() : base(DaliCommands.QUERY_MISSING_SHORT_ADDRESS) { } }
    public class Dali_QUERY_RANDOM_ADDRESS_H : DaliObjectBase { public Dali_QUERY_RANDOM_ADDRESS_H() : base(DaliCommands.QUERY_RANDOM_ADDRESS_H) { } }
    public class Dali_QUERY_RANDOM_ADDRESS_M : DaliObjectBase { public Dali_QUERY_RANDOM_ADDRESS_M() : base(DaliCommands.QUERY_RANDOM_ADDRESS_M) { } }
    public class Dali_QUERY_RANDOM_ADDRESS_L : DaliObjectBase { public Dali_QUERY_RANDOM_ADDRESS_L() : base(DaliCommands.QUERY_RANDOM_ADDRESS_L) { } }
    public class Dali_QUERY_SHORT_ADDRESS : DaliObjectBase { public Dali_QUERY_SHORT_ADDRESS() : base(DaliCommands.QUERY_SHORT_ADDRESS) { } }
    public class Dali_RANDOMISE : DaliObjectBase { public Dali_RANDOMISE() : base(DaliCommands.RANDOMISE) { } }
    public class Dali_READ_MEMORY_LOCATION : DaliObjectBase { public Dali_READ_MEMORY_LOCATION() : base(DaliCommands.READ_MEMORY_LOCATION) { } }
    public class Dali_RESET : DaliObjectBase { public Dali_RESET() : base(DaliCommands.RESET) { } }
    public class Dali_SEARCH_ADDRESS_H : DaliObjectBase { public Dali_SEARCH_ADDRESS_H() : base(DaliCommands.SEARCH_ADDRESS_H) { } }
    public class Dali_SEARCH_ADDRESS_M : DaliObjectBase { public Dali_SEARCH_ADDRESS_M() : base(DaliCommands.SEARCH_ADDRESS_M) { } }
    public class Dali_SEARCH_ADDRESS_L : DaliObjectBase { public Dali_SEARCH_ADDRESS_L() : base(DaliCommands.SEARCH_ADDRESS_L) { } }
    public class Dali_STORE_DTR_AS_SHORT_ADDRESS : DaliObjectBase { public Dali_STORE_DTR_AS_SHORT_ADDRESS() : base(DaliCommands.STORE_DTR_AS_SHORT_ADDRESS) { } }
    public class Dali_TERMINATE : DaliObjectBase { public Dali_TERMINATE() : base(DaliCommands.TERMINATE) { } }
    public class Dali_WITHDRAW : DaliObjectBase { public Dali_WITHDRAW() : base(DaliCommands.WITHDRAW) { } }
    public class Dali_WRITE_MEMORY_LOCATION : DaliObjectBase { public Dali_WRITE_MEMORY_LOCATION() : base(DaliCommands.WRITE_MEMORY_LOCATION) { } }

    public static class DaliUtils
    {
        /// <summary>The command object for an id, or null for an unknown id.</summary>
        public static IDaliObject Convert(int commandId)
        {
            return Enum.IsDefined(typeof(DaliCommands), commandId) ? new DaliObjectBase((DaliCommands)commandId) : null;
        }

        /// <summary>The command object for a command name, or null for an unknown name.</summary>
        public static IDaliObject Convert(string commandName)
        {
            return Enum.IsDefined(typeof(DaliCommands), commandName) ? new DaliObjectBase((DaliCommands)Enum.Parse(typeof(DaliCommands), commandName)) : null;
        }

        /// <summary>Decodes a forward frame; commands of a device type read as their plain opcode.</summary>
        public static IDaliObject Convert(byte address, byte data)
        {
            if (address >= 0xA1 && address <= 0xCB && (address & 1) == 1)
                return SetData(Convert(0x100 + (address - 0xA1) / 2), data);
            if ((address & 1) == 0)
                return SetAddress(SetData(Convert((int)DaliCommands.DIRECT_ARC_POWER), data), address);
            return SetAddress(Convert(data), address);
        }

        public static IDaliObject SetData(IDaliObject daliObject, byte data)
        {
            if (daliObject != null)
                daliObject.Data = data;
            return daliObject;
        }

        public static IDaliObject SetAddress(IDaliObject daliObject, byte address)
        {
            if (daliObject != null)
                daliObject.Address = address;
            return daliObject;
        }

        /// <summary>The short address a command is sent to; false for special commands, groups and broadcast.</summary>
        public static bool GetDaliAddress(IDaliObject daliObject, ref DaliAddress address)
        {
            if (daliObject.Type == DaliCommandType.Special || (daliObject.Address & 0x80) != 0)
                return false;
            address = (DaliAddress)(daliObject.Address & 0x7E);
            return true;
        }
    }

    public class DaliSettings
    {
        public string SelectedInterface { get; set; }
    }

    public class DaliFactory
    {
        public static DaliFactory Instance { get; } = new DaliFactory();

        /// <summary>The bus of the selected interface: every selection reaches the simulated bus.</summary>
        public IDali GetIDali(string resourceDescription)
        {
            return new DaliBuster2Driver.DaliBuster2Dali(resourceDescription);
        }
    }

    public class CommissioningEventArgs : EventArgs
    {
        public DaliAddress LastDaliAddressFound { get; set; }
        public int NumberOfFoundDevices { get; set; }
    }

    /// <summary>Automatic commissioning: a random-address search that programs free short addresses.</summary>
    public class DaliFunctional
    {
        private readonly IDali _dali;

        public DaliFunctional(IDali dali)
        {
            _dali = dali;
        }

        public event EventHandler<CommissioningEventArgs> CommissioningStatusEvent;

        /// <summary>
        /// Programs a free short address into each device found by the random-address search: every
        /// device when assignNewToAll is set (their short addresses are deleted first), otherwise the
        /// devices without one. With extraSafe each programmed address is verified before it counts.
        /// Addresses are chosen automatically; manual choice is not offered by this stand-in.
        /// </summary>
        public void StartCommissioning(bool assignNewToAll, bool manual, bool extraSafe, ref DaliAddress[] newShortAddresses)
        {
            var free = new List<byte>();
            if (assignNewToAll)
            {
                Send(DaliCommands.DATA_TRANSFER_REGISTER, 0xFF, 0xFF);
                Send(DaliCommands.STORE_DTR_AS_SHORT_ADDRESS, 0xFF, 0);
            }
            for (byte shortAddress = 0; shortAddress < 64; shortAddress++)
            {
                if (Send(DaliCommands.QUERY_CONTROL_GEAR, (byte)(shortAddress << 1 | 1), 0) == DaliResults.NoDataAvail)
                    free.Add(shortAddress);
            }

            var found = new List<DaliAddress>();
            Send(DaliCommands.TERMINATE, 0xFF, 0);
            Send(DaliCommands.INITIALISE, 0xFF, (byte)(assignNewToAll ? 0x00 : 0xFF));
            Send(DaliCommands.RANDOMISE, 0xFF, 0);
            Thread.Sleep(100);
            while (free.Count > 0 && FindLowestRandomAddress())
            {
                var shortAddress = free[0];
                Send(DaliCommands.PROGRAM_SHORT_ADDRESS, 0xFF, (byte)(shortAddress << 1 | 1));
                var verified = !extraSafe || Send(DaliCommands.VERIFY_SHORT_ADDRESS, 0xFF, (byte)(shortAddress << 1 | 1)) == DaliResults.OK;
                Send(DaliCommands.WITHDRAW, 0xFF, 0);
                if (!verified)
                    continue;
                free.RemoveAt(0);
                found.Add((DaliAddress)(shortAddress << 1));
                CommissioningStatusEvent?.Invoke(this, new CommissioningEventArgs { LastDaliAddressFound = found[found.Count - 1], NumberOfFoundDevices = found.Count });
            }
            Send(DaliCommands.TERMINATE, 0xFF, 0);
            newShortAddresses = found.ToArray();
        }

        /// <summary>Binary search over the 24-bit random addresses; leaves the search address on the lowest one.</summary>
        private bool FindLowestRandomAddress()
        {
            uint search = 0xFFFFFF;
            SetSearchAddress(search);
            if (Send(DaliCommands.COMPARE, 0xFF, 0) == DaliResults.NoDataAvail)
                return false;
            for (var bit = 23; bit >= 0; bit--)
            {
                search &= ~(1u << bit);
                SetSearchAddress(search);
                if (Send(DaliCommands.COMPARE, 0xFF, 0) == DaliResults.NoDataAvail)
                    search |= 1u << bit;
            }
            SetSearchAddress(search);
            return true;
        }

        private void SetSearchAddress(uint search)
        {
            Send(DaliCommands.SEARCH_ADDRESS_H, 0xFF, (byte)(search >> 16));
            Send(DaliCommands.SEARCH_ADDRESS_M, 0xFF, (byte)(search >> 8));
            Send(DaliCommands.SEARCH_ADDRESS_L, 0xFF, (byte)search);
        }

        private DaliResults Send(DaliCommands command, byte address, byte data)
        {
            var daliObject = new DaliObjectBase(command) { Address = address, Data = data };
            return daliObject.Read(_dali, true);
        }
    }
}

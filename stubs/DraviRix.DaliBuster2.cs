// Stand-in for the DALI-Buster 2 part of the interface driver (DraviRix.DaliBuster2,
// DraviRix.DaliBuster2Driver): one simulated interface on the simulated DALI bus of the native
// stand-in, its register store, and the frame recorder the sniffer reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DraviRix.Dali;
using DraviRix.Generic;

namespace DraviRix.DaliBuster2Driver
{
    /// <summary>A DALI-Buster 2 bus; Start loads the simulated bus from the file named by DALI_BUS.</summary>
    public class DaliBuster2Dali : IDali
    {
        private const string NATIVE_LIBRARY = "LunaToneWrapperWin32.dll";

        public DaliBuster2Dali(string resourceDescription)
        {
            ResourceDescription = resourceDescription;
        }

        public string ResourceDescription { get; }
        public int DeviceId => 1;
        public BusStatus BusStatus { get; private set; }

        public BusResults Start()
        {
            LoadBus(Environment.GetEnvironmentVariable("DALI_BUS"));
            BusStatus = BusStatus.Started;
            Logger.Instance.Log(Severity.Info, nameof(DaliBuster2Dali), "bus started: " + ResourceDescription);
            return BusResults.OK;
        }

        public BusResults Stop()
        {
            BusStatus = BusStatus.Stopped;
            Logger.Instance.Log(Severity.Info, nameof(DaliBuster2Dali), "bus stopped");
            return BusResults.OK;
        }

        public DaliResults Send(byte address, byte data, bool sendTwice, out byte answer)
        {
            answer = 0;
            if (BusStatus != BusStatus.Started)
                return DaliResults.Error;
            var reply = SendFrame(address, data, sendTwice);
            FrameScope.Record(new DaliFrame(new[] { address, data }, 0));
            if (reply == -3)
            {
                FrameScope.Record(new DaliFrame(new byte[0], (int)FrameErrors.Collision));
                return DaliResults.Collision;
            }
            if (reply < 0)
                return DaliResults.NoDataAvail;
            answer = (byte)reply;
            FrameScope.Record(new DaliFrame(new[] { answer }, 0));
            return DaliResults.OK;
        }

        [DllImport(NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool LoadBus(string path);

        [DllImport(NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SendFrame(byte address, byte data, bool sendTwice);
    }

    /// <summary>Access to the interface's registers, and the list of attached interfaces. Register 0xC5
    /// switches the bus power supply.</summary>
    public class DaliBuster2CommStack
    {
        private const byte BUS_POWER_REGISTER = 0xC5;
        private static readonly Dictionary<int, DaliBuster2CommStack> _stacks = new Dictionary<int, DaliBuster2CommStack>();
        private readonly Dictionary<int, object> _registers = new Dictionary<int, object>
        {
            { Register(16, 0, 0), "DALI-Buster 2 (simulated)" },
            { Register(16, 0, 1), "1.0" },
            { Register(16, 0, 6), (byte)1 }
        };

        public static KeyValuePair<int, string>[] GetHidDevices()
        {
            return new[] { new KeyValuePair<int, string>(1, "DALI-Buster 2 (simulated)") };
        }

        public static string GetSerialNumber(int deviceId)
        {
            return deviceId == 1 ? "00000001\0" : null;
        }

        public static DaliBuster2CommStack Instance(int deviceId)
        {
            lock (_stacks)
            {
                if (!_stacks.TryGetValue(deviceId, out var stack))
                    _stacks[deviceId] = stack = new DaliBuster2CommStack();
                return stack;
            }
        }

        public bool WriteByte(byte objectId, byte index, byte subIndex, byte value)
        {
            if (objectId == BUS_POWER_REGISTER)
                SetBusPower(value != 0);
            return Write(objectId, index, subIndex, value);
        }

        public bool WriteUInt32(byte objectId, byte index, byte subIndex, uint value) => Write(objectId, index, subIndex, value);

        public bool ReadString(byte objectId, byte index, byte subIndex, out string value)
        {
            value = Read(objectId, index, subIndex) as string;
            return value != null;
        }

        public bool ReadByte(byte objectId, byte index, byte subIndex, out byte value)
        {
            var register = Read(objectId, index, subIndex);
            value = register is byte b ? b : (byte)0;
            return register is byte;
        }

        [DllImport("LunaToneWrapperWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetBusPower(bool on);

        private static int Register(byte objectId, byte index, byte subIndex) => objectId << 16 | index << 8 | subIndex;

        private bool Write(byte objectId, byte index, byte subIndex, object value)
        {
            lock (_registers)
                _registers[Register(objectId, index, subIndex)] = value;
            return true;
        }

        private object Read(byte objectId, byte index, byte subIndex)
        {
            lock (_registers)
                return _registers.TryGetValue(Register(objectId, index, subIndex), out var value) ? value : null;
        }
    }

    public enum FrameErrors
    {
        None = 0,
        Collision = 1
    }

    /// <summary>A frame that passed the bus: a forward frame (two bytes) or an answer (one byte).</summary>
    public class DaliFrame
    {
        private static readonly DateTime _start = DateTime.Now;

        public DaliFrame(byte[] data, int errorCode)
        {
            Data = data;
            ErrorCode = errorCode;
            Time = DateTime.Now;
            Timestamp = (ulong)(Time - _start).Ticks / 10;
        }

        public byte[] Data { get; }
        public int NumberOfBytes => Data.Length;
        public byte Data0 => Data.Length > 0 ? Data[0] : (byte)0;
        public byte Data1 => Data.Length > 1 ? Data[1] : (byte)0;
        public int ErrorCode { get; }
        public DateTime Time { get; }

        /// <summary>Microseconds since the driver started.</summary>
        public ulong Timestamp { get; }

        public bool IsAnswer() => NumberOfBytes == 1;
    }

    /// <summary>Records the frames that pass the bus while started; each attached reader gets them once.</summary>
    public class FrameScope
    {
        private static readonly List<DaliFrame> _frames = new List<DaliFrame>();
        private static readonly Dictionary<int, int> _readers = new Dictionary<int, int>();
        private static int _lastReader;
        private static bool _started;

        public void Start() { lock (_frames) _started = true; }

        public void Stop() { lock (_frames) _started = _readers.Count > 0; }

        public int Attach()
        {
            lock (_frames)
            {
                _readers[++_lastReader] = _frames.Count;
                return _lastReader;
            }
        }

        public void Detach(int id) { lock (_frames) _readers.Remove(id); }

        public DaliFrame[] GetObjects(int id)
        {
            lock (_frames)
            {
                var frames = _frames.Skip(_readers[id]).ToArray();
                _readers[id] = _frames.Count;
                return frames;
            }
        }

        internal static void Record(DaliFrame frame)
        {
            lock (_frames)
            {
                if (_started)
                    _frames.Add(frame);
            }
        }
    }
}

namespace DraviRix.DaliBuster2
{
    public class DaliBuster2
    {
        public DaliBuster2(int deviceId)
        {
            DeviceId = deviceId;
        }

        public int DeviceId { get; }
        public DraviRix.DaliBuster2Driver.FrameScope FrameScope { get; } = new DraviRix.DaliBuster2Driver.FrameScope();
    }
}

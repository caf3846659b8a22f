// Stand-in for the host's DatabaseHandler library: the memory-bank layouts, answered from the data file
// memorybanks.txt beside this assembly (one parameter per line: bank, version major, version minor,
// parameter name, offset, length).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DatabaseHandler
{
    public interface IMemoryBanksDatabaseHandler
    {
        bool CheckIfMemoryBankIsSupported(int memoryBank, int versionMajor, int versionMinor);
        MemoryBanksDatabaseHandler.ParameterValues GetParameterValues(int memoryBank, int versionMajor, int versionMinor, string parameterName);
    }

    public class MemoryBanksDatabaseHandler : IMemoryBanksDatabaseHandler
    {
        private static readonly Lazy<MemoryBanksDatabaseHandler> _instance = new Lazy<MemoryBanksDatabaseHandler>(() =>
            new MemoryBanksDatabaseHandler(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "memorybanks.txt")));

        private readonly Dictionary<Tuple<int, int, int, string>, ParameterValues> _parameters = new Dictionary<Tuple<int, int, int, string>, ParameterValues>();

        public MemoryBanksDatabaseHandler(string layoutFile)
        {
            foreach (var line in File.ReadAllLines(layoutFile))
            {
                var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || fields[0].StartsWith("#"))
                    continue;
                var key = Tuple.Create(Number(fields[0]), Number(fields[1]), Number(fields[2]), fields[3]);
                _parameters[key] = new ParameterValues { Offset = Number(fields[4]), BytesToRead = Number(fields[5]) };
            }
        }

        public static MemoryBanksDatabaseHandler Instance => _instance.Value;

        public bool CheckIfMemoryBankIsSupported(int memoryBank, int versionMajor, int versionMinor)
        {
            return _parameters.Keys.Any(k => k.Item1 == memoryBank && k.Item2 == versionMajor && k.Item3 == versionMinor);
        }

        public ParameterValues GetParameterValues(int memoryBank, int versionMajor, int versionMinor, string parameterName)
        {
            _parameters.TryGetValue(Tuple.Create(memoryBank, versionMajor, versionMinor, parameterName), out var values);
            return values;
        }

        private static int Number(string text)
        {
            return text.StartsWith("0x") ? Convert.ToInt32(text.Substring(2), 16) : int.Parse(text);
        }

        public class ParameterValues
        {
            public int Offset { get; set; }
            public int BytesToRead { get; set; }
        }
    }
}

using System;
using System.IO;
using CommLayerInterface;
using DaliCommunicationModule;

/// <summary>
/// A bus file of the given gear lines (format at the top of stubs/LunaToneWrapper/LunaToneWrapper.c),
/// named by DALI_BUS, and a handler made the way the host makes it, with the DALI-Buster interface
/// selected through Settings and connected.
/// </summary>
internal sealed class SimulatedBus : IDisposable
{
    /// <summary>The name under which Settings lists the DALI-Buster's first interface.</summary>
    internal const string DaliBusterInterface = "35531";
    internal const string LunatoneSelection = "36468 DALI-USB 00000001";

    private readonly string _file = Path.GetTempFileName();

    internal SimulatedBus(params string[] gear)
    {
        File.WriteAllLines(_file, gear);
        Environment.SetEnvironmentVariable("DALI_BUS", _file);
        Handler = DaliCommunicationFactory.CreateDaliCommHandler();
        Handler.Settings = Handler.ChangeInterfaceAndPortInSettings(DaliBusterInterface, null);
        Handler.Connect();
    }

    internal ICommHandler Handler { get; }

    public void Dispose()
    {
        Handler.Disconnect();
        File.Delete(_file);
    }
}

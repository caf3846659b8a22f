using System.Data;
using System.Linq;
using CommLayerInterface;
using DaliCommunicationModule;
using Xunit;

/// <summary>One test a job, reached through the factory as the host reaches it, on the simulated bus.</summary>
public class JobTests
{
    [Fact]
    public void SettingsListInterfacesWithPortsAndCommandTableHoldsCommands()
    {
        var handler = DaliCommunicationFactory.CreateDaliCommHandler();

        var interfaces = handler.Settings.Groups[0].Values[0].Items;
        Assert.Equal(new[] { "36282", "35491", "35467", "35689", "35661", "36468" }, interfaces.Select(i => i.Value));
        Assert.All(interfaces, i => Assert.Equal("Port settings", i.Items.Single().Name));
        Assert.Equal("00000001", interfaces.Last().Items[0].Items.Single().Value);

        var commands = (DaliCommands)handler.GetCommands();
        Assert.Equal(new[] { 1, 2, 5, 6, 8, 0, -1, 0xA0 }, new[] { commands.LightControl.Up, commands.LightControl.Down, commands.LightControl.Max,
            commands.LightControl.Min, commands.LightControl.On, commands.LightControl.Off, commands.LightControl.DirectArcPower, commands.LightControl.QueryActualLevel });
        var names = commands.Table.Rows.Cast<DataRow>().Select(r => (string)r[1]).ToList();
        Assert.Contains("READ_MEMORY_LOCATION", names);
        Assert.Contains("INITIALISE", names);
        Assert.Equal(0x101, commands.SetDtr);
    }
}

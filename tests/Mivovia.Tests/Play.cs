using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivovia.Tests;

// One load of the plug-ins for the whole run, as in the game, and a fresh world for each test, both through the host's
// own setup and commands.
public abstract class Play : IDisposable
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "mivovia-tests-" + Environment.ProcessId);

    private readonly StringWriter m_out = new StringWriter();
    private readonly Commands m_commands;

    protected Play()
    {
        World.LoadPlugins(ConfigDir, new[] { "artisan", "shanties" });
        World.Start(seed: 7);
        m_commands = new Commands(m_out);
    }

    // Runs the lines as a script and gives back what the player saw.
    protected string Run(params string[] lines)
    {
        m_out.GetStringBuilder().Clear();
        foreach (string line in lines) Assert.True(m_commands.Run(line));
        return m_out.ToString();
    }

    // Settings live as long as the plug-in: each test's world is left with every setting back at its default.
    public virtual void Dispose()
    {
        World.Leave();
        ConfigFile config = Chainloader.PluginInfos[Plugin.Guid].Instance.Config;
        foreach (ConfigDefinition key in config.Keys) config[key].BoxedValue = config[key].DefaultValue;
    }
}

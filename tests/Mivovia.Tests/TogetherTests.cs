using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Host;
using ModCommon;
using Xunit;

namespace Mivovia.Tests;

// Two processes on loopback: a second host process serves a world and this one joins it as the client.
public class TogetherTests : Play
{
    private Process m_server;
    private readonly StringBuilder m_heard = new StringBuilder();

    private static string L(string token, params string[] args) => Localization.instance.Localize(token, args);

    private int Serve(params string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in new[] { typeof(World).Assembly.Location, "--listen", port.ToString(), "--config", ConfigDir + "-" + port }.Concat(args))
            start.ArgumentList.Add(a);
        m_server = Process.Start(start);
        DataReceivedEventHandler hear = (_, e) => { lock (m_heard) m_heard.AppendLine(e.Data); };
        m_server.OutputDataReceived += hear;
        m_server.ErrorDataReceived += hear;
        m_server.BeginOutputReadLine();
        m_server.BeginErrorReadLine();
        ServerSays("World session started");
        return port;
    }

    private void Server(params string[] lines)
    {
        foreach (string line in lines) m_server.StandardInput.WriteLine(line);
    }

    // Plays on here until the text turns up in what this player sees (or, for the server, in what it printed).
    private string Until(string text, params string[] commands) => Await(text, false, commands.Length > 0 ? commands : new[] { "frames 5" });

    private string ServerSays(string text) => Await(text, true, "frames 5");

    private string Await(string text, bool server, params string[] commands)
    {
        string seen = "";
        for (var clock = Stopwatch.StartNew(); !seen.Contains(text) && clock.Elapsed.TotalSeconds < 30;)
        {
            string here = Run(commands);
            if (!server) seen += here;
            else lock (m_heard) seen = m_heard.ToString();
            if (server) System.Threading.Thread.Sleep(10);
        }
        Assert.Contains(text, seen);
        return seen;
    }

    // Leaves this test's own world for the server's, and plays until the host's settings are in force.
    private string Join(int port)
    {
        World.Leave();
        World.Start(7, connect: port);
        string seen = "";
        for (var clock = Stopwatch.StartNew(); !ConfigSync.HostValuesActive && clock.Elapsed.TotalSeconds < 30;) seen += Run("frames 5");
        Assert.True(ConfigSync.HostValuesActive);
        return seen;
    }

    public override void Dispose()
    {
        base.Dispose();
        if (m_server == null) return;
        Server("quit");
        if (!m_server.WaitForExit(10000)) m_server.Kill();
    }

    [Fact]
    public void AJoinedClientPlaysByTheHostsSettingsUntilItLeaves()
    {
        int mine = Cfg.MaxHelpers;
        string file = Path.Combine(ConfigDir, Plugin.Guid + ".cfg");
        int port = Serve("--claim-version", "0.9");
        Server("set Helpers.MaxHelpersPerPlayer 2");
        ServerSays("Helpers.MaxHelpersPerPlayer = 2");

        string seen = Join(port);
        Assert.Contains("message: " + L("$mivovia_version_mismatch", "0.9", Plugin.Version), seen);
        ServerSays($"Client {ZNet.GetUID()} runs version {Plugin.Version}, this host runs 0.9");
        string dialog = Run("settings", "save");
        Assert.Contains("0. [Helpers] Helpers per player = 2 (greyed: set by the host)", dialog);
        Assert.DoesNotContain("greyed", dialog.Split('\n').Single(l => l.Contains("[Map] Other players")));
        Assert.Contains($"MaxHelpersPerPlayer = {mine}", File.ReadAllText(file));
        Assert.Equal(2, Cfg.MaxHelpers);

        // A change on the host reaches the client within a second.
        Server("set Helpers.MaxHelpersPerPlayer 3");
        Run("wait 1");
        Assert.Equal(3, Cfg.MaxHelpers);

        // The host's values are matched by key: one this version lacks and one that does not parse are passed over.
        float health = Cfg.MaxHealth;
        var package = new ZPackage();
        package.Write(Plugin.Version);
        package.Write(3);
        foreach (string text in new[] { "Helpers/Gone", "1", "Helpers/MaxHealth", "lots", "Helpers/MaxHelpersPerPlayer", "4" }) package.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), Plugin.Guid + ".ConfigData", package);
        Assert.Equal((4, health), (Cfg.MaxHelpers, Cfg.MaxHealth));

        Run("leave");
        Assert.Equal(mine, Cfg.MaxHelpers);
        Assert.DoesNotContain("greyed", Run("settings"));
    }

    [Fact]
    public void AClientsHornSummonsOnTheServerAndItsHelpersNewsComesBack()
    {
        Join(Serve());
        Run("give Mivovia_Horn 2", "use Mivovia_Horn");
        Until("message: " + L("$mivovia_summoned"));
        Server("state");
        string name = Regex.Match(ServerSays(" owner "), @"helper (\S+) owner").Groups[1].Value;
        // The pin comes from the server, and only for this player's own helpers while Map.ShowOthers is off.
        Until($"pin Icon0 {name} at", "frames 5", "state");

        // A request in the server player's name is refused: no helper for it and no answer.
        ZRoutedRpc.instance.InvokeRoutedRPC("Mivovia_HornUse", UnityEngine.Vector3.zero, ZNet.instance.GetServerPeer().m_uid, "Player");
        Assert.DoesNotContain("message:", Run("wait 1"));
        Server("state", "hit " + name + " 100000");
        Until("message: " + L("$mivovia_died", name));
        // The server's second state (it reaches this process's reader a little later) lists the one helper again.
        int Listed() { lock (m_heard) return Regex.Matches(m_heard.ToString(), "^helper ", RegexOptions.Multiline).Count; }
        for (var clock = Stopwatch.StartNew(); Listed() < 2 && clock.Elapsed.TotalSeconds < 30;) Run("frames 5");
        Assert.Equal(2, Listed());
        Until($"pin Death {name} at", "frames 5", "state");

        // Revived on the server by its player: the grave's pin gives way to the helper's again.
        Server("give SurtlingCore 3", "look 0 32.5 2", "interact");
        Until($"pin Icon0 {name} at", "frames 5", "state");
        Assert.DoesNotContain("pin Death", Run("frames 5", "state"));
    }

    [Fact]
    public void TheSettingsDialogFollowsTheGamesLanguage()
    {
        try
        {
            string english = Run("language English", "settings");
            Assert.Contains("Huscarls: Viking helpers", english);
            Assert.Matches(@"0\. \[Helpers\] Helpers per player = \d+\n    .*Set by the host: in multiplayer", english);
            Assert.Matches(@"6\. \[Helpers\] Backpack width = \d+\n    .*Takes effect after restarting the game\.", english);
            string russian = Run("language Russian", "settings");
            Assert.Contains("Хускарлы: Помощники-викинги", russian);
            Assert.Contains("0. [Помощники] Помощников на игрока = ", russian);
            Assert.Equal(english, Run("language German", "settings"));
            Assert.Equal("A huscarl answers the horn!", L("$mivovia_summoned"));
        }
        finally
        {
            Run("language English");
        }
    }
}

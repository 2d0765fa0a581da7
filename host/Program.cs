// The start: runs the stand-in game with the plug-in loaded, then a player's commands from a script or standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        int seed = 1, listen = 0, connect = 0;
        string config = null, script = null, claim = null;
        var with = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--seed": seed = int.Parse(args[++i]); break;
                case "--config": config = args[++i]; break;
                case "--with": with.AddRange(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries)); break;
                case "--listen": listen = int.Parse(args[++i]); break;
                case "--connect": connect = int.Parse(args[++i]); break;
                // Makes the plug-in tell its peers another version, as an older or newer install would.
                case "--claim-version": claim = args[++i]; break;
                default: script = args[i]; break;
            }
        }

        World.LoadPlugins(config, with);
        if (claim != null)
            typeof(Mivovia.Plugin).Assembly.GetType("ModCommon.ConfigSync").GetField("s_version", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, claim);
        World.Start(seed, listen: listen, connect: connect);
        var commands = new Commands(System.Console.Out);
        // Not disposed: the reader thread may still wait on standard input, and the process ends next anyway.
        TextReader input = script != null ? new StreamReader(script) : System.Console.In;
        // Playing together, the world goes on between commands, as the other process's does; lines come from a reader thread.
        var lines = new BlockingCollection<string>();
        if (listen > 0 || connect > 0) new Thread(() => { for (string l; (l = input.ReadLine()) != null;) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        string line;
        while ((line = listen > 0 || connect > 0 ? Next(lines, commands) : input.ReadLine()) != null)
        {
            if (!commands.Run(line)) break;
        }
        World.Leave();
        return 0;
    }

    private static string Next(BlockingCollection<string> lines, Commands commands)
    {
        string line;
        while (!lines.TryTake(out line))
        {
            if (lines.IsCompleted) return null;
            commands.Run("frames 1");
        }
        return line;
    }
}

// The start: runs the stand-in game with the plug-in loaded, then a player's commands from a script or standard input.
using System;
using System.Collections.Generic;
using System.IO;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        int seed = 1;
        string config = null, script = null;
        var with = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--seed": seed = int.Parse(args[++i]); break;
                case "--config": config = args[++i]; break;
                case "--with": with.AddRange(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries)); break;
                default: script = args[i]; break;
            }
        }

        World.LoadPlugins(config, with);
        World.Start(seed);
        var commands = new Commands(System.Console.Out);
        using TextReader input = script != null ? new StreamReader(script) : System.Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            if (!commands.Run(line)) break;
        }
        World.Leave();
        return 0;
    }
}

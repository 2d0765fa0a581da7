// Stand-in for the game's PlatformPrefs: the player's preferences (language and the like), kept in memory for the process.
using System.Collections.Generic;

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

    public static string GetString(string key, string fallback) => s_strings.TryGetValue(key, out string v) ? v : fallback;

    // The host sets the language here (`language NAME`).
    public static void SetString(string key, string value) => s_strings[key] = value;
}

// Stand-in for the game's Localization: `$token` words of the selected language, with `$1`, `$2`... arguments.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    // The game's own words by language, keys without '$'. Only English ships here; content adds its item and creature
    // names to s_english, and a language without a word of its own falls back to the English one.
    public static readonly Dictionary<string, string> s_english = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E",
        ["KEY_AltPlace"] = "Shift",
        ["radial_back"] = "Back",
        ["radial_emotes"] = "Emotes",
        ["inventory_full"] = "Inventory full",
        ["inventory_pickup"] = "Pick up",
        ["msg_cantaddmore"] = "Can't add more",
        ["msg_cantcraft"] = "Can't craft",
        ["msg_door_needkey"] = "Requires a key",
        ["msg_inuse"] = "In use",
        ["msg_youdied"] = "You died",
        ["msg_missingrequirement"] = "Missing requirements",
        ["msg_missingstation"] = "Requires a crafting station",
        ["piece_chest"] = "Chest",
        ["piece_container_empty"] = "Empty",
        ["piece_container_open"] = "Open",
        ["piece_door"] = "Door",
        ["piece_door_close"] = "Close",
        ["piece_door_open"] = "Open",
        ["piece_fire"] = "Campfire",
        ["piece_fire_fuel"] = "Fuel",
        ["piece_guardstone"] = "Ward",
        ["piece_tombstone"] = "Tombstone",
        ["piece_use"] = "Use",
    };
    private static readonly Dictionary<string, Dictionary<string, string>> s_languages =
        new Dictionary<string, Dictionary<string, string>> { ["English"] = s_english };
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    public static Localization instance = new Localization();

    private string m_language;
    private Dictionary<string, string> m_table;
    // Words plug-ins added for the current language; a new language starts without them.
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    private Localization()
    {
        string saved = PlatformPrefs.GetString("language", "");
        SetupLanguage(saved.Length > 0 ? saved : "English");
    }

    // NoInlining: Harmony patches it, and an inlined copy would skip the patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        m_table = s_languages.TryGetValue(language, out Dictionary<string, string> table) ? table : s_english;
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value) => m_words[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return s_token.Replace(text, m => Find(m.Groups[1].Value) ?? m.Value);
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        // Highest first, so "$1" does not eat the start of "$10".
        for (int i = words.Length; i > 0; i--)
            result = result.Replace("$" + i, Localize(words[i - 1]));
        return result;
    }

    private string Find(string key)
    {
        if (m_words.TryGetValue(key, out string word) || m_table.TryGetValue(key, out word) || s_english.TryGetValue(key, out word))
            return word;
        return null;
    }
}

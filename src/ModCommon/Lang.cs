/*
 * Translates settings text and game tokens using key=value tables stored as assembly resources.
 * Each language's table is built on first use and then cached. A table reads "common.<lang>.txt"
 * and then "lang.<lang>.txt", so a key in the second replaces one in the first. Text falls back
 * from the current language to English and then to the key. Setting returns the given Russian text
 * when the language is Russian, and otherwise uses it as the last fallback. After each
 * SetupLanguage, AddTokens registers English's '$' keys with the game, using the picked language's
 * values where they exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace ModCommon
{
    internal static class Lang
    {
        private const string Fallback = "English";
        private const string SettingsSource = "Russian";
        private static readonly Dictionary<string, Dictionary<string, string>> s_tables
            = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Null until AddTokens runs; until then Current reads the saved preference.
        /// </summary>
        private static string s_current;
        public static string Current
        {
            get { return s_current ?? Saved(); }
        }

        private static string Saved()
        {
            try
            {
                string language = PlatformPrefs.GetString("language", "");
                // A missing or empty preference, or any exception, gives English.
                return string.IsNullOrEmpty(language) ? Fallback : language;
            }
            catch { return Fallback; }
        }

        private static Dictionary<string, string> Table(string language)
        {
            Dictionary<string, string> table;
            if (s_tables.TryGetValue(language, out table))
            {
                return table;
            }

            table = new Dictionary<string, string>();
            Read(table, "common." + language + ".txt");
            Read(table, "lang." + language + ".txt");
            // A language with no resources still caches an empty table, so each language reads its
            // resources at most once.
            return s_tables[language] = table;
        }

        private static void Read(Dictionary<string, string> table, string resource)
        {
            Stream stream = typeof(Lang).Assembly.GetManifestResourceStream(resource);
            if (stream == null)
            {
                return;
            }

            using (stream)
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Skips blank lines, lines starting with '#', and lines with no '=' or with
                    // '=' first. Only the first '=' splits, so values may contain '='. For
                    // example, "a.b = Hi\nthere" stores key "a.b" with a real line break in the
                    // value.
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }

                    int at = line.IndexOf('=');
                    if (at <= 0)
                    {
                        continue;
                    }

                    table[line.Substring(0, at).Trim()]
                        = line.Substring(at + 1).Trim().Replace("\\n", "\n");
                }
            }
        }

        private static string Find(string language, string key)
        {
            string translated;
            return Table(language).TryGetValue(key, out translated) ? translated : null;
        }

        public static string Text(string key)
        {
            return Find(Current, key) ?? Find(Fallback, key) ?? key;
        }

        public static string Setting(string key, string russian)
        {
            string language = Current;
            if (language == SettingsSource)
            {
                return russian;
            }

            return Find(language, key) ?? Find(Fallback, key) ?? russian;
        }

        /// <summary>
        /// Looked up by name once through AccessTools, then invoked for each token.
        /// </summary>
        private static readonly MethodInfo s_addWord
            = AccessTools.Method(typeof(Localization), "AddWord");

        internal static void AddTokens(Localization loc, string language)
        {
            // Makes Current follow the language the game has just set up.
            s_current = language;
            Dictionary<string, string> english = Table(Fallback);
            Dictionary<string, string> picked = Table(language);
            foreach (KeyValuePair<string, string> pair in english)
            {
                // Only '$' keys become tokens, registered without the '$'; "$item_x" registers
                // "item_x". Keys that appear only in the picked table are never added.
                if (pair.Key[0] != '$')
                {
                    continue;
                }

                string value;
                string translated = picked.TryGetValue(pair.Key, out value)
                    ? value : pair.Value;
                s_addWord.Invoke(loc, new object[]
                {
                    pair.Key.Substring(1),
                    translated
                });
            }
        }

        public static void AddTokens()
        {
            Localization loc = Localization.instance;
            if (loc != null)
            {
                // Does nothing before Localization exists, and otherwise uses the instance's
                // selected language.
                AddTokens(loc, loc.GetSelectedLanguage());
            }
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class Lang_SetupLanguage
    {
        private static void Postfix(Localization __instance, string language)
        {
            Lang.AddTokens(__instance, language);
        }
    }
}

/*
 * Binds plugin settings through BepInEx with menu metadata, and lets a host push its
 * host-controlled values to clients for one session. Init must run first, since Bind and
 * RegisterRpcs read s_cfg. Each synced entry goes into s_hostEntries. After Game.Start registers
 * the two routed RPCs, a client's local player spawn sends a request, and the server answers with
 * Pack's "section/key" and value pairs. RPC_Data applies them with saving off and keeps each
 * entry's first local value in s_local, and Game.Shutdown's RestoreLocal writes those values back.
 * While host values are in memory, the Save patch swaps local values in for the write, and a
 * server-side change schedules a re-send to known peers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ModCommon
{
    /// <summary>
    /// The configuration dialog's entry for one setting: names and
    /// descriptions, the host markers, and the locks that grey out settings
    /// the host decides for everyone.
    ///
    /// A client asks the host for its host-controlled settings when it joins,
    /// and the host answers with those values. The values sit on top of the
    /// local file while in the world, without overwriting it, so leaving the
    /// host's server puts every local setting back exactly as it was.
    /// </summary>
    internal sealed class MenuInfo
    {
        /// <summary>
        /// SectionKey and KeyPrefix build the Lang lookup keys. The Russian fields hold the text
        /// given to Bind, which Lang returns when the language is Russian or when no table has the
        /// key.
        /// </summary>
        internal string SectionKey;
        internal string KeyPrefix;
        internal string RussianName;
        internal string RussianSection;
        internal string RussianDescription;

        public string Name
        { get { return Lang.Setting(KeyPrefix + ".name", RussianName); } }

        public string Section
        { get { return Lang.Setting("cfg.section." + SectionKey, RussianSection); } }

        /// <summary>
        /// Recomputed on every read from the current language and the three flags. Bind reads it
        /// once for the ConfigDescription, so the text stored there is the one current at bind
        /// time.
        /// </summary>
        public string Description
        {
            get
            {
                return ConfigSync.Describe(KeyPrefix, RussianDescription,
                    HostControlled, NeedsRelog, NeedsRestart);
            }
        }

        /// <summary>
        /// Looks up a static field named MenuName on the plugin's own type through ModText;
        /// ModDescription does the same with MenuDescription.
        /// </summary>
        public string ModName
        { get { return ConfigSync.ModText("name", "MenuName"); } }

        public string ModDescription
        { get { return ConfigSync.ModText("description", "MenuDescription"); } }

        public int Order { get; set; }

        public bool HostControlled { get; set; }

        public bool NeedsRelog { get; set; }

        public bool NeedsRestart { get; set; }

        /// <summary>
        /// For synced entries this reads HostValuesActive on each call, so the lock turns on once
        /// host values arrive and off after RestoreLocal. For other entries it is always false.
        /// </summary>
        public Func<bool> LockedByHost { get; set; }
    }

    /// <summary>
    /// The host listens for setting changes and re-sends its host-controlled
    /// settings to the connected clients shortly after one.
    /// </summary>
    internal static class ConfigSync
    {
        /// <summary>
        /// Synced entries in bind order. Pack writes them in this order, but RPC_Data matches them
        /// by "section/key" rather than by position.
        /// </summary>
        private static readonly List<ConfigEntryBase> s_hostEntries
            = new List<ConfigEntryBase>();
        /// <summary>
        /// Russian section names. Bind copies the name when it runs, so Section must be called
        /// before the Bind calls for that section, or the raw key is shown.
        /// </summary>
        private static readonly Dictionary<string, string> s_sectionNames
            = new Dictionary<string, string>();
        /// <summary>
        /// On a client, each host-controlled entry's serialized local value, captured the first
        /// time a host value arrives for it. Later pushes in the same session leave it alone, so
        /// the original survives repeated updates. When non-empty, it also tells SwapToLocal that
        /// host values are live.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, string> s_local
            = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// On the host, the senders that asked for settings and so receive re-sends. SendSoon
        /// prunes departed peers, and RestoreLocal empties the set.
        /// </summary>
        private static readonly HashSet<long> s_peers = new HashSet<long>();
        /// <summary>
        /// Caches the reflected _typedValue field per closed entry type, so each type is looked up
        /// once.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> s_valueFields
            = new Dictionary<Type, FieldInfo>();

        private static BaseUnityPlugin s_plugin;
        private static ManualLogSource s_log;
        private static ConfigFile s_cfg;
        private static string s_version;
        private static string s_rpcRequest;
        private static string s_rpcData;
        /// <summary>
        /// Incremented once per Bind, so menu order follows bind order.
        /// </summary>
        private static int s_order;
        /// <summary>
        /// True from scheduling SendSoon until it wakes, so a burst of changes starts only one
        /// coroutine.
        /// </summary>
        private static bool s_sendQueued;
        /// <summary>
        /// The host values held during a save. It is non-null only between SwapToLocal and
        /// SwapBack, which also stops a second swap from overwriting it.
        /// </summary>
        private static List<KeyValuePair<ConfigEntryBase, object>> s_setAside;

        public static bool HostValuesActive { get; private set; }

        /// <summary>Sets the Russian name shown for a section key.</summary>
        public static void Section(string key, string name)
        {
            // A later call for the same key replaces the name.
            s_sectionNames[key] = name;
        }

        /// <summary>
        /// The host's settings were applied; the argument is the host's version.
        /// </summary>
        public static event Action<string> Received;

        public static void Init(BaseUnityPlugin plugin, string version)
        {
            s_plugin = plugin;
            s_log = BepInEx.Logging.Logger.CreateLogSource(plugin.Info.Metadata.Name + " sync");
            s_cfg = plugin.Config;
            s_version = version;

            // The RPC names carry the plugin GUID, so plugins with different GUIDs that share this
            // code register distinct RPCs.
            string prefix = plugin.Info.Metadata.GUID;
            s_rpcRequest = prefix + ".ConfigRequest";
            s_rpcData = prefix + ".ConfigData";

            // Fires for every entry in the file; OnSettingChanged filters it down to host entries.
            s_cfg.SettingChanged += OnSettingChanged;
        }

        /// <param name="section">
        /// The section key; the name shown for it is the one given to Section.
        /// </param>
        /// <param name="synced">
        /// When set, whatever the host uses for this setting is used no
        /// matter what it is set to here.
        /// </param>
        public static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            string name, string description, bool synced,
            AcceptableValueBase range = null,
            bool relog = false, bool restart = false)
        {
            // For example, section "combat" and key "speed" give the prefix "cfg.combat.speed", so
            // the name key is "cfg.combat.speed.name" and the description key is
            // "cfg.combat.speed.desc".
            MenuInfo info = new MenuInfo
            {
                SectionKey = section,
                KeyPrefix = "cfg." + section + "." + key,
                RussianName = name,
                RussianSection = s_sectionNames.TryGetValue(section, out string named)
                    ? named : section,
                RussianDescription = description,
                Order = s_order++,
                HostControlled = synced,
                NeedsRelog = relog,
                NeedsRestart = restart,
                LockedByHost = synced ? (Func<bool>)(() => HostValuesActive) : () => false
            };

            // The MenuInfo is passed as the description's tag, so the configuration dialog can
            // read the names, order and lock from it.
            ConfigEntry<T> entry = s_cfg.Bind(section, key, defaultValue,
                new ConfigDescription(info.Description, range, info));
            if (synced)
            {
                s_hostEntries.Add(entry);
            }

            return entry;
        }

        /// <summary>A setting's announcement: what it does, whether the host
        /// decides it, and when the change takes.</summary>
        internal static string Describe(string keyPrefix, string russian, bool host,
            bool relog, bool restart)
        {
            // The host marker comes before the timing note. Restart takes precedence over relog,
            // so at most one timing line is added.
            string description = Lang.Setting(keyPrefix + ".desc", russian);
            if (host)
            {
                description += "\n" + Lang.Text("common.host");
            }

            if (restart)
            {
                description += "\n" + Lang.Text("common.restart");
            }
            else if (relog)
            {
                description += "\n" + Lang.Text("common.relog");
            }

            return description;
        }

        internal static string ModText(string key, string constant)
        {
            // Reads the named static constant by reflection and passes it to Lang.Setting as the
            // Russian text. A field that is missing or not a string gives null, and a null result
            // from Lang falls back to the plugin name.
            FieldInfo field = s_plugin.GetType().GetField(constant,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return Lang.Setting("menu." + key,
                field != null ? field.GetValue(null) as string : null)
                ?? s_plugin.Info.Metadata.Name;
        }

        internal static void RegisterRpcs()
        {
            // Skipped when Init has not run or routed RPCs are not up yet; called after
            // Game.Start.
            if (s_cfg == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.Register<string>(s_rpcRequest, RPC_Request);
            ZRoutedRpc.instance.Register<ZPackage>(s_rpcData, RPC_Data);
        }

        /// <summary>A client asks for the host's host-controlled settings.</summary>
        internal static void RequestFromHost()
        {
            // Nothing is asked when no entry is synced or when this instance is the server, whose
            // own values are the host values.
            if (s_cfg == null || s_hostEntries.Count == 0 || !ZNet.instance
                || ZNet.instance.IsServer())
            {
                return;
            }

            // The only payload is the client's version, which the host compares and logs.
            ZRoutedRpc.instance.InvokeRoutedRPC(s_rpcRequest, s_version);
        }

        private static void RPC_Request(long sender, string clientVersion)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                return;
            }

            // A mismatch is only logged; the values are still sent.
            if (clientVersion != s_version)
            {
                s_log.LogWarning("Client " + sender + " runs version " + clientVersion
                    + ", this host runs " + s_version);
            }

            // Recording the sender makes it a target for later re-sends from SendSoon.
            s_peers.Add(sender);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, s_rpcData, Pack());
        }

        private static ZPackage Pack()
        {
            // The layout is version, count, then count pairs of "section/key" and serialized
            // value. RPC_Data must read in the same order.
            ZPackage package = new ZPackage();
            package.Write(s_version);
            package.Write(s_hostEntries.Count);
            foreach (ConfigEntryBase entry in s_hostEntries)
            {
                package.Write(entry.Definition.Section + "/" + entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }

            return package;
        }

        private static void RPC_Data(long sender, ZPackage package)
        {
            if (!ZNet.instance || ZNet.instance.IsServer())
            {
                return;
            }

            string hostVersion = package.ReadString();
            Dictionary<string, ConfigEntryBase> entries
                = new Dictionary<string, ConfigEntryBase>();
            // Matching by "section/key" skips host entries this client does not bind, and order
            // differences do not matter.
            foreach (ConfigEntryBase entry in s_hostEntries)
            {
                entries[entry.Definition.Section + "/" + entry.Definition.Key] = entry;
            }

            // Never write the host's values to the local file.
            bool save = s_cfg.SaveOnConfigSet;
            // Turning SaveOnConfigSet off keeps each set from writing the file. The finally block
            // restores it even if reading the package throws.
            s_cfg.SaveOnConfigSet = false;
            // Set before the loop, so the locks show even when no entry in the package matches.
            HostValuesActive = true;
            try
            {
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string key = package.ReadString();
                    string value = package.ReadString();
                    if (!entries.TryGetValue(key, out ConfigEntryBase entry))
                    {
                        continue;
                    }

                    // Only the first capture counts; a second package must not record a host value
                    // as the local one.
                    if (!s_local.ContainsKey(entry))
                    {
                        s_local[entry] = entry.GetSerializedValue();
                    }

                    if (entry.GetSerializedValue() != value)
                    {
                        // A value the local entry cannot take is logged and the current value
                        // kept, and the rest of the package still applies.
                        try { entry.SetSerializedValue(value); }
                        catch (Exception e)
                        {
                            s_log.LogWarning("Host value '" + value + "' for " + key
                                + " rejected: " + e.Message);
                        }
                    }
                }
            }
            finally
            {
                s_cfg.SaveOnConfigSet = save;
            }

            s_log.LogInfo("Using the host's settings (host runs version " + hostVersion + ")");
            try
            {
                // Subscriber exceptions are caught and logged, so they do not escape the RPC
                // handler.
                Received?.Invoke(hostVersion);
            }
            catch (Exception e)
            {
                s_log.LogError(e);
            }
        }

        /// <summary>Puts the local settings back when leaving a world.</summary>
        internal static void RestoreLocal()
        {
            // Peers are cleared on every shutdown, on the host and on clients alike.
            s_peers.Clear();
            if (!HostValuesActive)
            {
                return;
            }

            HostValuesActive = false;
            bool save = s_cfg.SaveOnConfigSet;
            // Saving stays off while the old values go back, as in RPC_Data.
            s_cfg.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, string> pair in s_local)
                {
                    if (pair.Key.GetSerializedValue() != pair.Value)
                    {
                        pair.Key.SetSerializedValue(pair.Value);
                    }
                }
            }
            finally
            {
                s_cfg.SaveOnConfigSet = save;
            }

            // Emptying s_local lets the next session capture fresh local values.
            s_local.Clear();
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Acts only on the server, with at least one requester, for a host-controlled entry,
            // and with no send already pending.
            if (s_sendQueued || s_peers.Count == 0 || !ZNet.instance
                || !ZNet.instance.IsServer() || !s_hostEntries.Contains(e.ChangedSetting))
            {
                return;
            }

            s_sendQueued = true;
            s_plugin.StartCoroutine(SendSoon());
        }

        private static IEnumerator SendSoon()
        {
            // Real-time wait, so time scaling does not stretch it. Pack runs after the wait, so
            // every change made within the 0.3 s goes out in one send.
            yield return new WaitForSecondsRealtime(0.3f);
            // Cleared before the checks, so a later change can queue again even if this send is
            // dropped.
            s_sendQueued = false;

            if (!ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                yield break;
            }

            s_peers.RemoveWhere(uid => ZNet.instance.GetPeer(uid) == null);
            foreach (long uid in s_peers)
            {
                // Pack runs once per peer, so each peer gets its own package.
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, s_rpcData, Pack());
            }
        }

        /// <summary>
        /// Writes the entry's private backing field directly, which skips the Value setter and
        /// whatever it triggers during a save swap.
        /// </summary>
        private static void SetRaw(ConfigEntryBase e, object value)
        {
            Type type = e.GetType();
            if (!s_valueFields.TryGetValue(type, out FieldInfo field))
            {
                s_valueFields[type] = field = type.GetField("_typedValue",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }

            field.SetValue(e, value);
        }

        /// <summary>
        /// Lets the file be saved with the local values on disk and the host's
        /// in memory (which is where the menu and the game read them).
        /// </summary>
        internal static void SwapToLocal(ConfigFile file)
        {
            // Acts only on this plugin's file, only when host values were captured, and only once
            // until SwapBack.
            if (file != s_cfg || s_local.Count == 0 || s_setAside != null)
            {
                return;
            }

            s_setAside = new List<KeyValuePair<ConfigEntryBase, object>>();
            foreach (KeyValuePair<ConfigEntryBase, string> pair in s_local)
            {
                // BoxedValue is the host value now in memory; it is set aside so it can be put
                // back.
                s_setAside.Add(new KeyValuePair<ConfigEntryBase, object>(
                    pair.Key, pair.Key.BoxedValue));
                // The saved local string is turned back into the entry's type before being written
                // raw.
                SetRaw(pair.Key, TomlTypeConverter.ConvertToValue(pair.Value,
                    pair.Key.SettingType));
            }
        }

        internal static void SwapBack(ConfigFile file)
        {
            if (file != s_cfg || s_setAside == null)
            {
                return;
            }

            foreach (KeyValuePair<ConfigEntryBase, object> pair in s_setAside)
            {
                SetRaw(pair.Key, pair.Value);
            }

            s_setAside = null;
        }
    }

    /// <summary>
    /// Registers the RPCs each time Game.Start has run.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ConfigSync_GameStart
    {
        private static void Postfix()
        {
            ConfigSync.RegisterRpcs();
        }
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    internal static class ConfigSync_GameShutdown
    {
        private static void Postfix()
        {
            ConfigSync.RestoreLocal();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class ConfigSync_PlayerSpawned
    {
        private static void Postfix(Player __instance)
        {
            // Other players' spawns are ignored; only the local player's spawn sends the request.
            if (__instance == Player.m_localPlayer)
            {
                ConfigSync.RequestFromHost();
            }
        }
    }

    /// <summary>
    /// The Prefix and Finalizer bracket ConfigFile.Save. The Finalizer also runs when Save throws
    /// and returns the same exception, so host values come back and the error still propagates.
    /// </summary>
    [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Save))]
    internal static class ConfigSync_Save
    {
        private static void Prefix(ConfigFile __instance)
        {
            ConfigSync.SwapToLocal(__instance);
        }

        private static Exception Finalizer(ConfigFile __instance, Exception __exception)
        {
            ConfigSync.SwapBack(__instance);
            return __exception;
        }
    }
}

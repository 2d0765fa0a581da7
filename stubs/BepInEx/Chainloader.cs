// Stand-in for the loader's plug-in registry (BepInEx.Bootstrap.Chainloader).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    // The loader's part, for the host: adds the plug-in as a component of a holder kept across
    // scenes (Awake runs at once) and registers it under its GUID.
    public static BaseUnityPlugin Load(Type pluginType, GameObject holder)
    {
        BepInPlugin metadata = BaseUnityPlugin.MetadataOf(pluginType);
        if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded))
        {
            return loaded.Instance;
        }

        UnityEngine.Object.DontDestroyOnLoad(holder);
        var plugin = (BaseUnityPlugin)holder.AddComponent(pluginType);
        PluginInfos[metadata.GUID] = plugin.Info;
        return plugin;
    }
}

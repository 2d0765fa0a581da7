// Stand-in for the loader's plug-in base: BaseUnityPlugin, the BepInPlugin attribute, PluginInfo and Paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
}

public static class Paths
{
    private static string s_configPath;

    // Settable by the host (--config DIR); until then a "config" folder under the working directory.
    public static string ConfigPath
    {
        get => s_configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "config");
        set => s_configPath = value;
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    private PluginInfo m_info;
    private ManualLogSource m_logger;
    private ConfigFile m_config;

    // Built on first use rather than in a constructor, so they are ready inside Awake however the
    // engine creates the component.
    public PluginInfo Info => m_info ??= new PluginInfo
    {
        Metadata = MetadataOf(GetType()),
        Instance = this,
    };

    protected ManualLogSource Logger => m_logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);

    public ConfigFile Config => m_config ??= new ConfigFile(
        Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);

    internal static BepInPlugin MetadataOf(Type pluginType)
    {
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
        return metadata ?? throw new ArgumentException(pluginType + " has no [BepInPlugin] attribute");
    }
}

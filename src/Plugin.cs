/*
 * Mod entry point: on load it stores the logger, starts config sync with the host, binds local
 * config, applies every Harmony patch in the assembly and adds translation tokens. Update ticks
 * the mod's input guard, menus, map pins, pass-through and formation each frame, and OnGUI draws
 * the two menus.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ModCommon;
using UnityEngine;

namespace Mivovia;

[BepInPlugin(Guid, "Mivovia", Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "renrivel.valheim.mivovia";
    public const string Version = "1.11.1";
    public const string MenuName = "Хускарлы";
    public const string MenuDescription = "Помощники-викинги: призыв рогом, отряд, работа и бой. Неофициальный мод.";

    /// <summary>
    /// Set first in Awake, before any other code can log.
    /// </summary>
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;

        ConfigSync.Init(this, Version);
        ConfigSync.Received += OnHostSettings;

        Cfg.Bind(Config);
        Cfg.Changed += OnConfigChanged;

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Lang.AddTokens();

        Log.LogInfo("Mivovia " + Version + " loaded");
    }

    private static void OnHostSettings(string hostVersion)
    {
        // Warn when the host runs a different version of the mod.
        if (hostVersion != Version && Player.m_localPlayer)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$mivovia_version_mismatch", hostVersion, Version));
        }
    }

    private static void OnConfigChanged()
    {
        Targets.OnConfigChanged();
        MivoviaNpc.OnConfigChanged();
        // Config changes refresh targets and helpers, and rebuild the horn recipe if an ObjectDB
        // exists.
        if (ObjectDB.instance) Prefabs.UpdateRecipe(ObjectDB.instance);
    }

    private void Update()
    {
        InputGuard.Tick();
        CommandMenu.Update();
        CommandWheel.Update();
        MapPins.Update();
        PassThrough.Tick();
        Formation.Tick();
    }

    private void OnGUI()
    {
        CommandMenu.OnGUI();
        CommandWheel.OnGUI();
    }
}

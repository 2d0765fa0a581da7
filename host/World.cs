// The loader's and the game's part: plug-ins load once per process, then worlds start and are left in the same process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host;

public static class World
{
    // The small world: land with ground up to the shore, sea beside it.
    public const float Shore = 100f, LandHeight = 32f, SeaBed = 24f;

    private static bool s_loaded;

    // The seed the current world started with: the same seed gives the same player id, so a reloaded world knows its player.
    public static int Seed { get; private set; }

    public static float GroundAt(float x, float z) => x < Shore ? LandHeight : SeaBed;

    // As the loader does: every plug-in is a component on its own kept object, awake before any world.
    public static void LoadPlugins(string configDir, ICollection<string> with)
    {
        if (s_loaded) return;
        s_loaded = true;
        if (configDir != null) Paths.ConfigPath = configDir;
        Load(typeof(Mivovia.Plugin));
        if (with.Contains("artisan")) Load(Mod("ArtisanMastery", "Artisan_Mastery.ArtisanPlugin"));
        if (with.Contains("shanties")) Load(Mod("Shanties", "Shanties.ShantiesPlugin"));
    }

    // A mod's assembly is loaded only when asked for, from the host's own folder, as a loader finds it among its plug-ins:
    // without it, nothing of it is there for the plug-in to find by name.
    private static Type Mod(string assembly, string plugin) =>
        Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location), assembly + ".dll")).GetType(plugin, true);

    private static void Load(Type plugin) => Chainloader.Load(plugin, new GameObject(plugin.Name));

    // A fresh world: the network, the prefab scene and item database awake with the game's content, the screens, then
    // Game.Start and the local player spawned on the land; a saved world's objects come back around the player. With a port
    // it takes joining processes on loopback (listen) or joins the world another process hosts there (connect), under a uid
    // of its own process id, which no other running process has.
    public static Player Start(int seed, byte[] saved = null, int listen = 0, int connect = 0)
    {
        Seed = seed;
        UnityEngine.Random.InitState(seed);
        Physics.GroundHeight = GroundAt;
        Content.Build();
        ZNet.s_requestedUID = connect > 0 ? Environment.ProcessId : 0;
        Awake<ZNet>(n =>
        {
            n.m_listenPort = listen;
            n.m_connectPort = connect;
        });
        if (connect > 0 && ZNet.instance.GetPeers().Count == 0) throw new InvalidOperationException("no world to join on port " + connect);
        Awake<ZNetScene>(s => s.m_prefabs.AddRange(Content.Prefabs));
        Awake<ObjectDB>(db =>
        {
            db.m_items.AddRange(Content.Items);
            db.m_recipes.AddRange(Content.Recipes);
        });
        Hud.CreateScreens();
        var main = new GameObject("_GameMain", typeof(ZoneSystem), typeof(EnvMan));
        Game game = main.AddComponent<Game>();
        Engine.Step();
        game.SpawnPlayer(new Vector3(0f, LandHeight, 0f));
        if (saved != null)
            foreach (ZDO zdo in ZDOMan.instance.Load(new ZPackage(saved))) ZNetScene.instance.CreateObject(zdo);
        Engine.Step();
        return Player.m_localPlayer;
    }

    // Components whose Awake reads lists filled in beforehand wake only when their object is switched on.
    private static void Awake<T>(Action<T> fill) where T : Component
    {
        var go = new GameObject("_" + typeof(T).Name);
        go.SetActive(false);
        fill(go.AddComponent<T>());
        go.SetActive(true);
    }

    // Gives back the world's save (its persistent objects), as the game writes it on the way out.
    public static byte[] Leave()
    {
        if (!Game.instance) return null;
        var save = new ZPackage();
        ZDOMan.instance.Save(save);
        Game.instance.Shutdown();
        return save.GetArray();
    }
}

/*
 * Builds the mod's three prefabs (helper, grave and horn) by cloning game prefabs under a hidden
 * root that survives scene loads, then registers them in ZNetScene and ObjectDB so the game can
 * find them by name hash. Building is lazy: each prefab is made on the first registration that
 * finds its source and reused after that, while every later call only re-registers. The horn's
 * recipe is one ScriptableObject shared across ObjectDBs and refilled from config each time
 * UpdateRecipe runs.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ModCommon;
using UnityEngine;
using static ItemDrop.ItemData;

namespace Mivovia;

internal static class Prefabs
{
    public const string HelperName = "Mivovia_Helper";
    public const string GraveName = "Mivovia_Grave";
    public const string HornName = "Mivovia_Horn";
    public const string HornToken = "$item_mivovia_horn";

    public static readonly int HelperHash = HelperName.GetStableHashCode();
    public static readonly int GraveHash = GraveName.GetStableHashCode();

    private static readonly FieldInfo s_namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    private static readonly FieldInfo s_itemByHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash");

    public static GameObject Helper;
    public static GameObject Grave;
    public static GameObject Horn;

    /// <summary>
    /// The root is inactive, so clones under it stay inactive and don't wake in the world;
    /// DontDestroyOnLoad keeps them across scene changes.
    /// </summary>
    private static Transform Root
    {
        get
        {
            if (!s_root)
            {
                s_root = new GameObject("MivoviaPrefabs");

                Object.DontDestroyOnLoad(s_root);
                s_root.SetActive(false);
            }

            return s_root.transform;
        }
    }

    private static GameObject s_root;
    private static Recipe s_recipe;

    /// <summary>
    /// The clone is renamed so its name's stable hash matches the hash constants above.
    /// </summary>
    private static GameObject Clone(GameObject source, string name)
    {
        GameObject go = Object.Instantiate(source, Root, false);
        go.name = name;

        return go;
    }

    public static void RegisterInScene(ZNetScene scene)
    {
        try
        {
            // Each prefab is built only if missing; the horn's builder returns null when its
            // source is absent.
            if (!Helper) Helper = BuildHelper(scene.GetPrefab("Player"));
            if (!Grave) Grave = BuildGrave(scene.GetPrefab("Player_tombstone"));
            if (!Horn) Horn = BuildHorn(scene.GetPrefab("HardAntler"));

            // Adds each prefab to the scene's list once and to the private name-hash lookup, where
            // the indexer overwrites any earlier entry.
            var named = (Dictionary<int, GameObject>)s_namedPrefabs.GetValue(scene);
            foreach (GameObject go in new[] { Helper, Grave, Horn })
            {
                if (!go) continue;

                if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
                named[go.name.GetStableHashCode()] = go;
            }
        }
        catch (System.Exception e)
        {
            // A failure is logged and the scene carries on without the missing prefabs.
            Plugin.Log.LogError("Failed to build prefabs: " + e);
        }
    }

    public static void RegisterInObjectDB(ObjectDB db)
    {
        if (db.m_items.Count == 0) return;    // copy target; the real one follows

        try
        {
            // The horn may be built here first if the item database wakes before the scene.
            if (!Horn) Horn = BuildHorn(db.GetItemPrefab("HardAntler"));
            if (!Horn) return;

            // The horn is added to the item list and the private hash lookup only once per
            // database.
            if (!db.m_items.Contains(Horn))
            {
                db.m_items.Add(Horn);
                var dict = (Dictionary<int, GameObject>)s_itemByHash.GetValue(db);
                dict[Horn.name.GetStableHashCode()] = Horn;
            }

            // The recipe is refreshed on every registration.
            UpdateRecipe(db);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Failed to register horn: " + e);
        }
    }

    public static void UpdateRecipe(ObjectDB db)
    {
        if (!db || !Horn) return;

        // Created once and reused for every database.
        if (!s_recipe)
        {
            s_recipe = ScriptableObject.CreateInstance<Recipe>();
            s_recipe.name = "Recipe_Mivovia_Horn";
            s_recipe.m_item = Horn.GetComponent<ItemDrop>();
            s_recipe.m_amount = 1;
            s_recipe.m_enabled = true;
        }

        if (!db.m_recipes.Contains(s_recipe)) db.m_recipes.Add(s_recipe);

        // The station is reset, then taken from the first recipe whose station prefab name matches
        // the config; an empty name or no match leaves it null.
        s_recipe.m_craftingStation = null;
        string stationName = Cfg.HornStation;
        if (!string.IsNullOrEmpty(stationName))
        {
            foreach (Recipe r in db.m_recipes)
            {
                if (!r || !r.m_craftingStation) continue;
                if (Utils.GetPrefabName(r.m_craftingStation.gameObject) != stationName) continue;

                s_recipe.m_craftingStation = r.m_craftingStation;
                break;
            }
        }

        var reqs = new List<Piece.Requirement>();
        // Each parsed name and amount becomes a requirement; unknown item names are warned about
        // and skipped, so the recipe can end up with fewer entries.
        foreach (KeyValuePair<string, int> kv in Cfg.ParseItems(Cfg.HornRecipe))
        {
            GameObject go = db.GetItemPrefab(kv.Key);
            if (!go)
            {
                Plugin.Log.LogWarning("Horn recipe: unknown item " + kv.Key);
                continue;
            }

            reqs.Add(new Piece.Requirement { m_resItem = go.GetComponent<ItemDrop>(), m_amount = kv.Value, m_recover = true });
        }

        // The requirement list is replaced whole each time.
        s_recipe.m_resources = reqs.ToArray();
    }

    // The helper is a copy of the player prefab with its Player, controller, talker and
    // skills removed, and the helper's own components added.
    private static GameObject BuildHelper(GameObject playerPrefab)
    {
        GameObject go = Clone(playerPrefab, HelperName);

        var player = go.GetComponent<Player>();
        var npc = go.AddComponent<MivoviaNpc>();

        // Copy the Character and Humanoid fields over before the Player component is destroyed.
        CopyFields(typeof(Character), player, npc);
        CopyFields(typeof(Humanoid), player, npc);
        // These are destroyed only after the fields are copied, since the copy reads from the
        // Player component.
        Object.DestroyImmediate(go.GetComponent<PlayerController>());
        Object.DestroyImmediate(go.GetComponent<Talker>());
        Object.DestroyImmediate(player);
        Object.DestroyImmediate(go.GetComponent<Skills>());

        npc.m_name = "$mivovia_npc";
        npc.m_faction = Character.Faction.Players;
        // Health and regeneration time are read from config once, when the prefab is built.
        npc.m_health = Cfg.MaxHealth;
        npc.m_regenAllHPTime = Cfg.RegenSeconds;
        // Empty arrays give the helper no default or random gear.
        npc.m_defaultItems = System.Array.Empty<GameObject>();
        npc.m_randomWeapon = System.Array.Empty<GameObject>();
        npc.m_randomArmor = System.Array.Empty<GameObject>();
        npc.m_randomShield = System.Array.Empty<GameObject>();
        npc.m_randomSets = System.Array.Empty<Humanoid.ItemSet>();
        npc.m_randomItems = System.Array.Empty<Humanoid.RandomItem>();

        var view = go.GetComponent<ZNetView>();
        // Persistent, so the helper's network object is saved with the world.
        view.m_persistent = true;

        var sync = go.GetComponent<ZSyncTransform>();
        if (sync) sync.m_characterParentSync = true;

        var vis = go.GetComponent<VisEquipment>();
        // The visual equipment no longer points at a Player component.
        vis.m_playerComponent = null;

        var ai = go.AddComponent<MivoviaAI>();
        ai.m_viewRange = 30f;
        ai.m_viewAngle = 120f;
        ai.m_hearRange = 15f;
        ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
        ai.m_randomMoveRange = 4f;
        ai.m_avoidWater = false;
        ai.m_avoidFire = false;
        ai.m_afraidOfFire = false;

        // The bag is a child container whose root override is the helper's network view, which
        // Container_Load and HelperBagOpen rely on to recognise it.
        var bag = new GameObject("Backpack");
        bag.transform.SetParent(go.transform, false);
        var container = bag.AddComponent<Container>();
        container.m_name = "$mivovia_bag";
        container.m_width = Cfg.BagWidth;
        container.m_height = Cfg.BagHeight;
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = false;
        container.m_rootObjectOverride = view;

        return go;
    }

    // A marker left where a helper fell, built from the player's tombstone.
    private static GameObject BuildGrave(GameObject tombstone)
    {
        GameObject go = Clone(tombstone, GraveName);

        // The tombstone and its container are removed, and the grave gets its own MivoviaGrave
        // component.
        Object.DestroyImmediate(go.GetComponent<TombStone>());
        Object.DestroyImmediate(go.GetComponent<Container>());

        go.GetComponent<ZNetView>().m_persistent = true;
        go.AddComponent<MivoviaGrave>();

        return go;
    }

    // The horn is a copy of the antler item, made a stackable item with a tinted icon.
    private static GameObject BuildHorn(GameObject antler)
    {
        // A missing source gives null, which callers check.
        if (!antler) return null;

        GameObject go = Clone(antler, HornName);

        var drop = go.GetComponent<ItemDrop>();
        SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = HornToken;
        shared.m_description = "$item_mivovia_horn_desc";
        shared.m_itemType = ItemType.Misc;
        shared.m_maxStackSize = 5;
        shared.m_weight = 1f;
        shared.m_value = 0;
        shared.m_teleportable = true;
        shared.m_questItem = false;

        // The icon is tinted only if the item has one.
        if (shared.m_icons is { Length: > 0 })
        {
            shared.m_icons = new[] { Icons.Tint(shared.m_icons[0], new Color(1f, 0.72f, 0.32f)) };
        }

        // The drop prefab points at the clone itself, so a dropped horn spawns as a horn.
        drop.m_itemData.m_dropPrefab = go;

        return go;
    }

    /// <summary>
    /// Copies every instance field declared directly on the given type, public or private;
    /// inherited fields are left out, so callers pass each type in the chain separately, and any
    /// field that fails to copy is logged at debug level and skipped.
    /// </summary>
    private static void CopyFields(System.Type type, object from, object to)
    {
        foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                                                   BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (field.IsLiteral) continue;

            try
            {
                field.SetValue(to, field.GetValue(from));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("copy " + field.Name + ": " + e.Message);
            }
        }
    }
}

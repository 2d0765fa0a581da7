// Stand-in for the game's content (its prefabs, items and recipes), built in code the plainest way.
using System.Collections.Generic;
using UnityEngine;
using static ItemDrop.ItemData;
using Object = UnityEngine.Object;

// Host-facing: Build() once per process before ZNetScene and ObjectDB wake, then copy Prefabs into
// ZNetScene.m_prefabs, Items into ObjectDB.m_items and Recipes into ObjectDB.m_recipes.
public static class Content
{
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    private static GameObject s_root;
    private static Texture2D s_blank;
    private static CraftingStation s_workbench;

    // Every networked prefab (items included), the item prefabs, and the recipes.
    public static IReadOnlyList<GameObject> Prefabs => s_prefabs;
    public static IReadOnlyList<GameObject> Items => s_items;
    public static IReadOnlyList<Recipe> Recipes => s_recipes;

    // The prefabs live under one inactive root kept across worlds, so they never wake.
    public static void Build()
    {
        if (s_root) return;
        s_root = new GameObject("GameContent");
        Object.DontDestroyOnLoad(s_root);
        s_root.SetActive(false);
        s_blank = new Texture2D(1, 1);

        BuildItems();
        BuildCharacters();
        BuildWorld();
        BuildPieces();
    }

    // ---- items ----

    private static GameObject s_wood, s_fineWood, s_stone, s_copperOre, s_leather, s_deerHide, s_trophyDeer, s_trophyBoar, s_meat, s_coins,
        s_raspberry, s_blueberries, s_mushroom, s_bones, s_arrow, s_cryptKey, s_claws, s_trollFists, s_skeletonSword, s_unarmed;

    private static void BuildItems()
    {
        s_wood = Item("Wood", "Wood", ItemType.Material, 50, 2f);
        s_fineWood = Item("FineWood", "Fine wood", ItemType.Material, 50, 2f);
        s_stone = Item("Stone", "Stone", ItemType.Material, 50, 2f);
        s_copperOre = Item("CopperOre", "Copper ore", ItemType.Material, 30, 10f);
        s_leather = Item("LeatherScraps", "Leather scraps", ItemType.Material, 50, 0.5f);
        s_deerHide = Item("DeerHide", "Deer hide", ItemType.Material, 50, 1f);
        Item("HardAntler", "Hard antler", ItemType.Material, 50, 1f);
        s_trophyDeer = Item("TrophyDeer", "Deer trophy", ItemType.Trophy, 20, 2f, 5);
        s_trophyBoar = Item("TrophyBoar", "Boar trophy", ItemType.Trophy, 20, 2f, 5);
        s_meat = Item("RawMeat", "Raw meat", ItemType.Material, 20, 1f);
        s_bones = Item("BoneFragments", "Bone fragments", ItemType.Material, 50, 0.5f);
        Item("SurtlingCore", "Surtling core", ItemType.Material, 50, 1f, 10);
        s_coins = Item("Coins", "Coins", ItemType.Material, 999, 0f, 1);
        s_cryptKey = Item("CryptKey", "Crypt key", ItemType.Misc, 1, 0.1f);
        s_raspberry = Item("Raspberry", "Raspberries", ItemType.Consumable, 50, 0.1f);
        s_blueberries = Item("Blueberries", "Blueberries", ItemType.Consumable, 50, 0.1f);
        s_mushroom = Item("Mushroom", "Mushroom", ItemType.Consumable, 50, 0.1f);

        foreach (string style in new[] { "HairNone", "Hair1", "Hair2", "Hair3", "BeardNone", "Beard1", "Beard2", "Beard3" })
            Item(style, style, ItemType.Customization, 1, 0f);

        // Tools and weapons: tool tiers decide which trees and rocks they can work.
        Weapon("AxeStone", "Stone axe", ItemType.OneHandedWeapon, Skills.SkillType.Axes, 2f, new HitData.DamageTypes { m_slash = 10f, m_chop = 20f });
        Weapon("AxeBronze", "Bronze axe", ItemType.OneHandedWeapon, Skills.SkillType.Axes, 2f, new HitData.DamageTypes { m_slash = 20f, m_chop = 40f }, 2);
        // A pickaxe that strikes bare ground digs a hole there.
        GameObject dig = Prefab("TerrainDig", "Default");
        Shared(Weapon("PickaxeAntler", "Antler pickaxe", ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, 2f, new HitData.DamageTypes { m_pierce = 10f, m_pickaxe = 20f }, 1)).m_attack.m_spawnOnHitTerrain = dig;
        Shared(Weapon("PickaxeIron", "Iron pickaxe", ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, 2f, new HitData.DamageTypes { m_pierce = 20f, m_pickaxe = 40f }, 3)).m_attack.m_spawnOnHitTerrain = dig;
        Weapon("SwordIron", "Iron sword", ItemType.OneHandedWeapon, Skills.SkillType.Swords, 2.2f, new HitData.DamageTypes { m_slash = 55f }, 2);
        Weapon("Club", "Club", ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 2f, new HitData.DamageTypes { m_blunt = 12f });

        GameObject shield = Item("ShieldWood", "Wood shield", ItemType.Shield, 1, 4f);
        SharedData shieldData = Shared(shield);
        shieldData.m_skillType = Skills.SkillType.Blocking;
        shieldData.m_blockPower = 10f;
        shieldData.m_blockPowerPerLevel = 5f;
        shieldData.m_useDurability = true;

        s_arrow = Ammo("ArrowWood", "Wood arrow", "$ammo_arrows", 22f, Projectile("arrow_projectile", 5f));
        Attack bowAttack = Ranged("Bow", "Crude bow", ItemType.Bow, Skills.SkillType.Bows, "$ammo_arrows", 22f, 50f, 1, 0f).m_attack;
        bowAttack.m_bowDraw = true;
        bowAttack.m_drawDurationMin = 1.2f;
        bowAttack.m_drawAnimationState = "bow_aim";
        Shared(Ammo("ArrowFire", "Fire arrow", "$ammo_arrows", 11f, Shared(s_arrow).m_attack.m_attackProjectile)).m_damages.m_fire = 22f;

        Ammo("BoltBone", "Bone bolt", "$ammo_bolts", 32f, Projectile("bolt_projectile", 2f));
        Attack crossbow = Ranged("Crossbow", "Crossbow", ItemType.TwoHandedWeapon, Skills.SkillType.Crossbows, "$ammo_bolts", 40f, 80f, 1, 0f).m_attack;
        crossbow.m_requiresReload = true;
        crossbow.m_reloadTime = 3f;
        crossbow.m_reloadAnimation = "reload_crossbow";
        // The model in hand shows a bolt on the string while loaded.
        GameObject model = Child(Find("Crossbow"), "attach", Vector3.zero);
        WeaponLoadState load = model.AddComponent<WeaponLoadState>();
        load.m_loaded = Child(model, "loaded", Vector3.zero);
        load.m_unloaded = Child(model, "unloaded", Vector3.zero);

        // A gun fires a fan of shot, or one slug (which the loaded barrels tell, Gunsmith-style).
        Ammo("BlunderbussShot", "Blunderbuss shot", "$ammo_blunderbuss", 12f, Projectile("shot_projectile", 9.81f));
        Ammo("BlunderbussSlug", "Blunderbuss slug", "$ammo_blunderbuss", 45f, Projectile("slug_projectile", 9.81f));
        Attack gun = Ranged("Blunderbuss", "Blunderbuss", ItemType.TwoHandedWeapon, Skills.SkillType.Crossbows, "$ammo_blunderbuss", 10f, 90f, 6, 6f).m_attack;
        gun.m_requiresReload = true;
        gun.m_reloadTime = 4f;
        gun.m_reloadAnimation = "reload_blunderbuss";

        Armor("HelmetLeather", "Leather helmet", ItemType.Helmet, 2f);
        Armor("ArmorLeatherChest", "Leather tunic", ItemType.Chest, 2f);
        Armor("ArmorLeatherLegs", "Leather pants", ItemType.Legs, 2f);
        Armor("CapeDeerHide", "Deer hide cape", ItemType.Shoulder, 1f);

        // Ship's guns take these by prefab name; the projectile is what a cannon fires.
        Projectile("Cannonball_projectile", 9.81f);
        Cannonball("CannonballStone_DO", "Stone cannonball", 80f);
        Cannonball("CannonballIron_DO", "Iron cannonball", 120f);

        // What creatures and bare hands hit with: never in the item database, so never looted or crafted.
        s_unarmed = Weapon("PlayerUnarmed", "Fists", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 1.5f, new HitData.DamageTypes { m_blunt = 6f }, 0, false);
        s_claws = Weapon("Greydwarf_attack", "Claws", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 1.8f, new HitData.DamageTypes { m_slash = 10f }, 0, false);
        s_trollFists = Weapon("Troll_attack", "Fists", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 3f, new HitData.DamageTypes { m_blunt = 60f, m_chop = 20f }, 2, false);
        s_skeletonSword = Weapon("Skeleton_sword", "Rusty sword", ItemType.OneHandedWeapon, Skills.SkillType.Swords, 2f, new HitData.DamageTypes { m_slash = 14f }, 0, false);
    }

    private static GameObject Item(string name, string english, ItemType type, int stack, float weight, int value = 0, bool inDatabase = true)
    {
        GameObject go = Prefab(name, "item");
        go.AddComponent<Rigidbody>();
        // Every item drops as the same 0.3 m box, where the game's items carry their own models
        // and colliders.
        Box(go, new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        SharedData s = drop.m_itemData.m_shared;
        s.m_name = Word("item_" + name.ToLowerInvariant(), english);
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_value = value;
        // Icons are art: a blank sprite per item stands in.
        Sprite icon = Sprite.Create(s_blank, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        s.m_icons = new[] { icon };
        if (inDatabase) s_items.Add(go);
        return go;
    }

    private static SharedData Shared(GameObject item) => item.GetComponent<ItemDrop>().m_itemData.m_shared;

    private static GameObject Weapon(string name, string english, ItemType type, Skills.SkillType skill, float range,
        HitData.DamageTypes damage, int toolTier = 0, bool inDatabase = true)
    {
        GameObject go = Item(name, english, type, 1, 2f, 10, inDatabase);
        SharedData s = Shared(go);
        s.m_skillType = skill;
        s.m_damages = damage;
        s.m_damagesPerLevel = damage;
        s.m_damagesPerLevel.Modify(0.25f);
        s.m_toolTier = toolTier;
        // Creatures' and bare hands' weapons never wear out.
        s.m_useDurability = inDatabase;
        s.m_maxQuality = 4;
        s.m_attack.m_attackRange = range;
        s.m_attack.m_attackAnimation = "swing_" + skill.ToString().ToLowerInvariant();
        go.GetComponent<ItemDrop>().m_itemData.m_durability = s.m_maxDurability;
        return go;
    }

    private static SharedData Ranged(string name, string english, ItemType type, Skills.SkillType skill, string ammoType,
        float pierce, float velocity, int projectiles, float spread)
    {
        SharedData s = Shared(Weapon(name, english, type, skill, 1.5f, new HitData.DamageTypes { m_pierce = pierce }));
        s.m_ammoType = ammoType;
        s.m_attack.m_attackType = Attack.AttackType.Projectile;
        s.m_attack.m_projectileVel = velocity;
        s.m_attack.m_projectiles = projectiles;
        s.m_attack.m_projectileAccuracy = spread;
        return s;
    }

    // Ammo adds its damage to the weapon's and brings the projectile; the weapon gives the speed.
    private static GameObject Ammo(string name, string english, string ammoType, float pierce, GameObject projectile)
    {
        GameObject go = Item(name, english, ItemType.Ammo, 100, 0.1f);
        SharedData s = Shared(go);
        s.m_ammoType = ammoType;
        s.m_damages = new HitData.DamageTypes { m_pierce = pierce };
        s.m_attack.m_attackType = Attack.AttackType.Projectile;
        s.m_attack.m_attackProjectile = projectile;
        s.m_attack.m_projectileVel = 0f;
        s.m_attack.m_projectileVelMin = 0f;
        return go;
    }

    private static GameObject Projectile(string name, float gravity)
    {
        GameObject go = Prefab(name, "Default");
        go.AddComponent<Projectile>().m_gravity = gravity;
        return go;
    }

    private static void Armor(string name, string english, ItemType type, float armor)
    {
        SharedData s = Shared(Item(name, english, type, 1, 3f, 10));
        s.m_armor = armor;
        s.m_armorPerLevel = 2f;
        s.m_useDurability = true;
        s.m_maxQuality = 4;
    }

    private static void Cannonball(string name, string english, float blunt)
    {
        SharedData s = Shared(Item(name, english, ItemType.AmmoNonEquipable, 20, 5f));
        s.m_ammoType = "$ammo_cannonball";
        s.m_damages = new HitData.DamageTypes { m_blunt = blunt };
    }

    // ---- characters ----

    private static GameObject s_skeleton;

    private static void BuildCharacters()
    {
        GameObject player = Body<Player>("Player", "Human", 50f, Character.Faction.Players, 1.8f);
        player.AddComponent<Skills>();
        player.AddComponent<PlayerController>();
        player.AddComponent<Talker>();
        Player p = player.GetComponent<Player>();
        p.m_unarmedWeapon = s_unarmed.GetComponent<ItemDrop>();
        p.m_regenAllHPTime = 300f;
        player.GetComponent<VisEquipment>().m_playerComponent = p;

        // Where a dead player's things wait; the stone carries the name.
        GameObject grave = Prefab("Player_tombstone", "piece");
        grave.AddComponent<Rigidbody>();
        Box(grave, new Vector3(0f, 0.5f, 0f), new Vector3(0.6f, 1f, 0.3f));
        Container keep = grave.AddComponent<Container>();
        keep.m_name = "$piece_tombstone";
        keep.m_width = 8;
        keep.m_height = 4;
        keep.m_checkGuardStone = false;
        grave.AddComponent<TombStone>();
        Child(grave, "text", new Vector3(0f, 1.2f, 0f)).AddComponent<TMPro.TextMeshPro>();

        Animal("Deer", "Deer", 10f, 1.4f, 6f,
            new CharacterDrop.Drop { m_prefab = s_meat, m_amountMin = 1, m_amountMax = 2 },
            new CharacterDrop.Drop { m_prefab = s_deerHide, m_amountMin = 1, m_amountMax = 2 },
            new CharacterDrop.Drop { m_prefab = s_trophyDeer, m_chance = 0.5f });
        Animal("Boar", "Boar", 20f, 0.9f, 4f,
            new CharacterDrop.Drop { m_prefab = s_meat, m_amountMin = 1, m_amountMax = 2 },
            new CharacterDrop.Drop { m_prefab = s_leather, m_amountMin = 1, m_amountMax = 3 },
            new CharacterDrop.Drop { m_prefab = s_trophyBoar, m_chance = 0.3f });

        Monster("Greydwarf", "Greydwarf", 40f, Character.Faction.ForestMonsters, 1.5f, s_claws,
            new CharacterDrop.Drop { m_prefab = s_stone, m_amountMin = 1, m_amountMax = 2 });
        // Its hide shrugs off fire.
        Monster("Troll", "Troll", 600f, Character.Faction.ForestMonsters, 4f, s_trollFists,
            new CharacterDrop.Drop { m_prefab = s_coins, m_amountMin = 20, m_amountMax = 40 })
            .GetComponent<Character>().m_damageModifiers.m_fire = HitData.DamageModifier.VeryResistant;
        s_skeleton = Monster("Skeleton", "Skeleton", 30f, Character.Faction.Undead, 1.8f, s_skeletonSword,
            new CharacterDrop.Drop { m_prefab = s_bones, m_amountMin = 1, m_amountMax = 2 });
    }

    private static GameObject Body<T>(string name, string english, float health, Character.Faction faction, float height) where T : Character
    {
        GameObject go = Prefab(name, "character");
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, height * 0.5f, 0f);
        capsule.height = height;
        capsule.radius = Mathf.Clamp(height * 0.25f, 0.3f, 1f);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Animator>();
        go.AddComponent<ZSyncAnimation>();
        if (typeof(Humanoid).IsAssignableFrom(typeof(T))) go.AddComponent<VisEquipment>();
        T c = go.AddComponent<T>();
        c.m_name = Word("enemy_" + name.ToLowerInvariant(), english);
        c.m_health = health;
        c.m_faction = faction;
        c.m_eye = Child(go, "EyePos", new Vector3(0f, height * 0.9f, 0f)).transform;
        return go;
    }

    // Game animals keep to themselves and run from whoever hurts them.
    private static void Animal(string name, string english, float health, float height, float speed, params CharacterDrop.Drop[] drops)
    {
        GameObject go = Body<Character>(name, english, health, Character.Faction.AnimalsVeg, height);
        go.GetComponent<Character>().m_runSpeed = speed;
        // The game drives deer and boar with its separate AnimalAI; here they share MonsterAI,
        // made peaceful, so they stroll near home and flee an attacker as that class's non-hostile
        // branch does.
        go.AddComponent<MonsterAI>().m_hostile = false;
        go.AddComponent<CharacterDrop>().m_drops.AddRange(drops);
    }

    private static GameObject Monster(string name, string english, float health, Character.Faction faction, float height, GameObject weapon,
        params CharacterDrop.Drop[] drops)
    {
        GameObject go = Body<Humanoid>(name, english, health, faction, height);
        go.GetComponent<Humanoid>().m_defaultItems = new[] { weapon };
        go.AddComponent<MonsterAI>().m_hostile = true;
        go.AddComponent<CharacterDrop>().m_drops.AddRange(drops);
        return go;
    }

    // ---- the wild: trees, rocks, plants, breakables ----

    private static void BuildWorld()
    {
        GameObject stub = Prefab("Beech_Stub", "static_solid");
        Box(stub, new Vector3(0f, 0.3f, 0f), new Vector3(0.8f, 0.6f, 0.8f));
        Destructible stubLife = stub.AddComponent<Destructible>();
        stubLife.m_destructibleType = DestructibleType.Tree;
        stubLife.m_health = 20f;
        stubLife.m_dropWhenDestroyed = Drops(1, 1, Drop(s_wood, 1, 2));

        GameObject half = Prefab("Beech_log_half", "Default");
        half.AddComponent<Rigidbody>();
        Box(half, Vector3.zero, new Vector3(0.6f, 0.6f, 3f));
        TreeLog halfLog = half.AddComponent<TreeLog>();
        halfLog.m_health = 40f;
        halfLog.m_dropWhenDestroyed = Drops(1, 1, Drop(s_wood, 5, 10));

        GameObject log = Prefab("Beech_log", "Default");
        log.AddComponent<Rigidbody>();
        Box(log, Vector3.zero, new Vector3(0.6f, 0.6f, 6f));
        TreeLog whole = log.AddComponent<TreeLog>();
        whole.m_health = 60f;
        whole.m_subLogPrefab = half;
        whole.m_subLogPoints = new[] { Child(log, "half1", new Vector3(0f, 0f, -1.5f)).transform, Child(log, "half2", new Vector3(0f, 0f, 1.5f)).transform };

        GameObject tree = Prefab("Beech1", "Default");
        Box(tree, new Vector3(0f, 4f, 0f), new Vector3(0.8f, 8f, 0.8f));
        TreeBase trunk = tree.AddComponent<TreeBase>();
        trunk.m_health = 60f;
        trunk.m_logPrefab = log;
        trunk.m_stubPrefab = stub;

        // A harder tree, for a better axe: its log gives fine wood.
        GameObject birchLog = Prefab("Birch_log", "Default");
        birchLog.AddComponent<Rigidbody>();
        Box(birchLog, Vector3.zero, new Vector3(0.5f, 0.5f, 5f));
        TreeLog birchWood = birchLog.AddComponent<TreeLog>();
        birchWood.m_minToolTier = 2;
        birchWood.m_dropWhenDestroyed = Drops(2, 2, Drop(s_fineWood, 3, 6), Drop(s_wood, 2, 4));
        birchWood.m_dropWhenDestroyed.m_oneOfEach = true;

        GameObject birch = Prefab("Birch1", "Default");
        Box(birch, new Vector3(0f, 4f, 0f), new Vector3(0.6f, 8f, 0.6f));
        TreeBase birchTrunk = birch.AddComponent<TreeBase>();
        birchTrunk.m_minToolTier = 2;
        birchTrunk.m_logPrefab = birchLog;

        GameObject rock = Prefab("Rock_4", "static_solid");
        Box(rock, new Vector3(0f, 1f, 0f), new Vector3(2.5f, 2f, 2.5f));
        MineRock boulder = rock.AddComponent<MineRock>();
        boulder.m_health = 80f;
        boulder.m_dropItems = Drops(3, 5, Drop(s_stone, 2, 4));

        // A copper deposit breaks part by part, each part giving its ore.
        GameObject copper = Prefab("rock4_copper", "static_solid");
        for (int i = 0; i < 3; i++) Box(Child(copper, "part" + i, new Vector3((i - 1) * 1.2f, 0.6f, 0f)), Vector3.zero, new Vector3(1.2f, 1.2f, 1.6f));
        MineRock5 deposit = copper.AddComponent<MineRock5>();
        deposit.m_health = 40f;
        deposit.m_minToolTier = 1;
        deposit.m_dropItems = Drops(1, 2, Drop(s_copperOre, 1, 2, 3f), Drop(s_stone, 1, 2));

        Plant("RaspberryBush", s_raspberry, 3, 300f, 0.8f);
        Plant("BlueberryBush", s_blueberries, 3, 300f, 0.8f);
        Plant("Pickable_Mushroom", s_mushroom, 1, 240f, 0.3f);
        Plant("Pickable_Stone", s_stone, 1, 0f, 0.3f);

        GameObject pot = Prefab("Pot_Ceramic", "Default_small");
        Box(pot, new Vector3(0f, 0.4f, 0f), new Vector3(0.6f, 0.8f, 0.6f));
        Destructible potLife = pot.AddComponent<Destructible>();
        potLife.m_health = 5f;
        potLife.m_dropWhenDestroyed = Drops(1, 2, Drop(s_coins, 5, 15, 3f), Drop(s_arrow, 3, 6));
        potLife.m_dropWhenDestroyed.m_dropChance = 0.8f;

        // Skeletons crawl out of it while someone is near, until it is broken.
        GameObject bones = Prefab("BonePileSpawner", "static_solid");
        Box(bones, new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1.5f));
        Destructible boneLife = bones.AddComponent<Destructible>();
        boneLife.m_health = 100f;
        boneLife.m_dropWhenDestroyed = Drops(1, 1, Drop(s_bones, 2, 4));
        SpawnArea spawner = bones.AddComponent<SpawnArea>();
        spawner.m_prefab = s_skeleton;
        spawner.m_maxNear = 2;

        // A dungeon's hall: a floor with a roof over it, spawned up where interiors are built.
        GameObject hall = Prefab("Crypt_hall", "static_solid");
        // The game assembles its crypts from many room prefabs through a dungeon generator; here
        // one 40 by 40 m floor, with a roof from 4.5 m above its top, is the whole interior.
        Box(hall, new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        Box(Child(hall, "roof", new Vector3(0f, 5f, 0f)), Vector3.zero, new Vector3(40f, 1f, 40f));
    }

    private static void Plant(string name, GameObject item, int amount, float respawnMinutes, float size)
    {
        GameObject go = Prefab(name, "piece_nonsolid");
        Box(go, new Vector3(0f, size * 0.5f, 0f), new Vector3(size, size, size)).isTrigger = true;
        Pickable pick = go.AddComponent<Pickable>();
        pick.m_itemPrefab = item;
        pick.m_amount = amount;
        pick.m_respawnTimeMinutes = respawnMinutes;
        if (respawnMinutes > 0f) pick.m_hideWhenPicked = Child(go, "fruit", new Vector3(0f, size * 0.5f, 0f));
    }

    // ---- built things: workbench, chests, doors, fire, wall, ward, a ship ----

    private static void BuildPieces()
    {
        GameObject bench = Piece("piece_workbench", "Workbench", new Vector3(2f, 1f, 1f), Require(s_wood, 10));
        s_workbench = bench.AddComponent<CraftingStation>();
        s_workbench.m_name = bench.GetComponent<Piece>().m_name;

        // Made by hand, and at the workbench.
        AddRecipe("AxeStone", 1, null, Require(s_wood, 5), Require(s_stone, 4));
        AddRecipe("Club", 1, null, Require(s_wood, 6));
        AddRecipe("ArrowWood", 20, s_workbench, Require(s_wood, 8));
        AddRecipe("Bow", 1, s_workbench, Require(s_wood, 10), Require(s_leather, 8));
        AddRecipe("ShieldWood", 1, s_workbench, Require(s_wood, 10));
        AddRecipe("PickaxeAntler", 1, s_workbench, Require(s_wood, 10), Require(Find("HardAntler"), 1));
        AddRecipe("HelmetLeather", 1, s_workbench, Require(s_deerHide, 6));
        AddRecipe("ArmorLeatherChest", 1, s_workbench, Require(s_deerHide, 6));
        AddRecipe("ArmorLeatherLegs", 1, s_workbench, Require(s_deerHide, 6));
        AddRecipe("CapeDeerHide", 1, s_workbench, Require(s_deerHide, 4), Require(s_leather, 2));

        GameObject chest = Piece("piece_chest_wood", "Chest", new Vector3(1.2f, 0.8f, 0.8f), Require(s_wood, 10));
        Container box = chest.AddComponent<Container>();
        box.m_name = chest.GetComponent<Piece>().m_name;
        box.m_width = 5;
        box.m_height = 2;

        // A dungeon chest: no piece (nobody built it), its loot rolled when first opened in a world.
        GameObject treasure = Prefab("TreasureChest_meadows", "piece");
        Box(treasure, new Vector3(0f, 0.4f, 0f), new Vector3(1.2f, 0.8f, 0.8f));
        Container loot = treasure.AddComponent<Container>();
        loot.m_name = Word("piece_chest_treasure", "Treasure chest");
        loot.m_checkGuardStone = false;
        loot.m_defaultItems = Drops(2, 3, Drop(s_coins, 10, 30, 2f), Drop(s_arrow, 5, 10), Drop(s_raspberry, 2, 4), Drop(Find("SurtlingCore"), 1, 1, 0.5f));
        loot.m_defaultItems.m_oneOfEach = true;

        Door("wood_door", "Wood door", null);
        Door("dungeon_door_locked", "Crypt gate", s_cryptKey.GetComponent<ItemDrop>());

        GameObject fire = Piece("fire_pit", "Campfire", new Vector3(1f, 0.3f, 1f), Require(s_stone, 5), Require(s_wood, 2));
        Fireplace fireplace = fire.AddComponent<Fireplace>();
        fireplace.m_name = fire.GetComponent<Piece>().m_name;
        fireplace.m_fuelItem = s_wood.GetComponent<ItemDrop>();
        fireplace.m_enabledObject = Child(fire, "flames", new Vector3(0f, 0.5f, 0f));

        Piece("woodwall", "Wood wall", new Vector3(2f, 2f, 0.25f), Require(s_wood, 2));

        // The game's ward costs fine wood, not wood, besides its surtling core.
        GameObject ward = Piece("guard_stone", "Ward", new Vector3(0.6f, 1.6f, 0.6f), Require(Find("SurtlingCore"), 1), Require(s_wood, 5));
        ward.AddComponent<PrivateArea>().m_name = ward.GetComponent<Piece>().m_name;

        BuildShip();

        // Prefab and content names as the settings and menus write them.
        Word("piece_chair", "Chair");
        Word("piece_ship_wheel", "Helm");
        Word("ammo_arrows", "Arrows");
        Word("ammo_bolts", "Bolts");
        Word("ammo_blunderbuss", "Blunderbuss ammo");
        Word("ammo_cannonball", "Cannonballs");
    }

    // A built piece: a solid box on the piece layer that breaks into (some of) its resources.
    private static GameObject Piece(string name, string english, Vector3 size, params Piece.Requirement[] resources)
    {
        GameObject go = Prefab(name, "piece");
        Box(go, new Vector3(0f, size.y * 0.5f, 0f), size);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Word(name.StartsWith("piece_") ? name : "piece_" + name, english);
        piece.m_resources = resources;
        go.AddComponent<WearNTear>();
        return go;
    }

    // The leaf is a child, so its collider can swing out of the way while the frame stays put.
    private static void Door(string name, string english, ItemDrop key)
    {
        GameObject go = Prefab(name, "piece");
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Word("piece_" + name, english);
        piece.m_resources = key ? new Piece.Requirement[0] : new[] { Require(s_wood, 4) };
        GameObject leaf = Child(go, "door", new Vector3(0f, 1.25f, 0f));
        Box(leaf, Vector3.zero, new Vector3(2f, 2.5f, 0.2f));
        Door door = go.AddComponent<Door>();
        door.m_name = piece.m_name;
        door.m_doorObject = leaf;
        door.m_keyItem = key;
        door.m_checkGuardStone = !key;
        go.AddComponent<WearNTear>();
    }

    private static void BuildShip()
    {
        // Only a deck, a float volume, a helm and two seats; the game's Karve also has a mast and
        // sail and a cargo hold.
        GameObject go = Prefab("Karve", "vehicle");
        go.AddComponent<Rigidbody>();
        // The deck is what stands and sits; the float box is the hull's volume.
        Box(go, new Vector3(0f, 0.35f, 0f), new Vector3(2.6f, 0.3f, 8f));
        GameObject hull = Child(go, "FloatCollider", new Vector3(0f, 0.2f, 0f));
        BoxCollider volume = Box(hull, Vector3.zero, new Vector3(2.6f, 1.2f, 8f));
        volume.isTrigger = true;
        Ship ship = go.AddComponent<Ship>();
        ship.m_floatCollider = volume;

        GameObject helm = Child(go, "controls", new Vector3(0f, 0.5f, -3.4f));
        Box(helm, Vector3.zero, new Vector3(0.6f, 1f, 0.6f)).isTrigger = true;
        helm.AddComponent<ShipControlls>().m_attachPoint = Child(helm, "attach", new Vector3(0f, 0.2f, 0f)).transform;

        for (int i = 0; i < 2; i++)
        {
            GameObject seat = Child(go, "chair" + i, new Vector3(i == 0 ? -0.8f : 0.8f, 0.7f, 1.5f));
            Box(seat, Vector3.zero, new Vector3(0.5f, 0.3f, 0.5f)).isTrigger = true;
            Chair chair = seat.AddComponent<Chair>();
            chair.m_inShip = true;
            chair.m_attachPoint = Child(seat, "attach", new Vector3(0f, 0.2f, 0f)).transform;
        }
    }

    private static void AddRecipe(string item, int amount, CraftingStation station, params Piece.Requirement[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = Find(item).GetComponent<ItemDrop>();
        recipe.m_amount = amount;
        recipe.m_craftingStation = station;
        recipe.m_resources = resources;
        s_recipes.Add(recipe);
    }

    // ---- small builders ----

    private static GameObject Prefab(string name, string layer)
    {
        // Prefabs get colliders and game components only, no meshes, renderers or effects, unlike
        // the game's, which come from its art assets.
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        // The view goes first, so an instance has its ZDO before the other components wake.
        go.AddComponent<ZNetView>();
        s_prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.layer = parent.layer;
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }

    private static GameObject Find(string name) => s_prefabs.Find(p => p.name == name);

    private static Piece.Requirement Require(GameObject item, int amount)
    {
        return new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true };
    }

    private static DropTable Drops(int min, int max, params DropTable.DropData[] drops)
    {
        return new DropTable { m_drops = new List<DropTable.DropData>(drops), m_dropMin = min, m_dropMax = max };
    }

    private static DropTable.DropData Drop(GameObject item, int min, int max, float weight = 1f) => new DropTable.DropData(item, min, max, weight);

    // English words for the content's tokens; the token comes back with its '$'.
    private static string Word(string key, string english)
    {
        Localization.s_english[key] = english;
        return "$" + key;
    }
}

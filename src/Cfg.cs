/*
 * Declares the mod's settings as BepInEx config entries grouped into eleven sections with Russian
 * display names, and exposes their current values as static properties. The settings cover
 * helpers, combat, work, death, the horn, controls, the map, dungeons, lively behaviour, ships and
 * formation. Bind must run first, because every property and setter reads a field that Bind
 * assigns. Bind also forwards the file's SettingChanged event to the Changed event. ParseItems and
 * ParseSet turn comma-separated setting strings into an item list or a name set for callers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ModCommon;
using UnityEngine;

namespace Mivovia;

internal static class Cfg
{
    /// <summary>
    /// Backing entries are assigned only inside Bind and stay null before it runs, so any property
    /// read earlier throws NullReferenceException.
    /// </summary>
    private static ConfigEntry<int> s_maxHelpers;
    private static ConfigEntry<bool> s_allowImmortality;
    private static ConfigEntry<bool> s_ownerOnly;
    private static ConfigEntry<string> s_reviveCost;
    private static ConfigEntry<string> s_hornRecipe;
    private static ConfigEntry<string> s_hornStation;

    private static ConfigEntry<float> s_maxHealth;
    private static ConfigEntry<float> s_regenSeconds;
    private static ConfigEntry<float> s_damageMultiplier;
    private static ConfigEntry<float> s_armorMultiplier;
    private static ConfigEntry<int> s_bagWidth;
    private static ConfigEntry<int> s_bagHeight;

    private static ConfigEntry<float> s_workRadius;
    private static ConfigEntry<float> s_teleportDistance;

    private static ConfigEntry<KeyCode> s_wheelModifier;
    private static ConfigEntry<KeyCode> s_wheelKey;
    private static ConfigEntry<bool> s_gameStyleWheel;
    private static ConfigEntry<float> s_squadRadius;

    private static ConfigEntry<string> s_gatherPrefabs;
    private static ConfigEntry<string> s_huntPrefabs;
    private static ConfigEntry<string> s_oreKeywords;

    private static ConfigEntry<bool> s_useRanged;
    private static ConfigEntry<float> s_rangedSkill;
    private static ConfigEntry<float> s_meleeDistance;

    private static ConfigEntry<bool> s_mapHelpers;
    private static ConfigEntry<bool> s_mapGraves;
    private static ConfigEntry<bool> s_mapOthers;

    private static ConfigEntry<float> s_clearRadius;
    private static ConfigEntry<float> s_lootRadius;
    private static ConfigEntry<string> s_lootIgnore;
    private static ConfigEntry<bool> s_lootContainers;
    private static ConfigEntry<bool> s_openDoors;

    private static ConfigEntry<bool> s_chatter;
    private static ConfigEntry<bool> s_lively;
    private static ConfigEntry<bool> s_passThrough;

    private static ConfigEntry<bool> s_boardShips;
    private static ConfigEntry<float> s_boardDistance;
    private static ConfigEntry<float> s_shipCatchUp;
    private static ConfigEntry<bool> s_useCannons;
    private static ConfigEntry<float> s_cannonRange;

    private static ConfigEntry<FormationShape> s_formationShape;
    private static ConfigEntry<float> s_formationSpacing;

    /// <summary>
    /// Raised through RaiseChanged whenever the ConfigFile passed to Bind reports a changed
    /// setting. Subscribers re-read the properties rather than receiving the new values.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Typed factories so int entries get AcceptableValueRange&lt;int&gt; and float entries
    /// AcceptableValueRange&lt;float&gt;; the target-typed new picks the generic argument from the
    /// return type.
    /// </summary>
    private static AcceptableValueRange<float> Range(float min, float max) => new(min, max);

    private static AcceptableValueRange<int> Range(int min, int max) => new(min, max);

    /// <summary>
    /// Registers all entries through ConfigSync and hooks change notification; every later read in
    /// this class depends on it having run.
    /// </summary>
    public static void Bind(ConfigFile f)
    {
        // Registers each section key with its localized title before any entry uses that key as
        // its section.
        ConfigSync.Section("Helpers", "Помощники");
        ConfigSync.Section("Combat", "Бой");
        ConfigSync.Section("Work", "Работа");
        ConfigSync.Section("Death", "Смерть");
        ConfigSync.Section("Horn", "Рог");
        ConfigSync.Section("Controls", "Управление");
        ConfigSync.Section("Map", "Карта");
        ConfigSync.Section("Dungeon", "Подземелья");
        ConfigSync.Section("Life", "Живость");
        ConfigSync.Section("Ships", "Корабли");
        ConfigSync.Section("Formation", "Строй");

        // Each ConfigSync.Bind call passes section key, entry key, default value, display name,
        // description, whether the entry is synced, and optionally an allowed range and a restart
        // flag.
        s_maxHelpers = ConfigSync.Bind("Helpers", "MaxHelpersPerPlayer", 5,
            "Помощников на игрока", "Сколько помощников (живых или в могиле) может быть у одного игрока. Рог на пределе не призывает нового, а зовёт ваших помощников к вам.",
            synced: true, range: Range(0, 20));
        s_ownerOnly = ConfigSync.Bind("Helpers", "OwnerOnlyCommands", false,
            "Приказы только от хозяина", "Если включено, отдавать приказы и открывать рюкзак помощника может только тот, кто его призвал. Иначе — любой игрок.",
            synced: true);

        // Float entries pass float ranges, so the float overload of Range is chosen; e.g.
        // MaxHealth allows 50 to 3000 with default 300.
        s_maxHealth = ConfigSync.Bind("Helpers", "MaxHealth", 300f,
            "Здоровье", "Здоровье помощника.",
            synced: true, range: Range(50f, 3000f));
        s_regenSeconds = ConfigSync.Bind("Helpers", "RegenSeconds", 300f,
            "Восстановление здоровья, с", "За сколько секунд здоровье восстанавливается с нуля до полного.",
            synced: true, range: Range(10f, 3600f));
        s_damageMultiplier = ConfigSync.Bind("Helpers", "DamageMultiplier", 1f,
            "Множитель урона", "Множитель урона, который помощник наносит оружием и инструментами.",
            synced: true, range: Range(0.1f, 5f));
        s_armorMultiplier = ConfigSync.Bind("Helpers", "ArmorMultiplier", 1f,
            "Множитель брони", "Множитель брони, которую помощник получает от надетой экипировки.",
            synced: true, range: Range(0.1f, 5f));
        // Both bag dimensions are passed synced: false with restart: true, unlike the neighbouring
        // helper stats; the BagWidth and BagHeight getters clamp them again to the same limits.
        s_bagWidth = ConfigSync.Bind("Helpers", "BagWidth", 8,
            "Ширина рюкзака", "Столбцов в рюкзаке помощника. У всех игроков и на сервере должно быть одинаковое значение.",
            synced: false, range: Range(1, 8), restart: true);
        s_bagHeight = ConfigSync.Bind("Helpers", "BagHeight", 6,
            "Высота рюкзака", "Рядов в рюкзаке помощника. У всех игроков и на сервере должно быть одинаковое значение.",
            synced: false, range: Range(1, 16), restart: true);

        s_useRanged = ConfigSync.Bind("Combat", "UseRanged", true,
            "Стрелять из лука и ружья", "Помощники стреляют из луков, арбалетов и ружей из рюкзака, если у них есть боеприпасы.",
            synced: true);
        s_rangedSkill = ConfigSync.Bind("Combat", "RangedSkill", 50f,
            "Навык стрельбы", "Навык луков и арбалетов у помощника, 0–100: точность, скорость натяжения и перезарядки.",
            synced: true, range: Range(0f, 100f));
        s_meleeDistance = ConfigSync.Bind("Combat", "MeleeDistance", 4f,
            "Ближний бой с, м", "Стрелок, у которого есть и оружие ближнего боя, переключается на него, когда враг подходит ближе этого расстояния. Ружья с дробью вблизи используются всё равно.",
            synced: true, range: Range(0f, 15f));

        s_workRadius = ConfigSync.Bind("Work", "WorkRadius", 30f,
            "Радиус работы, м", "Как далеко от места приказа помощник ищет деревья, руду, ягоды и дичь.",
            synced: true, range: Range(5f, 100f));
        s_teleportDistance = ConfigSync.Bind("Work", "FollowTeleportDistance", 50f,
            "Подтягивать отставших с, м", "Помощник, который отстал от ведущего на это расстояние, переносится к нему.",
            synced: true, range: Range(10f, 200f));
        // Default is one comma-separated string of prefab names, the format ParseSet splits into a
        // case-insensitive set.
        s_gatherPrefabs = ConfigSync.Bind("Work", "GatherPrefabs",
            "RaspberryBush,BlueberryBush,CloudberryBush,LingonberryBush,VineAsh,Pickable_Mushroom,Pickable_Mushroom_yellow,Pickable_Mushroom_blue,Pickable_Mushroom_JotunPuffs,Pickable_Mushroom_Magecap,Pickable_SmokePuff,Pickable_Fiddlehead",
            "Что собирать", "Префабы, которые помощники собирают по приказу «Собирать», через запятую.",
            synced: true);
        // Same comma-list format as GatherPrefabs; the default names seven creature prefabs.
        s_huntPrefabs = ConfigSync.Bind("Work", "HuntPrefabs", "Deer,Hare,Boar,Neck,Lox,Moose,Seal",
            "На кого охотиться", "Существа, на которых помощники охотятся по приказу «Охота». В других режимах их не трогают, если те не нападают.",
            synced: true);
        // Holds keywords rather than prefab names, in the same comma-separated form.
        s_oreKeywords = ConfigSync.Bind("Work", "OreKeywords", "Ore,Scrap",
            "Что считать рудой", "Камень считается рудой, если в названии его добычи есть одно из этих слов.",
            synced: true);

        s_allowImmortality = ConfigSync.Bind("Death", "AllowImmortality", true,
            "Разрешить бессмертие", "Игроки могут сделать помощника бессмертным в меню приказов.",
            synced: true);
        // Uses the name:count list format read by ParseItems; an empty string parses to an empty
        // list.
        s_reviveCost = ConfigSync.Bind("Death", "ReviveCost", "SurtlingCore:3",
            "Цена воскрешения", "Предметы для воскрешения помощника у могилы, например «SurtlingCore:3,Coins:50». Пусто — бесплатно.",
            synced: true);

        // Recipe string in the ParseItems format; here the default gives three ingredients with
        // counts 1, 6 and 10.
        s_hornRecipe = ConfigSync.Bind("Horn", "Recipe", "TrophyDeer:1,LeatherScraps:6,Wood:10",
            "Рецепт рога", "Предметы для крафта рога помощника.", synced: true);
        s_hornStation = ConfigSync.Bind("Horn", "CraftingStation", "piece_workbench",
            "Станция для рога", "Префаб станции, на которой крафтится рог. Пусто — крафт с рук.", synced: true);

        // KeyCode entries are bound with synced: false; WheelKey defaults to KeyCode.None, while
        // the modifier defaults to LeftShift.
        s_wheelModifier = ConfigSync.Bind("Controls", "WheelModifier", KeyCode.LeftShift,
            "Клавиша колеса приказов", "Удерживайте эту клавишу и крутите колесо мыши, чтобы открыть колесо приказов отряду. Пока она зажата, колесо мыши не меняет приближение камеры. None — выключено.", synced: false);
        s_wheelKey = ConfigSync.Bind("Controls", "WheelKey", KeyCode.None,
            "Отдельная клавиша колеса", "Необязательная клавиша, которая открывает колесо приказов сама по себе.", synced: false);
        s_gameStyleWheel = ConfigSync.Bind("Controls", "GameStyleWheel", true,
            "Колесо в стиле игры", "Колесо приказов рисуется радиальным меню самой игры, как эмоции: иконки, анимация, выбор мышью или стиком, ПКМ — назад. Выключите, чтобы вернуть простое колесо мода (например, если другой мод меняет радиальное меню игры).", synced: false);
        // Float range 5 to 150 m with default 40; also passed synced: false like the other
        // Controls entries.
        s_squadRadius = ConfigSync.Bind("Controls", "SquadRadius", 40f,
            "Радиус отряда, м", "Приказы с колеса получают ваши помощники в этом радиусе.", synced: false, range: Range(5f, 150f));

        // All three map toggles are passed synced: false.
        s_mapHelpers = ConfigSync.Bind("Map", "ShowHelpers", true,
            "Хускарлы на карте", "Ваши хускарлы отмечены на миникарте и большой карте значком рога с именем, метка движется вместе с ними — даже если хускарл остался далеко.", synced: false);
        s_mapGraves = ConfigSync.Bind("Map", "ShowGraves", true,
            "Могилы на карте", "Могила погибшего хускарла отмечена на карте черепом с его именем, пока его не воскресят. Если выключить, при гибели ставится обычная метка смерти.", synced: false);
        s_mapOthers = ConfigSync.Bind("Map", "ShowOthers", false,
            "Чужие хускарлы на карте", "Показывать на карте и хускарлов (и их могилы) других игроков, с именем хозяина в скобках.", synced: false);

        // Clear and loot radii share the range 5 to 80 m and the default 25 m.
        s_clearRadius = ConfigSync.Bind("Dungeon", "ClearRadius", 25f,
            "Радиус зачистки, м", "По приказу «Зачистка» хускарлы убивают врагов (и разбивают кучи костей, из которых лезут скелеты) в этом радиусе от места приказа, потом возвращаются к вам. Враг за стеной, до которого идти дальше полутора радиусов, не считается.",
            synced: true, range: Range(5f, 80f));
        s_lootRadius = ConfigSync.Bind("Dungeon", "LootRadius", 25f,
            "Радиус разграбления, м", "По приказу «Разграбление» хускарлы обыскивают сундуки, подбирают ценности и предметы с пола в этом радиусе от места приказа, потом возвращаются к вам.",
            synced: true, range: Range(5f, 80f));
        // Another comma-separated prefab list, in the form ParseSet reads.
        s_lootIgnore = ConfigSync.Bind("Dungeon", "LootIgnore", "Stone,Wood,Flint,Resin,Grausten",
            "Что не брать", "Предметы, которые хускарлы не берут при разграблении, через запятую (имена префабов).",
            synced: true);
        s_lootContainers = ConfigSync.Bind("Dungeon", "LootContainers", true,
            "Обыскивать сундуки", "При разграблении хускарлы забирают вещи из сундуков подземелий и других ничейных сундуков. Сундуки, построенные игроками, они не трогают никогда.",
            synced: true);
        s_openDoors = ConfigSync.Bind("Dungeon", "OpenDoors", true,
            "Открывать двери", "Хускарлы сами открывают двери на пути и закрывают за собой, если за ними никто не идёт. Запертые двери (нужен ключ) не открывают.",
            synced: true);

        // Life entries are passed synced: false, like the map and control entries.
        s_lively = ConfigSync.Bind("Life", "Lively", true,
            "Живое поведение", "Хускарлы смотрят на вас, когда вы рядом, иногда разминаются и машут рукой, ночью садятся греться у костра, садятся рядом, когда вы сидите. Действует на хускарлов, которыми управляет ваша игра.",
            synced: false);
        s_chatter = ConfigSync.Bind("Life", "Chatter", true,
            "Реплики", "Хускарлы иногда говорят что-нибудь к месту: ранен, дождь, ночь, вы вернулись, повержен сильный враг. Выключите, чтобы видеть только ответы на приказы.",
            synced: false);
        s_passThrough = ConfigSync.Bind("Life", "PassThrough", true,
            "Проходить сквозь хускарлов", "Если вы упёрлись в хускарла (например, в узком проходе пещеры) и он не успел уступить, через полсекунды вы проходите сквозь него.",
            synced: false);

        // Ship entries return to synced: true.
        s_boardShips = ConfigSync.Bind("Ships", "BoardShips", true,
            "Садиться на корабль",
            "Хускарлы в режиме «За мной» запрыгивают к вам на корабль: на скамьи, а где их нет — на палубу, сидя или стоя. Плывут на своих местах, стреляют с места по серпентам и сходят на берег вслед за вами. Место, где сидит хускарл, можно занять: E по хускарлу — он встанет и уступит.",
            synced: true);
        s_boardDistance = ConfigSync.Bind("Ships", "BoardDistance", 8f,
            "Запрыгивают на борт с, м", "С какого расстояния до борта хускарл запрыгивает на корабль. Дальше он бежит или плывёт к кораблю.",
            synced: true, range: Range(2f, 12f));
        // Range starts at 0, and the description gives 0 a special meaning, so callers must test
        // for zero rather than treat it as a short delay.
        s_shipCatchUp = ConfigSync.Bind("Ships", "ShipCatchUpSeconds", 8f,
            "Подтягивать на борт через, с", "Хускарл, не успевший на корабль (вы отплыли без него), через столько секунд оказывается на свободном месте на борту. 0 — не подтягивать: он поплывёт следом, а если отстанет, будет ждать.",
            synced: true, range: Range(0f, 60f));
        s_useCannons = ConfigSync.Bind("Ships", "UseCannons", true,
            "Стрелять из пушек",
            "На корабле с пушками (галеон из мода Artisan Mastery) хускарлы с ядрами в мешке встают к свободной пушке, которая достаёт до врага, наводят её и стреляют. Ядра берут из своего мешка. Без мода Artisan Mastery ничего не делает.",
            synced: true);
        s_cannonRange = ConfigSync.Bind("Ships", "CannonRange", 70f,
            "Дальность стрельбы из пушек, м", "Враги дальше этого от корабля пушкари не обстреливают.",
            synced: true, range: Range(20f, 150f));

        // Enum-typed entry with default FormationShape.Free; it can also be written at runtime
        // through SetFormationShape.
        s_formationShape = ConfigSync.Bind("Formation", "Shape", FormationShape.Free,
            "Строй", "Как ваши хускарлы идут за вами в режиме «За мной»: дугой позади, клином, колонной по вашим следам, кольцом вокруг вас или свободно (без строя, просто рядом, как раньше, но не ближе заданного расстояния). Строй поворачивается по направлению вашего движения, а не камеры. Где место в строю занято деревом, стеной или водой, хускарл идёт по вашим следам. Меняется и на колесе приказов: «Строй». Действует на хускарлов, которые идут за вами, и по приказу «Идите туда».",
            synced: false);
        // Default and bounds come from Formation constants, and the same constants clamp the
        // FormationSpacing getter.
        s_formationSpacing = ConfigSync.Bind("Formation", "Spacing", Formation.DefaultSpacing,
            "Расстояние в строю, м", "Сколько метров между соседями в строю и от вас до ближайших хускарлов. В свободном строю — как близко они подходят к вам и друг к другу. Меняется и на колесе приказов: «Строй» → «Расстояние».",
            synced: false, range: Range(Formation.MinSpacing, Formation.MaxSpacing));

        // Subscribed after every entry is bound; the lambda discards sender and event args. Each
        // call of Bind adds one more subscription.
        f.SettingChanged += (_, _) => RaiseChanged();
    }

    /// <summary>
    /// Each property reads .Value on every access, so callers see changes as soon as the entry
    /// changes, without caching.
    /// </summary>
    public static int MaxHelpers => s_maxHelpers.Value;
    public static bool AllowImmortality => s_allowImmortality.Value;
    public static bool OwnerOnly => s_ownerOnly.Value;
    public static string ReviveCost => s_reviveCost.Value;
    public static string HornRecipe => s_hornRecipe.Value;
    public static string HornStation => s_hornStation.Value;

    public static float MaxHealth => s_maxHealth.Value;
    /// <summary>
    /// Lower bound enforced on read even if the stored value bypassed the range: a stored 5 is
    /// returned as 10, a stored 300 unchanged.
    /// </summary>
    public static float RegenSeconds => Math.Max(10f, s_regenSeconds.Value);
    public static float DamageMultiplier => s_damageMultiplier.Value;
    public static float ArmorMultiplier => s_armorMultiplier.Value;
    /// <summary>
    /// Clamped on read to 1..8: a stored 12 gives Min(8,12)=8 then Max(1,8)=8, and a stored 0 gives
    /// Max(1,0)=1. BagHeight below does the same with 1..16.
    /// </summary>
    public static int BagWidth => Math.Max(1, Math.Min(8, s_bagWidth.Value));
    public static int BagHeight => Math.Max(1, Math.Min(16, s_bagHeight.Value));

    public static float WorkRadius => s_workRadius.Value;
    public static float TeleportDistance => s_teleportDistance.Value;
    public static KeyCode WheelModifier => s_wheelModifier.Value;
    public static KeyCode WheelKey => s_wheelKey.Value;
    public static bool GameStyleWheel => s_gameStyleWheel.Value;
    public static float SquadRadius => s_squadRadius.Value;
    public static string GatherPrefabs => s_gatherPrefabs.Value;
    public static string HuntPrefabs => s_huntPrefabs.Value;
    public static string OreKeywords => s_oreKeywords.Value;

    public static bool UseRanged => s_useRanged.Value;
    public static float RangedSkill => s_rangedSkill.Value;
    public static float MeleeDistance => s_meleeDistance.Value;
    public static bool MapShowHelpers => s_mapHelpers.Value;
    public static bool MapShowGraves => s_mapGraves.Value;
    public static bool MapShowOthers => s_mapOthers.Value;
    public static float ClearRadius => s_clearRadius.Value;
    public static float LootRadius => s_lootRadius.Value;
    public static string LootIgnore => s_lootIgnore.Value;
    public static bool LootContainers => s_lootContainers.Value;
    public static bool OpenDoors => s_openDoors.Value;
    public static bool Lively => s_lively.Value;
    public static bool Chatter => s_chatter.Value;
    public static bool PassThrough => s_passThrough.Value;

    public static bool BoardShips => s_boardShips.Value;
    public static float BoardDistance => s_boardDistance.Value;
    public static float ShipCatchUp => s_shipCatchUp.Value;
    public static bool UseCannons => s_useCannons.Value;
    public static float CannonRange => s_cannonRange.Value;

    public static FormationShape FormationShape => s_formationShape.Value;
    /// <summary>
    /// Clamped on read between Formation.MinSpacing and Formation.MaxSpacing, so a value written by
    /// SetFormationSpacing outside that range still comes back within it.
    /// </summary>
    public static float FormationSpacing => Math.Max(Formation.MinSpacing, Math.Min(Formation.MaxSpacing, s_formationSpacing.Value));

    /// <summary>
    /// Writes through the config entry; in BepInEx, assigning a changed Value raises SettingChanged
    /// on the owning ConfigFile, which then reaches Changed through the handler added in Bind.
    /// </summary>
    public static void SetFormationShape(FormationShape shape) => s_formationShape.Value = shape;
    /// <summary>
    /// Stores the spacing unclamped here; clamping happens in the FormationSpacing getter.
    /// </summary>
    public static void SetFormationSpacing(float spacing) => s_formationSpacing.Value = spacing;

    /// <summary>
    /// Invokes Changed inside try/catch, so a handler's exception is logged instead of escaping
    /// into the config file's event. Handlers after the throwing one in the invocation list do not
    /// run for that change.
    /// </summary>
    private static void RaiseChanged()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(e);
        }
    }

    /// <summary>
    /// Parses "name:count" pairs separated by commas, keeping input order and duplicates.
    /// "SurtlingCore:3,Coins:50" yields (SurtlingCore,3),(Coins,50); "Wood" yields (Wood,1). Null,
    /// empty or whitespace input returns an empty list.
    /// </summary>
    public static List<KeyValuePair<string, int>> ParseItems(string s)
    {
        var result = new List<KeyValuePair<string, int>>();
        if (string.IsNullOrWhiteSpace(s)) return result;
        foreach (var part in s.Split(','))
        {
            // Trimming before the split removes outer spaces, so " :3" becomes ":3" with an empty
            // name and is skipped. In "Wood :3" the name "Wood " is trimmed again when added. Text
            // after a second colon, as in "A:2:3", is ignored.
            var kv = part.Trim().Split(':');
            // Skips empty pieces from doubled or trailing commas such as "Wood,,Stone,".
            if (kv[0].Length == 0) continue;
            var amount = 1;
            // When TryParse fails it sets amount to 0, so "Wood:abc" falls through to the Max
            // below and becomes 1.
            if (kv.Length > 1) int.TryParse(kv[1].Trim(), out amount);
            // Counts are forced to at least 1: "Wood:-5" and "Wood:0" both give (Wood,1).
            result.Add(new KeyValuePair<string, int>(kv[0].Trim(), Math.Max(1, amount)));
        }
        return result;
    }

    /// <summary>
    /// Splits a comma list into a set of trimmed names and drops empty pieces. Null or whitespace
    /// input returns an empty set.
    /// </summary>
    public static HashSet<string> ParseSet(string s)
    {
        // Case-insensitive comparer, so lookups ignore case and "Deer, deer" collapses to one
        // entry.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(s)) return set;
        foreach (var part in s.Split(','))
            if (part.Trim().Length > 0) set.Add(part.Trim());
        return set;
    }
}

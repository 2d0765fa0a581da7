using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mivovia;

// What the helpers can work on, found in the world around them. Everything networked that has a
// collider near the point is looked at through its root ZNetView, which is what the AI keeps,
// focuses and skips.
internal static class Targets
{
    public enum LootKind { Valuable, Container, Breakable }

    // Logs roll and fall well away from the tree they came from.
    const float RemainsRadius = 15f;
    // Pickables are sized by their colliders, but a huge one must not let a helper pick from afar.
    const float MaxPickRadius = 3f;

    static readonly Collider[] s_hits = new Collider[1024];
    static readonly List<ZNetView> s_found = new List<ZNetView>();
    static readonly HashSet<int> s_seen = new HashSet<int>();
    static readonly Vector3[] s_compass = { Vector3.forward, -Vector3.forward, new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f) };

    // Drop names per prefab name, with what its remains drop; drop tables never change in play.
    static readonly Dictionary<string, HashSet<string>> s_drops = new Dictionary<string, HashSet<string>>();
    static readonly Dictionary<string, float> s_pickRadius = new Dictionary<string, float>();

    // Parsed settings, dropped on every change and parsed again on first use.
    static HashSet<string> s_hunt, s_gather, s_oreWords, s_lootIgnore;

    static HashSet<string> Hunt => s_hunt ??= Cfg.ParseSet(Cfg.HuntPrefabs);
    static HashSet<string> Gather => s_gather ??= Cfg.ParseSet(Cfg.GatherPrefabs);
    static HashSet<string> OreWords => s_oreWords ??= Cfg.ParseSet(Cfg.OreKeywords);
    public static HashSet<string> LootIgnore => s_lootIgnore ??= Cfg.ParseSet(Cfg.LootIgnore);

    public static void OnConfigChanged()
    {
        s_hunt = s_gather = s_oreWords = s_lootIgnore = null;
    }

    // --- what a thing is ---

    public static bool RoleFor(GameObject go, out Role role)
    {
        role = Role.Combat;
        if (go.GetComponent<TreeBase>() || go.GetComponent<TreeLog>()) role = Role.Axe;
        else if (go.GetComponent<MineRock>() || go.GetComponent<MineRock5>()) role = Role.Pickaxe;
        else
        {
            // Stumps are chopped and rocks mined; pots and bone piles break under any weapon.
            Destructible d = go.GetComponent<Destructible>();
            if (!d || d.m_destructibleType == DestructibleType.Default) return false;
            role = d.m_destructibleType == DestructibleType.Tree ? Role.Axe : Role.Pickaxe;
        }
        return true;
    }

    public static int MinToolTier(GameObject go)
    {
        TreeBase tree = go.GetComponent<TreeBase>();
        if (tree) return tree.m_minToolTier;
        TreeLog log = go.GetComponent<TreeLog>();
        if (log) return log.m_minToolTier;
        MineRock rock = go.GetComponent<MineRock>();
        if (rock) return rock.m_minToolTier;
        MineRock5 rock5 = go.GetComponent<MineRock5>();
        if (rock5) return rock5.m_minToolTier;
        Destructible d = go.GetComponent<Destructible>();
        return d ? d.m_minToolTier : 0;
    }

    // A tree leaves a log and a stump, the log halves of itself, a boulder maybe a deposit; the
    // whole chain is the job.
    public static HashSet<int> RemainsOf(GameObject go)
    {
        var hashes = new HashSet<int>();
        var open = new List<GameObject>(RemainsPrefabs(go));
        for (int i = 0; i < open.Count; i++)
        {
            if (!hashes.Add(Utils.GetPrefabName(open[i]).GetStableHashCode())) continue;
            open.AddRange(RemainsPrefabs(open[i]));
        }
        return hashes;
    }

    static IEnumerable<GameObject> RemainsPrefabs(GameObject go)
    {
        TreeBase tree = go.GetComponent<TreeBase>();
        if (tree)
        {
            if (tree.m_logPrefab) yield return tree.m_logPrefab;
            if (tree.m_stubPrefab) yield return tree.m_stubPrefab;
        }
        TreeLog log = go.GetComponent<TreeLog>();
        if (log && log.m_subLogPrefab) yield return log.m_subLogPrefab;
        Destructible d = go.GetComponent<Destructible>();
        if (d && d.m_spawnWhenDestroyed) yield return d.m_spawnWhenDestroyed;
    }

    // The item prefab names this thing and everything it breaks into drop; a standing tree
    // drops nothing itself, yet "fine wood" means the birch.
    static HashSet<string> DropNames(GameObject go)
    {
        string key = Utils.GetPrefabName(go);
        if (s_drops.TryGetValue(key, out HashSet<string> names)) return names;
        names = new HashSet<string>();
        // Stored before the remains are visited, so a prefab that breaks into itself ends the walk.
        s_drops[key] = names;
        TreeBase tree = go.GetComponent<TreeBase>();
        if (tree) AddDrops(names, tree.m_dropWhenDestroyed);
        TreeLog log = go.GetComponent<TreeLog>();
        if (log) AddDrops(names, log.m_dropWhenDestroyed);
        MineRock rock = go.GetComponent<MineRock>();
        if (rock) AddDrops(names, rock.m_dropItems);
        MineRock5 rock5 = go.GetComponent<MineRock5>();
        if (rock5) AddDrops(names, rock5.m_dropItems);
        Destructible d = go.GetComponent<Destructible>();
        if (d) AddDrops(names, d.m_dropWhenDestroyed);
        foreach (GameObject remains in RemainsPrefabs(go)) names.UnionWith(DropNames(remains));
        return names;
    }

    static void AddDrops(HashSet<string> names, DropTable table)
    {
        if (table?.m_drops == null) return;
        foreach (DropTable.DropData d in table.m_drops)
            if (d.m_item) names.Add(d.m_item.name);
    }

    // Prefab names are written as the game writes them, so "Ore" must not find "SurtlingCore".
    static bool IsOre(string item)
    {
        foreach (string word in OreWords)
            if (item.IndexOf(word, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    static bool AnyOre(HashSet<string> items)
    {
        foreach (string item in items)
            if (IsOre(item)) return true;
        return false;
    }

    static string ItemOf(Pickable p) => p.m_itemPrefab ? p.m_itemPrefab.name : "";

    // A tamed animal is somebody's stock, not game.
    public static bool IsHuntable(Character c, HashSet<string> filter = null)
    {
        if (!c || c.IsPlayer() || c.IsTamed()) return false;
        string name = Utils.GetPrefabName(c.gameObject);
        return Hunt.Contains(name) && (filter == null || filter.Count == 0 || filter.Contains(name));
    }

    // --- searches ---

    // Roots of the networked objects with a collider within radius, each once.
    static List<ZNetView> Scan(Vector3 center, float radius)
    {
        s_found.Clear();
        s_seen.Clear();
        // Every layer: drops, plants, rocks and chests do not share one.
        int n = Physics.OverlapSphereNonAlloc(center, radius, s_hits, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            ZNetView nv = s_hits[i].GetComponentInParent<ZNetView>();
            if (nv && nv.IsValid() && s_seen.Add(nv.GetInstanceID())) s_found.Add(nv);
        }
        return s_found;
    }

    public static GameObject FindResource(Mode mode, Vector3 anchor, Vector3 from, float radius, int tier,
        HashSet<string> filter, Func<GameObject, bool> skip)
    {
        Role want = mode == Mode.Chop ? Role.Axe : Role.Pickaxe;
        bool any = filter == null || filter.Count == 0;
        GameObject best = null;
        float bestDist = float.MaxValue;
        foreach (ZNetView nv in Scan(anchor, radius))
        {
            GameObject go = nv.gameObject;
            if (!RoleFor(go, out Role role) || role != want || MinToolTier(go) > tier || skip(go)) continue;
            HashSet<string> drops = DropNames(go);
            // With no kind chosen, chopping takes any tree while mining takes only ore, not
            // plain stone.
            if (any ? mode == Mode.Mine && !AnyOre(drops) : !filter.Overlaps(drops)) continue;
            float d = Vector3.Distance(go.transform.position, from);
            if (d < bestDist)
            {
                best = go;
                bestDist = d;
            }
        }
        return best;
    }

    public static GameObject FindRemains(Vector3 pos, Role role, int tier, HashSet<int> remains, Func<GameObject, bool> skip)
    {
        if (remains == null || remains.Count == 0) return null;
        GameObject best = null;
        float bestDist = float.MaxValue;
        foreach (ZNetView nv in Scan(pos, RemainsRadius))
        {
            GameObject go = nv.gameObject;
            if (!remains.Contains(nv.GetZDO().GetPrefab()) || skip(go)) continue;
            if (!RoleFor(go, out Role r) || r != role || MinToolTier(go) > tier) continue;
            float d = Vector3.Distance(go.transform.position, pos);
            if (d < bestDist)
            {
                best = go;
                bestDist = d;
            }
        }
        return best;
    }

    public static GameObject FindSame(int prefabHash, Vector3 origin, float radius, Vector3 from, int tier, Func<GameObject, bool> skip)
    {
        GameObject best = null;
        float bestDist = float.MaxValue;
        foreach (ZNetView nv in Scan(origin, radius))
        {
            GameObject go = nv.gameObject;
            if (nv.GetZDO().GetPrefab() != prefabHash || skip(go)) continue;
            if (RoleFor(go, out _) && MinToolTier(go) > tier) continue;
            Pickable p = go.GetComponent<Pickable>();
            if (p && !p.CanBePicked()) continue;
            Character c = go.GetComponent<Character>();
            if (c && c.IsDead()) continue;
            float d = Vector3.Distance(go.transform.position, from);
            if (d < bestDist)
            {
                best = go;
                bestDist = d;
            }
        }
        return best;
    }

    // The point of the target's solid colliders a swing from here would land on. Parts far above
    // or below the helper's feet count as farther away, so low parts are worked first.
    public static Vector3 ClosestPoint(GameObject target, Vector3 from, float y, HashSet<Collider> exclude, out Collider col)
    {
        col = null;
        Vector3 best = target.transform.position;
        float bestScore = float.MaxValue;
        foreach (Collider c in target.GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c.isTrigger || exclude.Contains(c)) continue;
            Vector3 p = c.ClosestPoint(from);
            float above = p.y - (y + 2f);
            float below = y - 0.3f - p.y;
            float score = Utils.DistanceXZ(p, from) + Mathf.Max(0f, above) + Mathf.Max(0f, below);
            if (score < bestScore)
            {
                best = p;
                bestScore = score;
                col = c;
            }
        }
        return best;
    }

    public static Pickable FindPickable(Mode mode, Vector3 anchor, Vector3 from, float radius, HashSet<string> filter,
        Func<GameObject, bool> skip, out bool waiting)
    {
        waiting = false;
        if (mode != Mode.Gather && mode != Mode.Mine) return null;
        bool any = filter == null || filter.Count == 0;
        Pickable best = null;
        float bestDist = float.MaxValue;
        foreach (ZNetView nv in Scan(anchor, radius))
        {
            Pickable p = nv.GetComponent<Pickable>();
            if (!p) continue;
            string item = ItemOf(p);
            bool plant = Gather.Contains(Utils.GetPrefabName(p.gameObject));
            bool wanted = mode == Mode.Gather
                ? plant && (any || filter.Contains(item))
                // Mining also takes the stones and ore lying loose, which need no pickaxe.
                : !plant && item.Length > 0 && (any ? item == "Stone" || IsOre(item) : filter.Contains(item));
            if (!wanted) continue;
            if (!p.CanBePicked())
            {
                // Picked bushes grow back; the helper waits by them instead of giving up, even
                // by the one it has just picked and skips for now.
                waiting = true;
                continue;
            }
            if (skip(p.gameObject)) continue;
            float d = Vector3.Distance(p.transform.position, from);
            if (d < bestDist)
            {
                best = p;
                bestDist = d;
            }
        }
        return best;
    }

    // How far the pickable's colliders reach out from its centre on the ground, so the helper
    // stops at the edge of a wide bush rather than walking into it.
    public static float PickableRadius(Pickable p)
    {
        string key = Utils.GetPrefabName(p.gameObject);
        if (s_pickRadius.TryGetValue(key, out float r)) return r;
        Vector3 c = p.transform.position;
        r = 0f;
        foreach (Collider col in p.GetComponentsInChildren<Collider>(true))
        {
            Bounds b = col.bounds;
            foreach (Vector3 dir in s_compass) r = Mathf.Max(r, Utils.DistanceXZ(b.ClosestPoint(c + dir * 50f), c));
        }
        return s_pickRadius[key] = Mathf.Min(r, MaxPickRadius);
    }

    public static ItemDrop FindItem(Vector3 center, float radius, Inventory bag, Func<GameObject, bool> skip,
        HashSet<string> ignore, Vector3 from)
    {
        ItemDrop best = null;
        float bestDist = float.MaxValue;
        foreach (ZNetView nv in Scan(center, radius))
        {
            ItemDrop drop = nv.GetComponent<ItemDrop>();
            if (!drop || skip(drop.gameObject)) continue;
            if (ignore != null && ignore.Contains(Utils.GetPrefabName(drop.gameObject))) continue;
            if (bag != null && !bag.CanAddItem(drop.m_itemData)) continue;
            float d = Vector3.Distance(drop.transform.position, from);
            if (d < bestDist)
            {
                best = drop;
                bestDist = d;
            }
        }
        return best;
    }

    public static GameObject FindSpawner(Vector3 anchor, float radius, Vector3 from, Func<GameObject, bool> skip)
    {
        GameObject best = null;
        float bestDist = float.MaxValue;
        foreach (ZNetView nv in Scan(anchor, radius))
        {
            if (!nv.GetComponent<SpawnArea>() || skip(nv.gameObject)) continue;
            float d = Vector3.Distance(nv.transform.position, from);
            if (d < bestDist)
            {
                best = nv.gameObject;
                bestDist = d;
            }
        }
        return best;
    }

    public static Component FindLoot(Vector3 anchor, float radius, Vector3 from, HashSet<string> ignore,
        Func<GameObject, bool> skip, out LootKind kind)
    {
        kind = LootKind.Valuable;
        Component best = null;
        float bestDist = float.MaxValue;
        foreach (ZNetView nv in Scan(anchor, radius))
        {
            GameObject go = nv.gameObject;
            if (skip(go)) continue;
            Component found = null;
            LootKind k = LootKind.Valuable;
            Container chest = go.GetComponent<Container>();
            Destructible d = go.GetComponent<Destructible>();
            Pickable p = go.GetComponent<Pickable>();
            if (chest)
            {
                // Never what players built or lost: their chests and tombstones stay theirs.
                Piece piece = go.GetComponent<Piece>();
                if (Cfg.LootContainers && !(piece && piece.IsPlacedByPlayer()) && !go.GetComponent<TombStone>())
                {
                    found = chest;
                    k = LootKind.Container;
                }
            }
            else if (d && d.m_destructibleType == DestructibleType.Default && !go.GetComponent<SpawnArea>())
            {
                // A pot is worth breaking only for something not on the ignore list.
                foreach (string item in DropNames(go))
                    if (ignore == null || !ignore.Contains(item))
                    {
                        found = d;
                        k = LootKind.Breakable;
                        break;
                    }
            }
            else if (p && p.CanBePicked() && !Gather.Contains(Utils.GetPrefabName(go)))
            {
                string item = ItemOf(p);
                if (item.Length > 0 && (ignore == null || !ignore.Contains(item))) found = p;
            }
            if (!found) continue;
            float dist = Vector3.Distance(go.transform.position, from);
            if (dist < bestDist)
            {
                best = found;
                bestDist = dist;
                kind = k;
            }
        }
        return best;
    }
}

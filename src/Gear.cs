/*
 * Chooses and equips a helper's gear from his own inventory. EquipArmor fills each armor slot with
 * its strongest usable piece. EnsureRole picks a weapon for a role through Best and Score, equips
 * it, adds the best ammo for a ranged role and a shield for combat, then calls MarkChanged once.
 * Score relies on IsCombatWeapon, IsRangedWeapon and BestAmmo, and BestAmmo weighs ammo by
 * DamageAgainst, which applies the target's damage modifiers. Gunsmith guns are read through their
 * custom data, so whatever is loaded decides whether a gun counts as a shotgun.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Mivovia;

// Equipment choices for a helper.
internal static class Gear
{
    /// <summary>
    /// Key in an item's custom data that holds its loaded barrels as Class:Value entries separated
    /// by semicolons.
    /// </summary>
    private const string BarrelsKey = "blunderbuss_barrels";
    /// <summary>
    /// Prefab name that marks slug ammo, compared both with a barrel's class and with an ammo
    /// item's drop prefab.
    /// </summary>
    private const string SlugPrefab = "BlunderbussSlug";

    /// <summary>
    /// Armor slots EquipArmor fills, with one pass over the bag for each type.
    /// </summary>
    private static readonly ItemDrop.ItemData.ItemType[] s_armorTypes =
    {
        ItemDrop.ItemData.ItemType.Helmet,
        ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs,
        ItemDrop.ItemData.ItemType.Shoulder
    };

    /// <summary>
    /// Resolved once by name through Harmony's AccessTools, so MarkChanged can call
    /// Inventory.Changed by reflection; both arguments are passed as false.
    /// </summary>
    private static readonly MethodInfo s_changed = AccessTools.Method(typeof(Inventory), "Changed");

    public static void MarkChanged(Inventory inv)
    {
        s_changed.Invoke(inv, new object[] { false, false });
    }

    /// <summary>
    /// Items without durability are always usable; worn items count only while durability is above
    /// zero, so a broken piece is never chosen.
    /// </summary>
    private static bool Usable(ItemDrop.ItemData item)
    {
        return !item.m_shared.m_useDurability || item.m_durability > 0f;
    }

    /// <summary>
    /// Returns true if at least one slot changed. For each armor type a piece scores its armor
    /// times ten plus its quality, so armor 14 at quality 1 (141) beats armor 12 at quality 4
    /// (124), and on a tie the first item found stays. Nothing is equipped when the best piece is
    /// already worn or EquipItem returns false.
    /// </summary>
    public static bool EquipArmor(MivoviaNpc npc)
    {
        Inventory inv = npc.Bag;
        if (inv == null)
        {
            return false;
        }
        bool changed = false;
        foreach (ItemDrop.ItemData.ItemType type in s_armorTypes)
        {
            ItemDrop.ItemData best = null;
            float bestScore = float.MinValue;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_shared.m_itemType != type || !Usable(item))
                {
                    continue;
                }
                float score = item.GetArmor() * 10f + item.m_quality;
                if (score > bestScore)
                {
                    best = item;
                    bestScore = score;
                }
            }
            ItemDrop.ItemData worn = npc.SlotOf(type);
            if (best != null && best != worn && npc.EquipItem(best, false))
            {
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Melee test: a usable one- or two-handed weapon whose skill is not bows, magic, pickaxes,
    /// crossbows or fishing, and whose attack exists and is not a projectile attack.
    /// </summary>
    public static bool IsCombatWeapon(ItemDrop.ItemData item)
    {
        if (!item.IsWeapon() || !Usable(item))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                break;
            default:
                return false;
        }
        switch (item.m_shared.m_skillType)
        {
            case Skills.SkillType.Bows:
            case Skills.SkillType.ElementalMagic:
            case Skills.SkillType.BloodMagic:
            case Skills.SkillType.Pickaxes:
            case Skills.SkillType.Crossbows:
            case Skills.SkillType.Fishing:
                return false;
        }
        return item.m_shared.m_attack != null && item.m_shared.m_attack.m_attackType != Attack.AttackType.Projectile;
    }

    /// <summary>
    /// Accepts only usable bows and crossbows that fire projectiles and name an ammo type, which
    /// BestAmmo needs in order to find a stack.
    /// </summary>
    public static bool IsRangedWeapon(ItemDrop.ItemData item)
    {
        if (!item.IsWeapon() || !Usable(item))
        {
            return false;
        }
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_skillType != Skills.SkillType.Bows && shared.m_skillType != Skills.SkillType.Crossbows)
        {
            return false;
        }
        return shared.m_attack != null && shared.m_attack.m_attackType == Attack.AttackType.Projectile
            && !string.IsNullOrEmpty(shared.m_ammoType);
    }

    // Class:Value pairs loaded into a Gunsmith gun. Empty means an empty gun.
    private static string[] LoadedBarrels(ItemDrop.ItemData gun)
    {
        if (gun == null || gun.m_customData == null
            || !gun.m_customData.TryGetValue(BarrelsKey, out string barrels) || string.IsNullOrEmpty(barrels))
        {
            return Array.Empty<string>();
        }
        // Empty segments are dropped, so "BlunderbussSlug:1;;X:2" gives two entries.
        return Array.FindAll(barrels.Split(';'), s => s.Length > 0);
    }

    private static string PrefabOf(ItemDrop.ItemData item)
    {
        // Gives an empty string when the item is null or has no drop prefab, and that string never
        // matches SlugPrefab.
        return item?.m_dropPrefab ? item.m_dropPrefab.name : "";
    }

    // How a gun behaves depends on what is loaded: slugs shoot straight with
    // no spread, shot fans out. Nothing loaded is judged by its best ammo.
    public static bool IsShotgun(ItemDrop.ItemData item, Inventory bag = null)
    {
        // Single-projectile weapons are never shotguns.
        if (item.m_shared.m_attack.m_projectiles <= 1)
        {
            return false;
        }
        string[] loaded = LoadedBarrels(item);
        if (loaded.Length != 0)
        {
            // Only the first loaded barrel decides, by its class.
            return loaded[0].Split(':')[0] != SlugPrefab;
        }
        // With no bag, PrefabOf(null) is empty, so an unloaded multi-projectile gun counts as a
        // shotgun; with a bag it counts as one unless its best ammo is a slug.
        return PrefabOf(bag == null ? null : BestAmmo(bag, item)) != SlugPrefab;
    }

    /// <summary>
    /// Multiplier for a damage modifier: immune and ignored types deal nothing, the resistances
    /// give 0.75, 0.5 or 0.25, the weaknesses give 1.25, 1.5 or 2, and any other value leaves
    /// damage unchanged.
    /// </summary>
    private static float Factor(HitData.DamageModifier m)
    {
        switch (m)
        {
            case HitData.DamageModifier.Resistant: return 0.5f;
            case HitData.DamageModifier.VeryResistant: return 0.25f;
            case HitData.DamageModifier.Weak: return 1.5f;
            case HitData.DamageModifier.VeryWeak: return 2f;
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: return 0f;
            case HitData.DamageModifier.SlightlyResistant: return 0.75f;
            case HitData.DamageModifier.SlightlyWeak: return 1.25f;
            default: return 1f;
        }
    }

    /// <summary>
    /// Estimates what a damage set does to a target. Without a target it is the plain total. With
    /// one, each typed damage is scaled by the target's modifier and m_damage is added unscaled.
    /// Example: 20 slash against Resistant plus 10 fire against Weak gives 10 + 15 = 25.
    /// </summary>
    private static float DamageAgainst(HitData.DamageTypes d, Character target)
    {
        if (!target)
        {
            return d.GetTotalDamage();
        }
        HitData.DamageModifiers mods = target.m_damageModifiers;
        return d.m_blunt * Factor(mods.GetModifier(HitData.DamageType.Blunt))
            + d.m_slash * Factor(mods.GetModifier(HitData.DamageType.Slash))
            + d.m_pierce * Factor(mods.GetModifier(HitData.DamageType.Pierce))
            + d.m_fire * Factor(mods.GetModifier(HitData.DamageType.Fire))
            + d.m_frost * Factor(mods.GetModifier(HitData.DamageType.Frost))
            + d.m_lightning * Factor(mods.GetModifier(HitData.DamageType.Lightning))
            + d.m_poison * Factor(mods.GetModifier(HitData.DamageType.Poison))
            + d.m_spirit * Factor(mods.GetModifier(HitData.DamageType.Spirit))
            + d.m_damage;
    }

    // Best stack the bag holds for this weapon, by what it does to the target.
    public static ItemDrop.ItemData BestAmmo(Inventory inv, ItemDrop.ItemData weapon, Character target = null)
    {
        if (inv == null || weapon == null)
        {
            return null;
        }
        string wanted = weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(wanted))
        {
            return null;
        }
        // The pellet count is at least one, so a weapon with zero projectiles still scores ammo at
        // the ammo's own damage.
        int pellets = Mathf.Max(1, weapon.m_shared.m_attack.m_projectiles);
        ItemDrop.ItemData best = null;
        // Starting below zero lets ammo that scores zero against an immune target still be
        // returned.
        float bestScore = -1f;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            // Equipable and non-equipable ammo both compete here; EnsureRole later equips only the
            // equipable kind.
            if (t != ItemDrop.ItemData.ItemType.Ammo && t != ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            {
                continue;
            }
            if (item.m_shared.m_ammoType != wanted)
            {
                continue;
            }
            // Slugs count once and other ammo once per pellet: with six projectiles, shot of 10
            // scores 60 and beats a slug of 40.
            float score = DamageAgainst(item.GetDamage(), target)
                * (PrefabOf(item) == SlugPrefab ? 1 : pellets);
            if (score > bestScore)
            {
                best = item;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Ranks an item for a role; -1 marks an item that does not fit, and Best never picks such an
    /// item.
    /// </summary>
    private static float Score(ItemDrop.ItemData item, Role role, Inventory inv)
    {
        HitData.DamageTypes d = item.GetDamage();
        switch (role)
        {
            case Role.Axe:
                // Tool tier outweighs damage: tier 2 with chop 40 scores 2040, above tier 1 with
                // chop 90 at 1090.
                return item.m_shared.m_skillType == Skills.SkillType.Axes && item.IsWeapon() && Usable(item)
                    ? item.m_shared.m_toolTier * 1000f + d.m_chop : -1f;
            case Role.Pickaxe:
                return item.m_shared.m_skillType == Skills.SkillType.Pickaxes && item.IsWeapon() && Usable(item)
                    ? item.m_shared.m_toolTier * 1000f + d.m_pickaxe : -1f;
            case Role.Ranged:
            {
                if (!IsRangedWeapon(item))
                {
                    return -1f;
                }
                ItemDrop.ItemData ammo = BestAmmo(inv, item);
                // With ammo, weapon and ammo damage are added and then multiplied by the
                // projectile count. Without ammo, a gun with loaded barrels still scores its own
                // damage per projectile, and any other weapon is unfit.
                return ammo == null
                    ? (LoadedBarrels(item).Length > 0
                        ? d.GetTotalDamage() * Mathf.Max(1, item.m_shared.m_attack.m_projectiles) : -1f)
                    : (d.GetTotalDamage() + ammo.GetDamage().GetTotalDamage())
                        * Mathf.Max(1, item.m_shared.m_attack.m_projectiles);
            }
            // Combat and any other role use melee damage with chop, pickaxe and m_nonPlayer left
            // out; axes keep 80 percent, so an axe with 50 scores 40 and loses to a sword with 45.
            default:
                if (!IsCombatWeapon(item))
                {
                    return -1f;
                }
                float melee = d.GetTotalDamage() - d.m_chop - d.m_pickaxe - d.m_nonPlayer;
                return item.m_shared.m_skillType == Skills.SkillType.Axes ? melee * 0.8f : melee;
        }
    }

    /// <summary>
    /// Returns the highest-scoring item for the role, or null when no item scores above -1; ties
    /// keep the first item found.
    /// </summary>
    public static ItemDrop.ItemData Best(Inventory inv, Role role)
    {
        if (inv == null)
        {
            return null;
        }
        ItemDrop.ItemData best = null;
        float bestScore = -1f;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            float score = Score(item, role, inv);
            if (score > bestScore)
            {
                best = item;
                bestScore = score;
            }
        }
        return best;
    }

    // Tool tier the bag holds for a role, -1 if it holds no such tool.
    public static int ToolTier(Inventory inv, Role role)
    {
        // Ranged and combat roles also report the tier of their chosen weapon.
        ItemDrop.ItemData item = Best(inv, role);
        return item == null ? -1 : item.m_shared.m_toolTier;
    }

    // Put the right tool in the right slot, restock arrows, root in a shield.
    public static bool EnsureRole(MivoviaNpc npc, Role role, Character target = null)
    {
        Inventory inv = npc.Bag;
        // Returns false only when there is no bag or the helper is mid-attack; every other path
        // returns true, whether or not anything changed.
        if (inv == null || npc.InAttack())
        {
            return false;
        }
        ItemDrop.ItemData weapon = Best(inv, role);
        if (weapon == null && role == Role.Combat)
        {
            // Carrying only a bow or an axe, he fights with it; bare-handed is
            // the last resort.
            weapon = Best(inv, Role.Ranged) ?? Best(inv, Role.Axe);
        }
        bool changed = false;
        // Equips only when the weapon is in neither hand, so repeated calls do nothing once it is
        // held.
        if (weapon != null && npc.Right != weapon && npc.Left != weapon)
        {
            changed |= npc.EquipItem(weapon, false);
        }
        else if (weapon == null && role == Role.Combat && (npc.Right != null || npc.Left?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow))
        {
            // Unarmed: the tool, or a bow in the left hand, goes back in the bag.
            npc.UnequipItem(npc.Right ?? npc.Left, false);
            changed = true;
        }
        if (role == Role.Ranged && weapon != null)
        {
            ItemDrop.ItemData ammo = BestAmmo(inv, weapon, target);
            // Passing the target lets the ammo choice follow its resistances; AmmoNonEquipable
            // stacks can win BestAmmo here but are never equipped.
            if (ammo != null && npc.Ammo != ammo && ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            {
                changed |= npc.EquipItem(ammo, false);
            }
        }
        ItemDrop.ItemData right = npc.Right;
        // Evaluated after the weapon step: a shield fits only when the left hand holds no bow and
        // the right hand is empty or holds a one-handed weapon.
        bool shieldFits = npc.Left?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow
            && (right == null || right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon);
        if (role == Role.Combat && shieldFits)
        {
            ItemDrop.ItemData shield = null;
            // Starting at zero means a shield with no block power is never equipped; the usable
            // shield with the highest block power wins.
            float bestBlock = 0f;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield || !Usable(item))
                {
                    continue;
                }
                float block = item.GetBaseBlockPower();
                if (block > bestBlock)
                {
                    bestBlock = block;
                    shield = item;
                }
            }
            if (shield != null && npc.Left != shield)
            {
                changed |= npc.EquipItem(shield, false);
            }
        }
        // The inventory is marked changed once, after all equips are done.
        if (changed)
        {
            MarkChanged(inv);
        }
        return true;
    }

    public static float AttackRange(MivoviaNpc npc)
    {
        // Falls back to 1.5 when there is no weapon or attack; otherwise the weapon's range is
        // clamped, so 6 becomes 4 and 0.5 becomes 1.
        ItemDrop.ItemData item = npc.GetCurrentWeapon();
        if (item == null || item.m_shared.m_attack == null)
        {
            return 1.5f;
        }
        return Mathf.Clamp(item.m_shared.m_attack.m_attackRange, 1f, 4f);
    }
}

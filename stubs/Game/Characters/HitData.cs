// Stand-in for the game's HitData: one hit (its damage by type, where, who) with resistances and armour.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    // By id rather than by reference, so the attacker may be gone by the time the hit lands.
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    // Armour takes its value off a big hit, but below twice its value a hit falls off with the
    // square, so armour never lets a small hit through whole nor stops it dead.
    public static float ApplyArmor(float damage, float armor)
    {
        if (armor <= 0f || damage <= 0f) return damage;
        return damage < armor * 2f ? damage * damage / (armor * 4f) : damage - armor;
    }

    // Armour works on the hit as a whole; each damage type keeps its share.
    public void ApplyArmor(float armor)
    {
        float total = m_damage.m_damage + m_damage.GetTotalPhysicalDamage() + m_damage.GetTotalElementalDamage();
        if (total <= 0f) return;
        m_damage.Modify(ApplyArmor(total, armor) / total);
    }

    public void ApplyResistance(DamageModifiers mods)
    {
        m_damage.m_blunt *= Factor(mods.m_blunt);
        m_damage.m_slash *= Factor(mods.m_slash);
        m_damage.m_pierce *= Factor(mods.m_pierce);
        m_damage.m_fire *= Factor(mods.m_fire);
        m_damage.m_frost *= Factor(mods.m_frost);
        m_damage.m_lightning *= Factor(mods.m_lightning);
        m_damage.m_poison *= Factor(mods.m_poison);
        m_damage.m_spirit *= Factor(mods.m_spirit);
    }

    public static float Factor(DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }

    public enum DamageType
    {
        Blunt,
        Slash,
        Pierce,
        Chop,
        Pickaxe,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    // One entry of an armour piece's resistances (SharedData.m_damageModifiers).
    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                default: return m_spirit;
            }
        }

        public void Apply(List<DamageModPair> pairs)
        {
            foreach (DamageModPair pair in pairs)
            {
                switch (pair.m_type)
                {
                    case DamageType.Blunt: Combine(ref m_blunt, pair.m_modifier); break;
                    case DamageType.Slash: Combine(ref m_slash, pair.m_modifier); break;
                    case DamageType.Pierce: Combine(ref m_pierce, pair.m_modifier); break;
                    case DamageType.Chop: Combine(ref m_chop, pair.m_modifier); break;
                    case DamageType.Pickaxe: Combine(ref m_pickaxe, pair.m_modifier); break;
                    case DamageType.Fire: Combine(ref m_fire, pair.m_modifier); break;
                    case DamageType.Frost: Combine(ref m_frost, pair.m_modifier); break;
                    case DamageType.Lightning: Combine(ref m_lightning, pair.m_modifier); break;
                    case DamageType.Poison: Combine(ref m_poison, pair.m_modifier); break;
                    default: Combine(ref m_spirit, pair.m_modifier); break;
                }
            }
        }

        // Worn pieces only ever add to what the body has: a normal slot takes the piece's value,
        // otherwise the one letting less damage through wins.
        private static void Combine(ref DamageModifier current, DamageModifier piece)
        {
            if (piece == DamageModifier.Normal) return;
            if (current == DamageModifier.Normal || Factor(piece) < Factor(current)) current = piece;
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
        // Only hurts creatures, never players.
        public float m_nonPlayer;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_chop + m_pickaxe + m_nonPlayer;
        }

        // What a character (not a tree or a rock) loses from the hit.
        public float GetCharacterDamage(bool isPlayer)
        {
            return m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + (isPlayer ? 0f : m_nonPlayer);
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
            m_nonPlayer *= multiplier;
        }

        public void Add(DamageTypes other)
        {
            m_damage += other.m_damage;
            m_blunt += other.m_blunt;
            m_slash += other.m_slash;
            m_pierce += other.m_pierce;
            m_chop += other.m_chop;
            m_pickaxe += other.m_pickaxe;
            m_fire += other.m_fire;
            m_frost += other.m_frost;
            m_lightning += other.m_lightning;
            m_poison += other.m_poison;
            m_spirit += other.m_spirit;
            m_nonPlayer += other.m_nonPlayer;
        }
    }
}

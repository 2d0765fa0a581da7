// Stand-in for the game's Attack: one swing or shot of a weapon, from its start to the moment it hits.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    private static readonly Collider[] s_hits = new Collider[128];
    private static int s_meleeMask;
    private static int s_terrainLayer = -1;

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    // Seconds from the start to the moment the blow lands or the shot leaves, and to the end of the attack.
    public float m_hitTime = 0.35f;
    public float m_duration = 0.8f;

    public float m_attackRange = 1.5f;
    // The arc in front (degrees) a melee blow covers.
    public float m_attackAngle = 90f;
    public GameObject m_spawnOnHitTerrain;

    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public int m_projectiles = 1;
    // Spread of each projectile off the aim, in degrees.
    public float m_projectileAccuracy;
    public float m_launchAngle;

    public bool m_bowDraw;
    public float m_drawDurationMin = 1f;
    public string m_drawAnimationState = "";
    public AnimationCurve m_drawVelocityCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public string m_reloadAnimation = "";

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;
    private float m_time;
    private bool m_hitDone;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// Only ammo is checked. No stamina is checked or spent, unlike the game, whose attack start
    /// refuses the attack or charges the attacker's stamina.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, float drawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_attackDrawPercentage = drawPercentage;
        m_time = 0f;
        m_hitDone = false;
        if (m_attackType == AttackType.Projectile && NeedsAmmo(weapon))
        {
            m_ammoItem = FindAmmo(character, weapon);
            if (m_ammoItem == null) return false;
        }
        return true;
    }

    // A bow can only be drawn with arrows to put on it.
    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon)
    {
        return !NeedsAmmo(weapon) || FindAmmo(character, weapon) != null;
    }

    private static bool NeedsAmmo(ItemDrop.ItemData weapon) => !string.IsNullOrEmpty(weapon.m_shared.m_ammoType);

    // The equipped ammo when it fits, else the first fitting stack in the bag.
    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        Inventory inventory = character.GetInventory();
        ItemDrop.ItemData equipped = character.GetAmmoItem();
        if (equipped != null && equipped.m_shared.m_ammoType == weapon.m_shared.m_ammoType && inventory.ContainsItem(equipped)) return equipped;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if ((type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                && item.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return item;
        }
        return null;
    }

    // Advances the attack; false once it is over.
    public bool Update(float dt)
    {
        if (!m_character || m_character.IsDead()) return false;
        m_time += dt;
        // The hit fires once elapsed time reaches m_hitTime. In the game it comes from an
        // animation event, so the animation plays no part in its timing here.
        if (!m_hitDone && m_time >= m_hitTime)
        {
            m_hitDone = true;
            if (m_attackType == AttackType.Projectile) FireProjectiles();
            else DoMeleeAttack();
        }
        return m_time < m_duration;
    }

    private HitData MakeHit(Vector3 point, Vector3 dir, ItemDrop.ItemData ammo)
    {
        HitData hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = point, m_dir = dir, m_toolTier = m_weapon.m_shared.m_toolTier, m_skill = m_weapon.m_shared.m_skillType };
        if (ammo != null) hit.m_damage.Add(ammo.GetDamage());
        hit.m_damage.Modify(m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
        hit.SetAttacker(m_character);
        return hit;
    }

    // Everything within reach inside the arc in front takes the blow once; friends are spared.
    private void DoMeleeAttack()
    {
        if (s_meleeMask == 0)
        {
            s_meleeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character",
                "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            s_terrainLayer = LayerMask.NameToLayer("terrain");
        }
        Transform self = m_character.transform;
        Vector3 origin = m_character.GetCenterPoint();
        Vector3 forward = self.forward;
        forward.y = 0f;
        int count = Physics.OverlapSphereNonAlloc(origin, m_attackRange, s_hits, s_meleeMask, QueryTriggerInteraction.Ignore);
        var done = new HashSet<GameObject>();
        bool terrain = false;
        Vector3 terrainPoint = Vector3.zero;
        for (int i = 0; i < count; i++)
        {
            Collider col = s_hits[i];
            if (col.transform.IsChildOf(self)) continue;
            Vector3 point = col.ClosestPoint(origin);
            Vector3 to = point - origin;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f && Vector3.Angle(forward, to) > m_attackAngle * 0.5f) continue;
            if (col.gameObject.layer == s_terrainLayer)
            {
                terrain = true;
                terrainPoint = point;
                continue;
            }
            GameObject target = Projectile.FindHitObject(col);
            if (!target || !done.Add(target)) continue;
            Character victim = target.GetComponent<Character>();
            if (victim && !BaseAI.IsEnemy(m_character, victim)) continue;
            if (Projectile.DamageObject(target, MakeHit(point, to.sqrMagnitude > 0.01f ? to.normalized : forward, null)))
                m_character.RaiseSkill(m_weapon.m_shared.m_skillType);
        }
        if (done.Count == 0 && terrain) SpawnOnHitTerrain(terrainPoint, m_spawnOnHitTerrain, m_character);
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    private GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
    {
        if (!prefab) return null;
        return UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.LookRotation(character.transform.forward));
    }

    // Out of the eye along the look, lifted by the weapon's launch angle.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        aimDir = m_character.GetLookDir();
        if (aimDir.sqrMagnitude < 0.01f) aimDir = m_character.transform.forward;
        spawnPoint = m_character.m_eye.position + aimDir * 0.5f;
        if (m_launchAngle != 0f) aimDir = Quaternion.AngleAxis(-m_launchAngle, Vector3.Cross(Vector3.up, aimDir)) * aimDir;
    }

    // Each shot uses up one ammo; a drawn bow throws harder the further it is drawn.
    private void FireProjectiles()
    {
        ItemDrop.ItemData ammo = null;
        if (NeedsAmmo(m_weapon))
        {
            ammo = m_ammoItem != null && m_character.GetInventory().ContainsItem(m_ammoItem) ? m_ammoItem : FindAmmo(m_character, m_weapon);
            if (ammo == null) return;
            m_ammoItem = ammo;
            m_character.GetInventory().RemoveItem(ammo, 1);
        }
        Attack ammoAttack = ammo != null && ammo.m_shared.m_attack.m_attackProjectile ? ammo.m_shared.m_attack : null;
        GameObject prefab = ammoAttack != null ? ammoAttack.m_attackProjectile : m_attackProjectile;
        if (!prefab) return;
        float speed = m_projectileVel + (ammoAttack != null ? ammoAttack.m_projectileVel : 0f);
        if (m_bowDraw)
        {
            float min = m_projectileVelMin + (ammoAttack != null ? ammoAttack.m_projectileVelMin : 0f);
            AnimationCurve curve = ammoAttack != null ? ammoAttack.m_drawVelocityCurve : m_drawVelocityCurve;
            speed = Mathf.Lerp(min, speed, curve.Evaluate(m_attackDrawPercentage));
        }
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 dir = aimDir;
            if (m_projectileAccuracy > 0f)
            {
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy), Vector3.up)
                    * Quaternion.AngleAxis(UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy), Vector3.Cross(Vector3.up, aimDir)) * aimDir;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(dir));
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile) projectile.Setup(m_character, dir * speed, MakeHit(spawnPoint, dir, ammo));
        }
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType);
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }

    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile
    }
}

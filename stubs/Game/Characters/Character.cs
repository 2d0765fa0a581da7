// Stand-in for the game's Character: anything alive that walks, takes hits and dies (players, helpers, creatures).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    // Dungeon-like interiors are built far above the world, so height alone tells them apart.
    private const float InteriorHeight = 3000f;
    private const float GroundReach = 0.12f;
    // A one-shot emote counts as playing this long after it was started.
    private const float OneShotEmoteSeconds = 2f;

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_healthKey = "health".GetStableHashCode();
    private static readonly int s_maxHealthKey = "max_health".GetStableHashCode();
    private static readonly int s_emoteTag = ZSyncAnimation.GetHash("emote");
    private static int s_groundMask;

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    // Left alone by every AI's target search.
    public bool m_aiSkipTarget;
    // The health a fresh character starts with (and its maximum until SetMaxHealth says otherwise).
    public float m_health = 10f;
    // Seconds to heal from nothing to full; 0 means no healing over time.
    public float m_regenAllHPTime;
    public HitData.DamageModifiers m_damageModifiers;
    // A single hit taking this share of the maximum health staggers.
    public float m_staggerDamageFactor = 0.4f;

    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_turnSpeed = 300f;
    public float m_jumpForce = 8f;
    // How deep the feet hang below the surface while swimming.
    public float m_swimDepth = 1.4f;

    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;

    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_dead;

    // Seconds since the feet last touched something solid.
    private float m_lastGroundTouch;
    private float m_staggerUntil;
    private int m_emoteSeenID = -1;
    private float m_emoteSeenAt;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        // The AI and the aim look out of the eye; a body built without one sees from head height.
        if (!m_eye)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        }
        if (m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    // Health lives in the ZDO so the host and other peers read the same value.
    protected virtual void Start()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetFloat(s_maxHealthKey, -1f) >= 0f) return;
        zdo.Set(s_maxHealthKey, m_health);
        zdo.Set(s_healthKey, m_health);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void FixedUpdate()
    {
        if (!m_nview.IsValid()) return;
        TrackEmote();
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    // Nothing here runs while attached: whatever holds the character places it.
    public virtual void CustomFixedUpdate(float dt)
    {
        if (!m_nview.IsOwner() || IsAttached()) return;
        UpdateGround(dt);
        if (IsDead()) return;
        UpdateRegen(dt);
        UpdateMotion(dt);
        UpdateRotation(dt);
    }

    private void UpdateGround(float dt)
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        bool touching = false;
        if (!m_body || m_body.linearVelocity.y <= 0.1f)
        {
            Vector3 feet = transform.position;
            foreach (RaycastHit hit in Physics.RaycastAll(feet + Vector3.up * 0.3f, Vector3.down, 0.3f + GroundReach, s_groundMask, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider.transform.IsChildOf(transform)) touching = true;
            }
        }
        m_lastGroundTouch = touching ? 0f : m_lastGroundTouch + dt;
    }

    private void UpdateRegen(float dt)
    {
        if (m_regenAllHPTime <= 0f) return;
        float max = GetMaxHealth();
        float health = GetHealth();
        if (health < max) SetHealth(Mathf.Min(max, health + max / m_regenAllHPTime * dt));
    }

    private void UpdateMotion(float dt)
    {
        if (!m_body) return;
        bool swimming = IsSwimming();
        float speed = swimming ? m_swimSpeed : m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        if (!CanMove() || ShutDoorAhead(dir, speed * dt)) dir = Vector3.zero;
        Vector3 vel = m_body.linearVelocity;
        // In the air the body keeps its momentum.
        if (IsOnGround() || swimming)
        {
            vel.x = dir.x * speed;
            vel.z = dir.z * speed;
        }
        // Water holds the body up with the feet at swim depth; the pull cancels the step's gravity.
        float floatY = WaterLevel() - m_swimDepth;
        if (transform.position.y < floatY) vel.y = Mathf.Clamp((floatY - transform.position.y) * 5f, 0f, 3f) - Physics.gravity.y * dt;
        m_body.linearVelocity = vel;
    }

    // Walls are left to the paths, but a shut door's leaf stops whoever walks into it.
    private bool ShutDoorAhead(Vector3 dir, float step)
    {
        if (dir.sqrMagnitude < 0.0001f) return false;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f, dir, GetRadius() + step, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<Door>()) return true;
        }
        return false;
    }

    private void UpdateRotation(float dt)
    {
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude < 0.0001f) return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look.normalized), m_turnSpeed * dt);
    }

    private static float WaterLevel() => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;

    public static List<Character> GetAllCharacters() => s_characters;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;

    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir() => m_lookDir;

    public void Jump(bool force = false)
    {
        if (!m_body || IsDead() || (!force && (!IsOnGround() || !CanMove()))) return;
        Vector3 vel = m_body.linearVelocity;
        vel.y = m_jumpForce;
        m_body.linearVelocity = vel;
        m_lastGroundTouch = 0.2f;
        if (m_zanim) m_zanim.SetTrigger("jump");
        m_jumpEffects.Create(transform.position, transform.rotation, transform);
    }

    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public bool IsOnGround() => m_lastGroundTouch < 0.2f;

    // Swimming: deeper water than the swim depth, with the body up at the surface.
    public bool IsSwimming()
    {
        float floatY = WaterLevel() - m_swimDepth;
        return ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(transform.position) < floatY && transform.position.y < floatY + 0.3f;
    }

    public bool InInterior() => InInterior(transform.position);
    public static bool InInterior(Vector3 point) => point.y > InteriorHeight;

    public int InNumShipVolumes => Ship.CountVolumesAt(transform.position);

    public Collider GetCollider() => m_collider;
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetHeadPoint() => m_eye.position;
    public float GetRadius() => m_collider ? Mathf.Max(m_collider.bounds.extents.x, m_collider.bounds.extents.z) : 0.5f;

    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public bool CanMove() => !IsDead() && !IsStaggering();

    // Only players attach (chairs, the helm); they override these.
    public virtual bool IsAttached() => false;
    public virtual bool IsAttachedToShip() => false;
    // Nothing but helpers can be made immortal in this stand-in.
    public virtual bool InGodMode() => false;
    // Reloading is the only minor action, and only players and helpers reload.
    public virtual bool InMinorAction() => false;

    public virtual bool InEmote() => GetCurrentAnimHash() == s_emoteTag;

    // The tag of the animation state playing: "emote" while the networked emote runs (a looping one
    // until stopped, a one-shot for a short while after it started), else none.
    public int GetCurrentAnimHash()
    {
        if (!m_nview.IsValid()) return 0;
        TrackEmote();
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetString(ZDOVars.s_emote) == "") return 0;
        bool playing = !zdo.GetBool(ZDOVars.s_emoteOneshot) || Time.time - m_emoteSeenAt < OneShotEmoteSeconds;
        return playing ? s_emoteTag : 0;
    }

    // Notes when the networked emote last changed, which is when a one-shot started playing.
    private void TrackEmote()
    {
        int id = m_nview.GetZDO().GetInt(ZDOVars.s_emoteID);
        if (id == m_emoteSeenID) return;
        m_emoteSeenID = id;
        m_emoteSeenAt = Time.time;
    }

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual string GetHoverText() => GetHoverName();

    // Creatures have no skills: their factor is 0 and nothing raises it. Players override these.
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // A hit's strength varies; practice narrows the spread towards full strength.
    public virtual float GetRandomSkillFactor(Skills.SkillType skill)
    {
        float factor = GetSkillFactor(skill);
        return Random.Range(Mathf.Lerp(0.4f, 0.8f, factor), Mathf.Lerp(0.6f, 1f, factor));
    }

    // A bare body wears nothing; Humanoid adds what is worn.
    public virtual float GetBodyArmor() => 0f;
    protected virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    // On a ship the position is kept relative to it, so the deck carries the character along.
    public virtual bool GetRelativePosition(out ZDOID parent, out string attachJoint, out Vector3 relativePos, out Quaternion relativeRot, out Vector3 relativeVel)
    {
        Ship ship = Ship.ShipAt(transform.position);
        ZNetView shipView = ship ? ship.GetComponent<ZNetView>() : null;
        if (shipView && shipView.IsValid())
        {
            Transform t = ship.transform;
            parent = shipView.GetZDO().m_uid;
            attachJoint = "";
            relativePos = t.InverseTransformPoint(transform.position);
            relativeRot = Quaternion.Inverse(t.rotation) * transform.rotation;
            relativeVel = GetVelocity();
            return true;
        }
        parent = ZDOID.None;
        attachJoint = "";
        relativePos = Vector3.zero;
        relativeRot = Quaternion.identity;
        relativeVel = Vector3.zero;
        return false;
    }

    public float GetMaxHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealthKey, m_health) : m_health;
    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_healthKey, GetMaxHealth()) : m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();

    public void SetMaxHealth(float health)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_maxHealthKey, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void SetHealth(float health)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_healthKey, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    // The hit goes to the owner of the character, who alone changes its health.
    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        HitData.DamageModifiers mods = m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        hit.ApplyResistance(mods);
        // Players wear their armour against every hit; a helper's is applied by the plug-in.
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float damage = InGodMode() ? 0f : hit.m_damage.GetCharacterDamage(IsPlayer());
        if (damage >= GetMaxHealth() * m_staggerDamageFactor) m_staggerUntil = Time.time + 1f;
        SetHealth(GetHealth() - damage);
        OnDamaged(hit);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDamaged(HitData hit)
    {
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (m_zanim && IsStaggering()) m_zanim.SetTrigger("stagger");
        if (m_baseAI) m_baseAI.OnDamaged(hit);
    }

    // The body leaves what it carried and is removed from the world.
    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        CharacterDrop drops = GetComponent<CharacterDrop>();
        if (drops) drops.DropItems(GetCenterPoint());
        m_nview.Destroy();
    }

    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss
    }
}

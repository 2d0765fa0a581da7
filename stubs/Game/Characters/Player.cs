// Stand-in for the game's Player: a person playing, with a name and id, skills, emotes, seats and portals.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_playerNameKey = "playerName".GetStableHashCode();

    public float m_maxCarryWeight = 300f;
    // Seconds a portal takes from stepping in to standing at the other end.
    public float m_teleportTime = 2f;

    private Skills m_skills;

    private bool m_attached;
    private bool m_attachedToShip;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private ShipControlls m_shipControl;

    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    private float m_reloadLeft;
    private bool m_attackHold;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    // The game calls this once the local player stands in the world: it becomes the one this
    // process plays, and carries its id and name in its ZDO for the other peers.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void OnSpawned()
    {
        m_localPlayer = this;
        if (GetPlayerID() == 0) SetPlayerID(ZNet.GetUID(), GetPlayerName());
        ZNet.instance.SetCharacterID(m_nview.GetZDO().m_uid);
        m_teleporting = false;
    }

    // The host may name the player (its profile) before or after spawning.
    public void SetPlayerID(long playerID, string name)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(s_playerNameKey, name);
    }

    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString(s_playerNameKey, "Player") : "Player";

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance)
            {
                best = p;
                bestDistance = d;
            }
        }
        return best;
    }

    public override bool IsPlayer() => true;

    // Only the local player's messages reach the screen.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0f;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills) m_skills.RaiseSkill(skill, value);
    }

    public Skills GetSkills() => m_skills;

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    // The stand-in game has no cutscenes and no building mode.
    public bool InCutscene() => false;
    public bool InPlaceMode() => false;

    private void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        UpdateReload(dt);
        UpdateDraw(dt);
        // Setting off on foot ends sitting and emoting.
        if (m_moveDir.sqrMagnitude > 0.01f)
        {
            if (m_attached) AttachStop();
            if (InEmote()) StopEmote();
        }
    }

    // An attached player is held at the seat; the rest of the step (Character's) does nothing then.
    public override void CustomFixedUpdate(float dt)
    {
        if (m_attached)
        {
            if (!m_attachPoint)
            {
                AttachStop();
            }
            else
            {
                transform.position = m_attachPoint.position;
                transform.rotation = m_attachPoint.rotation;
                if (m_body) m_body.linearVelocity = Vector3.zero;
            }
        }
        base.CustomFixedUpdate(dt);
    }

    // ---- Emotes, shared through the ZDO ----

    public void StartEmote(string emote, bool oneshot = true)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || InAttack() || IsDead()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID) + 1);
        zdo.Set(ZDOVars.s_emote, emote);
        zdo.Set(ZDOVars.s_emoteOneshot, oneshot);
        if (m_zanim)
        {
            if (oneshot) m_zanim.SetTrigger("emote_" + emote);
            else m_zanim.SetBool("emote_" + emote, true);
        }
    }

    protected override void StopEmote()
    {
        string emote = m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_emote) : "";
        base.StopEmote();
        if (m_zanim && emote != "")
        {
            m_zanim.SetBool("emote_" + emote, false);
            m_zanim.SetTrigger("emote_stop");
        }
    }

    // ---- Sitting (chairs, the helm) ----

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        if (m_attached) AttachStop();
        StopEmote();
        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
        SetMoveDir(Vector3.zero);
        if (m_body) m_body.useGravity = false;
        if (m_zanim && m_attachAnimation != "") m_zanim.SetBool(m_attachAnimation, true);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        if (m_zanim && m_attachAnimation != "") m_zanim.SetBool(m_attachAnimation, false);
        if (m_body) m_body.useGravity = true;
        m_attached = false;
        m_attachedToShip = false;
        m_attachPoint = null;
        m_shipControl = null;
    }

    public override bool IsAttached() => m_attached || base.IsAttached();
    public override bool IsAttachedToShip() => m_attached && m_attachedToShip;

    public void StartShipControl(ShipControlls controls)
    {
        AttachStart(controls.m_attachPoint ? controls.m_attachPoint : controls.transform, null, false, false, true, controls.m_attachAnimation, Vector3.back);
        m_shipControl = controls;
    }

    public Ship GetControlledShip() => m_attached && m_shipControl ? m_shipControl.GetShip() : null;

    // ---- Portals ----

    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead()) return false;
        AttachStop();
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < m_teleportTime) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        if (m_body) m_body.linearVelocity = Vector3.zero;
        m_nview.GetZDO().SetPosition(m_teleportTargetPos);
        m_teleporting = false;
    }

    // ---- Attack button: a bow is drawn while it is held and shoots on release; anything else swings ----

    // Host-facing: the attack button went down (true) or up (false).
    public void SetAttackHold(bool hold)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon?.m_shared.m_attack;
        if (attack == null) return;
        if (!attack.m_bowDraw)
        {
            if (hold) StartAttack(null, false);
            return;
        }
        if (hold)
        {
            m_attackHold = !InAttack() && attack.StartDraw(this, weapon);
            return;
        }
        if (m_attackHold && m_attackDrawTime > 0f) StartAttack(null, false);
        m_attackHold = false;
        m_attackDrawTime = 0f;
        if (m_zanim && attack.m_drawAnimationState != "") m_zanim.SetBool(attack.m_drawAnimationState, false);
    }

    private void UpdateDraw(float dt)
    {
        if (!m_attackHold) return;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw)
        {
            m_attackHold = false;
            m_attackDrawTime = 0f;
            return;
        }
        m_attackDrawTime += dt;
        string anim = weapon.m_shared.m_attack.m_drawAnimationState;
        if (m_zanim && anim != "")
        {
            m_zanim.SetBool(anim, true);
            m_zanim.SetFloat("drawpercent", GetAttackDrawPercentage());
        }
    }

    // ---- Crossbows and guns load themselves while held, given ammo ----

    private void UpdateReload(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || IsWeaponLoaded() || InAttack()
            || !weapon.m_shared.m_attack.StartDraw(this, weapon))
        {
            m_reloadLeft = 0f;
            return;
        }
        if (m_reloadLeft <= 0f)
        {
            m_reloadLeft = Mathf.Lerp(weapon.m_shared.m_attack.m_reloadTime, weapon.m_shared.m_attack.m_reloadTime * 0.5f, GetSkillFactor(weapon.m_shared.m_skillType));
            if (m_zanim && weapon.m_shared.m_attack.m_reloadAnimation != "") m_zanim.SetBool(weapon.m_shared.m_attack.m_reloadAnimation, true);
            return;
        }
        m_reloadLeft -= dt;
        if (m_reloadLeft > 0f) return;
        m_reloadLeft = 0f;
        if (m_zanim && weapon.m_shared.m_attack.m_reloadAnimation != "") m_zanim.SetBool(weapon.m_shared.m_attack.m_reloadAnimation, false);
        m_nview.GetZDO().Set(ZDOVars.s_weaponLoaded, true);
    }

    public override bool InMinorAction() => m_reloadLeft > 0f;

    // ---- Death ----

    // A fallen player lies where it fell; coming back is a later part of the game.
    public override void OnDeath()
    {
        m_dead = true;
        AttachStop();
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }
}

// Stand-in for the game's BaseAI: a character's brain; it senses, turns, walks paths and tells friend from foe.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static int s_sightMask;

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 10f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_randomMoveRange = 4f;
    public bool m_avoidWater = true;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    // Some creatures start asleep and wake when hurt or when an enemy comes close.
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    // How long a scare or a hit keeps it alert.
    public float m_alertTime = 20f;

    protected Character m_character;
    protected ZNetView m_nview;

    private List<Vector3> m_path;
    private Vector3 m_pathTarget;
    private float m_pathTime;
    private float m_alertedUntil;
    private Character m_lastAttacker;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_path = new List<Vector3>();
    }

    private void FixedUpdate()
    {
        if (m_nview.IsValid()) UpdateAI(Time.fixedDeltaTime);
    }

    // The shared part of a tick; false when this peer must not think for the character.
    public virtual bool UpdateAI(float dt)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead()) return false;
        if (m_sleeping)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c && !c.IsDead() && IsEnemy(c) && Vector3.Distance(c.transform.position, transform.position) < m_wakeupRange) m_sleeping = false;
            }
        }
        return true;
    }

    public bool IsSleeping() => m_sleeping;
    public bool IsAlerted() => Time.time < m_alertedUntil;

    public void SetAlerted(bool alert)
    {
        m_alertedUntil = alert ? Time.time + m_alertTime : 0f;
    }

    // Called by the character when a hit lands on it.
    public void OnDamaged(HitData hit)
    {
        m_sleeping = false;
        SetAlerted(true);
        Character attacker = hit.GetAttacker();
        if (attacker) m_lastAttacker = attacker;
    }

    public Character GetLastAttacker() => m_lastAttacker;

    // The creature it is after; plain creatures remember who hit them last.
    public virtual Character GetTargetCreature() => m_lastAttacker && !m_lastAttacker.IsDead() ? m_lastAttacker : null;

    public bool HaveTarget() => GetTargetCreature();

    // Players stand together (with what they tamed); the wild does not fight itself, but every wild
    // faction is at odds with the players.
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb) return false;
        return fa == Character.Faction.Players || fb == Character.Faction.Players;
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    // Seen (in range, in the view cone, nothing solid between) or heard (close enough).
    public bool CanSenseTarget(Character target)
    {
        Vector3 eye = m_character.m_eye.position;
        Vector3 to = target.GetCenterPoint() - eye;
        float distance = to.magnitude;
        if (distance < m_hearRange) return true;
        if (distance > m_viewRange) return false;
        Vector3 flat = to;
        flat.y = 0f;
        if (flat.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, flat) > m_viewAngle * 0.5f) return false;
        if (s_sightMask == 0) s_sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        return !Physics.Linecast(eye, target.GetCenterPoint(), s_sightMask, QueryTriggerInteraction.Ignore);
    }

    // The nearest living enemy it can sense.
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsDead() || c.m_aiSkipTarget || !IsEnemy(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance && CanSenseTarget(c))
            {
                best = c;
                bestDistance = d;
            }
        }
        return best;
    }

    // Walks the path to the point; true once there (or when no path leads there at all).
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(point, transform.position) <= dist)
        {
            StopMoving();
            return true;
        }
        // The path is made again when the goal moves or it has grown old.
        if (m_path.Count == 0 || (m_pathTarget - point).sqrMagnitude > 1f || Time.time - m_pathTime > 2f)
        {
            m_pathTarget = point;
            m_pathTime = Time.time;
            if (!Pathfinding.instance.GetPath(transform.position, point, m_path, m_pathAgentType, false, true))
            {
                StopMoving();
                return true;
            }
        }
        while (m_path.Count > 0 && Utils.DistanceXZ(m_path[0], transform.position) < 0.5f) m_path.RemoveAt(0);
        if (m_path.Count == 0)
        {
            StopMoving();
            return true;
        }
        Vector3 dir = m_path[0] - transform.position;
        dir.y = 0f;
        MoveTowards(dir.normalized, run);
        return false;
    }

    public bool HavePath(Vector3 target)
    {
        return Pathfinding.instance.GetPath(transform.position, target, new List<Vector3>(), m_pathAgentType, true, false);
    }

    // Walks straight that way, facing where it goes.
    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        LookTowards(dir);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    public void LookAt(Vector3 point)
    {
        m_character.SetLookDir(point - m_character.m_eye.position);
    }

    public void LookTowards(Vector3 dir)
    {
        m_character.SetLookDir(dir);
    }

    // By the body's facing (it turns towards the look at its own pace), across the ground.
    public bool IsLookingAt(Vector3 point, float minAngle)
    {
        return IsLookingTowards(point - transform.position, minAngle);
    }

    public bool IsLookingTowards(Vector3 dir, float minAngle)
    {
        dir.y = 0f;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        return dir.sqrMagnitude < 0.0001f || Vector3.Angle(forward, dir) < minAngle;
    }

    // A point to stroll to near where it stands, on its own feet's level.
    protected Vector3 RandomPoint(Vector3 around)
    {
        Vector2 offset = Random.insideUnitCircle * m_randomMoveRange;
        Vector3 point = around + new Vector3(offset.x, 0f, offset.y);
        if (ZoneSystem.instance) point.y = ZoneSystem.instance.GetGroundHeight(point);
        return point;
    }
}

// Stand-in for the game's MonsterAI: a creature's own brain. Hostile ones go for the nearest enemy
// they sense and strike once in reach; the rest stroll near home and run from whoever hurt them.
using UnityEngine;

public class MonsterAI : BaseAI
{
    public bool m_hostile = true;
    // Gives up a chase this far from home.
    public float m_chaseRange = 40f;

    private Character m_target;
    private Vector3 m_home;
    private Vector3 m_strollTo;
    private float m_strollTimer;
    private float m_attackCooldown;

    protected override void Awake()
    {
        base.Awake();
        m_home = transform.position;
        m_strollTo = m_home;
    }

    public override Character GetTargetCreature() => m_target;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt) || IsSleeping()) return false;
        m_attackCooldown -= dt;
        if (m_hostile && Hunt(dt)) return true;
        Character attacker = GetLastAttacker();
        if (!m_hostile && IsAlerted() && attacker && !attacker.IsDead())
        {
            Vector3 away = transform.position - attacker.transform.position;
            away.y = 0f;
            MoveTowards(away.normalized, true);
            return true;
        }
        Stroll(dt);
        return true;
    }

    private bool Hunt(float dt)
    {
        if (m_target && (m_target.IsDead() || Vector3.Distance(m_home, m_target.transform.position) > m_chaseRange)) m_target = null;
        if (!m_target) m_target = FindEnemy() ?? base.GetTargetCreature();
        if (!m_target) return false;
        Humanoid body = m_character as Humanoid;
        ItemDrop.ItemData weapon = body ? body.GetCurrentWeapon() : null;
        // Reach is the weapon's attack range plus the target's radius (2.2 + 0.5 = 2.7 m), and the
        // pause after a strike is 1 to 2 random seconds, where the game's monsters use the
        // weapon's AI attack range and interval.
        float reach = (weapon != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f) + m_target.GetRadius();
        LookAt(m_target.GetCenterPoint());
        if (Utils.DistanceXZ(m_target.transform.position, transform.position) > reach)
        {
            MoveTo(dt, m_target.transform.position, reach * 0.8f, true);
            return true;
        }
        StopMoving();
        if (body && m_attackCooldown <= 0f && IsLookingAt(m_target.transform.position, 30f) && body.StartAttack(m_target, false))
            m_attackCooldown = 1f + Random.value;
        return true;
    }

    private void Stroll(float dt)
    {
        m_strollTimer -= dt;
        if (m_strollTimer <= 0f)
        {
            m_strollTimer = Random.Range(4f, 10f);
            m_strollTo = RandomPoint(m_home);
        }
        MoveTo(dt, m_strollTo, 0.5f, false);
    }
}

// Stand-in for the game's Projectile: an arrow, bolt or shot flying under gravity until it strikes something.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    private static int s_rayMask;

    public float m_gravity = 5f;
    public float m_ttl = 10f;
    public EffectList m_hitEffects = new EffectList();

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;
    private float m_age;

    public void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
    }

    // Moved by hand each step, so a fast shot sweeps the whole way it travelled for anything in it.
    private void FixedUpdate()
    {
        if (m_hitData == null) return;
        if (s_rayMask == 0)
        {
            s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net",
                "character_ghost", "hitbox", "character_noenv", "vehicle");
        }
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position;
        Vector3 step = m_vel * dt;
        if (FirstHit(from, step, out RaycastHit hit))
        {
            OnHit(hit.collider, hit.point);
            return;
        }
        transform.position = from + step;
        if (m_vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(m_vel);
        m_age += dt;
        if (m_age > m_ttl) Remove();
    }

    // The shooter and those on its side are flown past.
    private bool FirstHit(Vector3 from, Vector3 step, out RaycastHit first)
    {
        first = default;
        bool any = false;
        foreach (RaycastHit hit in Physics.RaycastAll(from, step, step.magnitude, s_rayMask, QueryTriggerInteraction.Ignore))
        {
            Character c = hit.collider.GetComponentInParent<Character>();
            if (c && m_owner && (c == m_owner || !BaseAI.IsEnemy(m_owner, c))) continue;
            if (!any || hit.distance < first.distance)
            {
                first = hit;
                any = true;
            }
        }
        return any;
    }

    private void OnHit(Collider collider, Vector3 point)
    {
        GameObject target = FindHitObject(collider);
        m_hitData.m_point = point;
        m_hitData.m_dir = m_vel.normalized;
        if (target) DamageObject(target, m_hitData);
        m_hitEffects.Create(point, Quaternion.identity);
        m_hitData = null;
        Remove();
    }

    private void Remove()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) view.Destroy();
        else Destroy(gameObject);
    }

    // What a collider stands for when hit: the networked object it is part of, else its own object.
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }

    // Hands the hit to whatever on the object takes damage; false when nothing does.
    public static bool DamageObject(GameObject target, HitData hit)
    {
        Character character = target.GetComponent<Character>();
        if (character) { character.Damage(hit); return true; }
        TreeBase tree = target.GetComponent<TreeBase>();
        if (tree) { tree.Damage(hit); return true; }
        TreeLog log = target.GetComponent<TreeLog>();
        if (log) { log.Damage(hit); return true; }
        MineRock rock = target.GetComponent<MineRock>();
        if (rock) { rock.Damage(hit); return true; }
        MineRock5 rock5 = target.GetComponent<MineRock5>();
        if (rock5) { rock5.Damage(hit); return true; }
        Destructible destructible = target.GetComponent<Destructible>();
        if (destructible) { destructible.Damage(hit); return true; }
        WearNTear piece = target.GetComponent<WearNTear>();
        if (piece) { piece.Damage(hit); return true; }
        return false;
    }
}

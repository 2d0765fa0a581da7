// Stand-in for the game's TreeBase: a standing tree that is chopped down into a log and a stump.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    public float m_health = 60f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    internal static readonly int s_health = "health".GetStableHashCode();

    private ZNetView m_nview;

    // The wear every resource takes: a blow from a good enough tool with damage of the kind it takes lowers the health kept
    // on its ZDO. True once that health is gone.
    internal static bool Wear(ZNetView nview, EffectList hitEffect, HitData hit, int minToolTier, float damage, float maxHealth)
    {
        if (!nview || !nview.IsValid()) return false;
        hitEffect.Create(hit.m_point, Quaternion.identity, nview.transform);
        if (hit.m_toolTier < minToolTier || damage <= 0f) return false;

        ZDO zdo = nview.GetZDO();
        float health = zdo.GetFloat(s_health, maxHealth) - damage;
        zdo.Set(s_health, health);
        return health <= 0f;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Only chop damage from a good enough tool harms a tree.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Damage(HitData hit)
    {
        if (!Wear(m_nview, m_hitEffect, hit, m_minToolTier, hit.m_damage.m_chop, m_health)) return;

        Vector3 pos = transform.position;
        m_destroyedEffect.Create(pos, transform.rotation, null);
        if (m_stubPrefab) Instantiate(m_stubPrefab, pos, transform.rotation);
        // The trunk falls away from the blow, lying along the ground.
        if (m_logPrefab)
        {
            Vector3 dir = hit.m_dir;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            Instantiate(m_logPrefab, pos + dir.normalized * 3f + Vector3.up * 0.5f, Quaternion.LookRotation(dir.normalized));
        }
        m_dropWhenDestroyed.Drop(pos, 1f);
        m_nview.Destroy();
    }
}

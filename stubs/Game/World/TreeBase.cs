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

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Only chop damage from a good enough tool harms a tree.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f) return;

        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(s_health, m_health) - hit.m_damage.m_chop;
        zdo.Set(s_health, health);
        if (health > 0f) return;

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

// Stand-in for the game's TreeLog: a felled trunk that is chopped into smaller logs and wood.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public int m_minToolTier;
    // Smaller logs this one splits into, one at each point (or one in its place without points).
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = Array.Empty<Transform>();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Damage(HitData hit)
    {
        if (!TreeBase.Wear(m_nview, m_hitEffect, hit, m_minToolTier, hit.m_damage.m_chop, m_health)) return;

        m_destroyedEffect.Create(transform.position, transform.rotation, null);
        if (m_subLogPrefab)
        {
            if (m_subLogPoints.Length == 0) Instantiate(m_subLogPrefab, transform.position, transform.rotation);
            foreach (Transform point in m_subLogPoints) Instantiate(m_subLogPrefab, point.position, point.rotation);
        }
        m_dropWhenDestroyed.Drop(transform.position, 1.5f);
        m_nview.Destroy();
    }
}

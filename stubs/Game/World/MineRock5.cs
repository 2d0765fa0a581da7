// Stand-in for the game's MineRock5: a big deposit made of parts (its child colliders), each mined
// away on its own; the deposit is gone when every part is.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public float m_health = 50f;
    public int m_minToolTier;
    // Rolled once for each part that breaks.
    public DropTable m_dropItems = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;
    private readonly List<Collider> m_areas = new List<Collider>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_areas.AddRange(GetComponentsInChildren<Collider>(true));
        if (!m_nview || !m_nview.IsValid()) return;
        for (int i = 0; i < m_areas.Count; i++)
        {
            if (AreaHealth(i) <= 0f) m_areas[i].gameObject.SetActive(false);
        }
    }

    private int HealthKey(int area) => ("health" + area).GetStableHashCode();
    private float AreaHealth(int area) => m_nview.GetZDO().GetFloat(HealthKey(area), m_health);

    // The blow lands on the live part nearest the hit point.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (hit.m_toolTier < m_minToolTier || hit.m_damage.m_pickaxe <= 0f) return;

        int area = -1;
        float best = float.MaxValue;
        for (int i = 0; i < m_areas.Count; i++)
        {
            if (!m_areas[i].gameObject.activeSelf) continue;
            float d = Vector3.Distance(m_areas[i].bounds.ClosestPoint(hit.m_point), hit.m_point);
            if (d < best)
            {
                best = d;
                area = i;
            }
        }
        if (area < 0) return;

        float health = AreaHealth(area) - hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set(HealthKey(area), health);
        if (health > 0f) return;

        Vector3 center = m_areas[area].bounds.center;
        m_areas[area].gameObject.SetActive(false);
        m_destroyedEffect.Create(center, Quaternion.identity, null);
        m_dropItems.Drop(center, 0.5f);
        if (!m_areas.Exists(a => a.gameObject.activeSelf)) m_nview.Destroy();
    }
}

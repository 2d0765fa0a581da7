// Stand-in for the game's WearNTear: a built piece's health; a broken piece gives back its resources.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 400f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public float GetHealthPercentage()
    {
        return m_nview && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(TreeBase.s_health, m_health) / m_health) : 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float damage = hit.m_damage.GetTotalDamage();
        if (damage <= 0f) return;

        // Here the hit goes straight into the ZDO with no resistances; the game's WearNTear sends
        // the hit to the piece's owner by RPC and applies its damage modifiers first.
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(TreeBase.s_health, m_health) - damage;
        zdo.Set(TreeBase.s_health, health);
        if (health > 0f) return;

        m_destroyedEffect.Create(transform.position, transform.rotation, null);
        if (m_piece)
        {
            foreach (Piece.Requirement req in m_piece.m_resources)
            {
                if (!req.m_recover || !req.m_resItem) continue;
                ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
        m_nview.Destroy();
    }
}

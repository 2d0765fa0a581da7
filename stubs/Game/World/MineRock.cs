// Stand-in for the game's MineRock: a rock that is mined with a pickaxe and breaks into ore or stone.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock : MonoBehaviour
{
    public float m_health = 80f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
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
        if (!TreeBase.Wear(m_nview, m_hitEffect, hit, m_minToolTier, hit.m_damage.m_pickaxe, m_health)) return;

        m_destroyedEffect.Create(transform.position, transform.rotation, null);
        m_dropItems.Drop(transform.position, 1f);
        m_nview.Destroy();
    }
}

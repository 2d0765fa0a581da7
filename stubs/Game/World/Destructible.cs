// Stand-in for the game's Destructible: a breakable thing (pot, bone pile, boulder) with drops.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour
{
    // What breaks it best, for those choosing a tool: a stump wants an axe, a boulder a pickaxe.
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // A stump takes only chopping, a boulder only mining, anything else every kind of damage.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Damage(HitData hit)
    {
        float damage = m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop
            : m_destructibleType == DestructibleType.Rock ? hit.m_damage.m_pickaxe : hit.m_damage.GetTotalDamage();
        if (!TreeBase.Wear(m_nview, m_hitEffect, hit, m_minToolTier, damage, m_health)) return;

        m_destroyedEffect.Create(transform.position, transform.rotation, null);
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_dropWhenDestroyed.Drop(transform.position, 0.5f);
        m_nview.Destroy();
    }
}

public enum DestructibleType
{
    Default,
    Tree,
    Rock
}

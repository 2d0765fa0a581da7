// Stand-in for the game's WeaponLoadState: a crossbow or gun model that shows its loaded or its
// empty look, as its wielder's weapon is loaded or not.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WeaponLoadState : MonoBehaviour
{
    public GameObject m_loaded;
    public GameObject m_unloaded;

    private Humanoid m_owner;

    private void Start()
    {
        m_owner = GetComponentInParent<Humanoid>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Update()
    {
        if (!m_owner || !m_loaded || !m_unloaded) return;
        bool loaded = m_owner.IsWeaponLoaded();
        if (m_loaded.activeSelf != loaded) m_loaded.SetActive(loaded);
        if (m_unloaded.activeSelf == loaded) m_unloaded.SetActive(!loaded);
    }
}

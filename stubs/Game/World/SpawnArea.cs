// Stand-in for the game's creature spawner (a bone pile): while a player is near, it sends out
// creatures, a few at a time.
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    /// <summary>
    /// This stub spawns one fixed prefab; the game's SpawnArea picks from a weighted list of
    /// prefabs, each with its own level range.
    /// </summary>
    public GameObject m_prefab;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 20f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public int m_maxNear = 3;
    public EffectList m_spawnEffects = new EffectList();

    private ZNetView m_nview;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_timer = m_spawnIntervalSec * 0.5f;
    }

    private void Update()
    {
        if (!m_prefab || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_timer -= Time.deltaTime;
        if (m_timer > 0f) return;
        m_timer = m_spawnIntervalSec;
        if (!Player.GetClosestPlayer(transform.position, m_triggerDistance) || CountNear() >= m_maxNear) return;

        Vector2 off = Random.insideUnitCircle * m_spawnRadius;
        Vector3 pos = transform.position + new Vector3(off.x, 0.5f, off.y);
        Instantiate(m_prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        m_spawnEffects.Create(pos, Quaternion.identity, null);
    }

    private int CountNear()
    {
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == m_prefab.name
                && Vector3.Distance(c.transform.position, transform.position) < m_nearRadius) n++;
        }
        return n;
    }
}

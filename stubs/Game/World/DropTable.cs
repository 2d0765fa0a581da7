// Stand-in for the game's DropTable: weighted random item drops of resources and chests.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    // Each entry at most once per roll.
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    // Item prefabs with stack sizes, rolled with UnityEngine.Random (seeded by the host).
    public List<KeyValuePair<GameObject, int>> GetDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int rolls = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool) total += d.m_weight;
            float pick = Random.Range(0f, total);
            int index = 0;
            for (; index < pool.Count - 1; index++)
            {
                pick -= pool[index].m_weight;
                if (pick <= 0f) break;
            }
            DropData drop = pool[index];
            if (drop.m_item) result.Add(new KeyValuePair<GameObject, int>(drop.m_item, Random.Range(drop.m_stackMin, drop.m_stackMax + 1)));
            if (m_oneOfEach) pool.RemoveAt(index);
        }
        return result;
    }

    // Rolls the table and spawns the items on the ground around a point.
    public void Drop(Vector3 position, float radius)
    {
        foreach (KeyValuePair<GameObject, int> drop in GetDropList())
        {
            // A stack bigger than the item allows comes out as several drops.
            for (int left = drop.Value; left > 0;)
            {
                Vector2 off = Random.insideUnitCircle * radius;
                GameObject go = Object.Instantiate(drop.Key, position + new Vector3(off.x, 0.5f, off.y), Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (!item) break;
                item.m_itemData.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                left -= item.m_itemData.m_stack;
            }
        }
    }

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;

        public DropData(GameObject item, int stackMin, int stackMax, float weight = 1f)
        {
            m_item = item;
            m_stackMin = stackMin;
            m_stackMax = stackMax;
            m_weight = weight;
        }
    }
}

// Stand-in for the game's CharacterDrop: what a creature leaves behind when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    // Each drop rolls its chance once, then scatters its amount around the body.
    public void DropItems(Vector3 center)
    {
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            for (int i = 0; i < amount; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
                Instantiate(drop.m_prefab, center + new Vector3(offset.x, 0.3f, offset.y), Quaternion.identity);
            }
        }
    }

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
}

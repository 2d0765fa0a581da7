// Stand-in for the game's CraftingStation: a workbench that recipes need nearby.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public int m_level = 1;

    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    private void Awake()
    {
        s_allStations.Add(this);
    }

    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    public int GetLevel() => m_level;

    public bool InRange(Vector3 point)
    {
        return Vector3.Distance(transform.position, point) <= m_rangeBuild;
    }

    // The best station of this kind whose range covers the point, or null.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        foreach (CraftingStation station in s_allStations)
        {
            if (station.m_name != name || !station.InRange(point)) continue;
            if (!best || station.m_level > best.m_level) best = station;
        }
        return best;
    }
}

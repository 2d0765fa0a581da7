// Stand-in for the game's Pathfinding: there is no navigation mesh, so a path is the straight line,
// cut short where it would lead a walker into water deeper than it can wade.
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding
{
    public static Pathfinding instance = new Pathfinding();

    private const float WadeDepth = 1.2f;
    private const float Step = 1f;

    // The path starts at 'from'. Without requireFullPath a blocked way still gives the part up to
    // the water's edge.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanPath = true)
    {
        path.Clear();
        path.Add(from);
        if (Blocked(from, to, out Vector3 lastDry))
        {
            if (requireFullPath || (lastDry - from).sqrMagnitude < 0.01f)
            {
                path.Clear();
                return false;
            }
            path.Add(lastDry);
            return true;
        }
        path.Add(to);
        return true;
    }

    private static bool Blocked(Vector3 from, Vector3 to, out Vector3 lastDry)
    {
        lastDry = from;
        ZoneSystem zones = ZoneSystem.instance;
        if (!zones) return false;
        Vector3 flat = to - from;
        flat.y = 0f;
        float length = flat.magnitude;
        for (float d = Step; d < length + Step; d += Step)
        {
            Vector3 p = Vector3.Lerp(from, to, Mathf.Min(d, length) / Mathf.Max(length, 0.01f));
            float ground = zones.GetGroundHeight(p);
            if (ground < zones.m_waterLevel - WadeDepth) return true;
            lastDry = new Vector3(p.x, ground, p.z);
        }
        return false;
    }

    public enum AgentType
    {
        Humanoid,
        Wolf,
        TrollSize
    }
}

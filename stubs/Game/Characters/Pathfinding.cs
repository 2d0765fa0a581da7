// Stand-in for the game's Pathfinding: there is no navigation mesh, so a path is the straight line,
// cut short where it would lead a walker into water deeper than it can wade or through a shut door.
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding
{
    public static Pathfinding instance = new Pathfinding();

    private const float WadeDepth = 1.2f;
    private const float Step = 1f;
    // How far short of a shut door a path ends.
    private const float DoorGap = 0.6f;

    // The path starts at 'from'. Without requireFullPath a blocked way still gives the part up to
    // the water's edge or the door.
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
        float door = ShutDoorAlong(from, to);
        for (float d = Step; d < length + Step; d += Step)
        {
            float at = Mathf.Min(d, length);
            Vector3 p = Vector3.Lerp(from, to, at / Mathf.Max(length, 0.01f));
            float ground = zones.GetGroundHeight(p);
            if (ground < zones.m_waterLevel - WadeDepth || at > door - DoorGap) return true;
            // A dungeon's floor is far above the ground, so the path keeps the line's height there.
            lastDry = new Vector3(p.x, Character.InInterior(p) ? p.y : ground, p.z);
        }
        return false;
    }

    // How far along the line, at a walker's knee height, the first shut door's leaf stands (an open
    // leaf has its collider off).
    private static float ShutDoorAlong(Vector3 from, Vector3 to)
    {
        float nearest = float.PositiveInfinity;
        Vector3 up = Vector3.up * 0.5f;
        foreach (RaycastHit hit in Physics.RaycastAll(from + up, to - from, (to - from).magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<Door>()) nearest = Mathf.Min(nearest, hit.distance);
        }
        return nearest;
    }

    public enum AgentType
    {
        Humanoid,
        Wolf,
        TrollSize
    }
}

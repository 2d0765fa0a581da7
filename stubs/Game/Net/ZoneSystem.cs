// Stand-in for the game's ZoneSystem: the world's ground and water heights and the floor under a point.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    // Host-set for the world; the sea surface everywhere.
    public float m_waterLevel = 30f;

    private static int s_solidMask;

    private void Awake()
    {
        instance = this;
        s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p) => Physics.GroundHeight(p.x, p.z);

    // The highest solid surface (ground, rock, building, deck) at p's x/z, searched from heightMargin above p.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        bool found = Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, heightMargin + 1000f, s_solidMask);
        height = found ? hit.point.y : p.y;
        return found;
    }

    // The first solid surface below p.
    public bool FindFloor(Vector3 p, out float height)
    {
        bool found = Physics.Raycast(p, Vector3.down, out RaycastHit hit, 1000f, s_solidMask);
        height = found ? hit.point.y : p.y;
        return found;
    }
}

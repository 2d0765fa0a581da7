// Stand-in for the game's Utils: prefab names of instances and flat distances.
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);

    // Instances are named "<prefab>(Clone)"; a clone of a clone repeats the suffix.
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

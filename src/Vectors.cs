using UnityEngine;

namespace Mivovia;

internal static class Vectors
{
    // Distances and directions on the ground, where height differences only get in the way.
    public static Vector3 Horizontal(this Vector3 v) => new Vector3(v.x, 0f, v.z);
}

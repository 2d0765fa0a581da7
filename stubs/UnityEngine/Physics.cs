// Stand-in for Unity physics: layers, colliders as world-space spheres/boxes/capsules, a height-field ground, queries and simple rigidbodies.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's physics API. Every query collects the enabled colliders on an active object
/// whose layer is in the mask from Engine.s_colliders, and asks each one's Cast or Closest. The
/// calls that want a single hit keep the nearest one. Rigidbodies move only when Physics.Simulate
/// runs. Each step applies gravity and drag, stops character bodies at each other's side and rests
/// bodies on the highest floor below them.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

[Flags]
public enum RigidbodyConstraints
{
    None = 0,
    FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
    FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112,
    FreezeAll = 126,
}

public struct LayerMask
{
    // Fixed numbering chosen for this stand-in; the names are the ones the game and the plug-in ask for.
    private static readonly string[] s_names = new string[32];

    static LayerMask()
    {
        string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "character", "character_net", "character_ghost", "character_noenv", "character_trigger", "hitbox", "piece", "piece_nonsolid",
            "terrain", "static_solid", "Default_small", "vehicle", "item", "effect", "viewblock", "pathblocker",
            "blocker", "smoke", "ragdoll", "Hidden", "", "", "", "",
        };
        Array.Copy(names, s_names, 32);
    }

    private int m_mask;

    public int value { get => m_mask; set => m_mask = value; }

    public static implicit operator int(LayerMask mask) => mask.m_mask;
    public static implicit operator LayerMask(int mask) => new() { m_mask = mask };

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            int layer = NameToLayer(n);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}

public struct Ray
{
    private Vector3 m_direction;

    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }

    public Vector3 origin { get; set; }
    public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
    public Vector3 GetPoint(float distance) => origin + m_direction * distance;
}

public struct RaycastHit
{
    internal Collider m_collider;

    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => m_collider;
    public Transform transform => m_collider ? m_collider.transform : null;
    public Rigidbody rigidbody => m_collider ? m_collider.attachedRigidbody : null;
}

public abstract class Collider : Component
{
    internal bool m_enabled = true;

    public bool enabled { get => m_enabled; set => m_enabled = value; }
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    public Bounds bounds => WorldBounds();

    // Unity answers the point itself when it lies inside.
    public Vector3 ClosestPoint(Vector3 position) => Closest(position);
    public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

    public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
    {
        hit = default;
        if (!Cast(ray.origin, ray.direction, 0f, maxDistance, out float t, out Vector3 n)) return false;
        hit = new RaycastHit { m_collider = this, distance = t, point = ray.GetPoint(t), normal = n };
        return true;
    }

    internal abstract Vector3 Closest(Vector3 p);
    internal abstract Bounds WorldBounds();

    // Sweeps a sphere of radius r (0 for a ray) along unit direction d; t is the distance travelled at first contact.
    internal abstract bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal);

    internal static bool CastSphere(Vector3 c, float radius, Vector3 o, Vector3 d, float max, out float t)
    {
        t = 0f;
        Vector3 oc = o - c;
        float b = Vector3.Dot(oc, d), k = oc.sqrMagnitude - radius * radius;
        if (k <= 0f) return false;
        float h = b * b - k;
        if (h < 0f) return false;
        t = -b - Mathf.Sqrt(h);
        return t >= 0f && t <= max;
    }

    internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float l = ab.sqrMagnitude;
        return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
    }

    internal static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    private Vector3 C => transform.TransformPoint(center);
    private float R => radius * MaxAbs(transform.lossyScale);

    internal override Bounds WorldBounds() => new(C, Vector3.one * (2f * R));

    internal override Vector3 Closest(Vector3 p)
    {
        Vector3 c = C, d = p - c;
        float r = R;
        return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
    }

    internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal)
    {
        Vector3 c = C;
        normal = Vector3.zero;
        if (!CastSphere(c, R + r, o, d, max, out t)) return false;
        normal = (o + d * t - c).normalized;
        return true;
    }
}

// Shared by BoxCollider and MeshCollider, which this stand-in treats as a box.
public abstract class BoxShapeCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    private Vector3 C => transform.TransformPoint(center);
    private Vector3 E => Vector3.Scale(size * 0.5f, Abs(transform.lossyScale));

    internal override Bounds WorldBounds()
    {
        Quaternion q = transform.rotation;
        Vector3 e = E;
        Vector3 ext = Abs(q * Vector3.right) * e.x + Abs(q * Vector3.up) * e.y + Abs(q * Vector3.forward) * e.z;
        return new Bounds(C, ext * 2f);
    }

    internal override Vector3 Closest(Vector3 p)
    {
        Quaternion q = transform.rotation;
        Vector3 c = C, e = E, l = Quaternion.Inverse(q) * (p - c);
        return c + q * new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
    }

    // Slab test in the box's own frame; a sweep grows the box by the radius (a little generous at the corners).
    internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal)
    {
        Quaternion q = transform.rotation, iq = Quaternion.Inverse(q);
        Vector3 c = C, e = E + Vector3.one * r, lo = iq * (o - c), ld = iq * d;
        t = 0f;
        normal = Vector3.zero;
        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(ld[i]) < 1e-9f)
            {
                if (lo[i] < -e[i] || lo[i] > e[i]) return false;
                continue;
            }
            float t1 = (-e[i] - lo[i]) / ld[i], t2 = (e[i] - lo[i]) / ld[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tmin) { tmin = t1; axis = i; }
            tmax = Mathf.Min(tmax, t2);
        }
        if (axis < 0 || tmin > tmax || tmin < 0f || tmin > max) return false;
        Vector3 n = Vector3.zero;
        n[axis] = -Mathf.Sign(ld[axis]);
        t = tmin;
        normal = q * n;
        return true;
    }
}

public class BoxCollider : BoxShapeCollider { }

public class MeshCollider : BoxShapeCollider
{
    /// <summary>
    /// convex is only stored, and the shape stays the box either way, whereas Unity builds a convex
    /// hull of the mesh when it is set.
    /// </summary>
    public bool convex { get; set; }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;

    private void Shape(out Vector3 a, out Vector3 b, out float r)
    {
        Vector3 s = Abs(transform.lossyScale), axis = Vector3.zero;
        axis[direction] = 1f;
        float along = s[direction];
        r = radius * Mathf.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
        float half = Mathf.Max(0f, height * along * 0.5f - r);
        Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis;
        a = c - w * half;
        b = c + w * half;
    }

    internal override Bounds WorldBounds()
    {
        Shape(out Vector3 a, out Vector3 b, out float r);
        Bounds bb = new((a + b) * 0.5f, Abs(b - a) + Vector3.one * (2f * r));
        return bb;
    }

    internal override Vector3 Closest(Vector3 p)
    {
        Shape(out Vector3 a, out Vector3 b, out float r);
        Vector3 s = OnSegment(a, b, p), d = p - s;
        return d.sqrMagnitude <= r * r ? p : s + d.normalized * r;
    }

    // First contact is the earliest of the two end spheres and the side of the cylinder between them.
    internal override bool Cast(Vector3 o, Vector3 d, float sweep, float max, out float t, out Vector3 normal)
    {
        Shape(out Vector3 a, out Vector3 b, out float r);
        r += sweep;
        t = float.PositiveInfinity;
        normal = Vector3.zero;
        Vector3 s0 = OnSegment(a, b, o);
        if ((o - s0).sqrMagnitude <= r * r) return false;
        if (CastSphere(a, r, o, d, max, out float ta)) t = ta;
        if (CastSphere(b, r, o, d, max, out float tb) && tb < t) t = tb;
        Vector3 ba = b - a, oa = o - a;
        float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
        float qa = baba - bard * bard, qb = baba * Vector3.Dot(d, oa) - baoa * bard, qc = baba * oa.sqrMagnitude - baoa * baoa - r * r * baba;
        float h = qb * qb - qa * qc;
        if (qa > 1e-9f && h >= 0f)
        {
            float tc = (-qb - Mathf.Sqrt(h)) / qa, y = baoa + tc * bard;
            if (tc >= 0f && tc <= max && y > 0f && y < baba && tc < t) t = tc;
        }
        if (float.IsPositiveInfinity(t)) return false;
        Vector3 p = o + d * t;
        normal = (p - OnSegment(a, b, p)).normalized;
        return true;
    }
}

// The ground as a height field read from Physics.GroundHeight.
public class TerrainCollider : Collider
{
    private static float H(Vector3 p) => Physics.GroundHeight(p.x, p.z);

    internal override Bounds WorldBounds() => new(Vector3.zero, new Vector3(1e5f, 2e3f, 1e5f));
    internal override Vector3 Closest(Vector3 p) => p.y <= H(p) ? p : new Vector3(p.x, H(p), p.z);

    internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal)
    {
        t = 0f;
        normal = Vector3.up;
        // Here the march never goes past 5000 units along the ray, so anything farther away is
        // never hit, which Unity does not limit.
        float limit = Mathf.Min(max, 5000f), prev = 0f, gap = o.y - r - H(o);
        if (gap < 0f) return false;
        while (prev < limit)
        {
            float next = Mathf.Min(limit, prev + Mathf.Clamp(gap * 0.5f, 0.1f, 4f));
            Vector3 p = o + d * next;
            gap = p.y - r - H(p);
            if (gap <= 0f)
            {
                float lo = prev, hi = next;
                for (int i = 0; i < 24; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    Vector3 m = o + d * mid;
                    if (m.y - r - H(m) > 0f) lo = mid; else hi = mid;
                }
                t = hi;
                normal = Physics.GroundNormal(o + d * t);
                return true;
            }
            prev = next;
        }
        return false;
    }
}

public class Rigidbody : Component
{
    private Vector3 m_velocity;

    public Vector3 velocity { get => m_velocity; set => m_velocity = value; }
    public Vector3 linearVelocity { get => m_velocity; set => m_velocity = value; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float linearDamping { get => drag; set => drag = value; }
    public float angularDrag { get; set; } = 0.05f;
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public float maxDepenetrationVelocity { get; set; } = 1e10f;
    public int solverIterations { get; set; } = 6;
    public RigidbodyConstraints constraints { get; set; }
    public Vector3 centerOfMass { get; set; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    /// <summary>
    /// The transform is set at once, whereas Unity applies MovePosition and MoveRotation during the
    /// next physics step.
    /// </summary>
    public void MovePosition(Vector3 p) => transform.position = p;
    public void MoveRotation(Quaternion q) => transform.rotation = q;
    public Vector3 GetPointVelocity(Vector3 worldPoint) => m_velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    /// <summary>
    /// IsSleeping always answers false and WakeUp does nothing here, whereas Unity lets bodies at
    /// rest fall asleep.
    /// </summary>
    public bool IsSleeping() => false;
    public void Sleep() { m_velocity = Vector3.zero; angularVelocity = Vector3.zero; }
    public void WakeUp() { }

    public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (isKinematic) return;
        m_velocity += mode switch
        {
            ForceMode.Force => force / mass * Time.fixedDeltaTime,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / mass,
            _ => force,
        };
    }

    // One fixed step: gravity, damping, integration, then rest on whatever is highest below (ground or a solid collider).
    internal void Simulate(float dt)
    {
        if (useGravity) m_velocity += Physics.gravity * dt;
        if (drag > 0f) m_velocity *= 1f / (1f + drag * dt);
        Transform t = transform;
        Collider[] own = GetComponentsInChildren<Collider>();
        float bottom = BottomOffset(own, t.position.y);
        Vector3 pos = t.position + m_velocity * dt;
        // Sideways motion is stopped only by colliders on the character layers, so walls and other
        // solids never block it, unlike Unity, which resolves contacts with every collider.
        if (m_velocity.x != 0f || m_velocity.z != 0f) pos = Physics.Block(own, t.position, pos, ref m_velocity);
        // Spin stops only when all three rotation freezes are set, and the FreezePosition flags
        // are ignored entirely, whereas Unity honours each axis flag on its own.
        if (angularVelocity.sqrMagnitude > 1e-12f && (constraints & RigidbodyConstraints.FreezeRotation) != RigidbodyConstraints.FreezeRotation)
            t.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * t.rotation;
        float floor = Physics.Floor(pos, pos.y + bottom, Mathf.Max(0f, -m_velocity.y * dt), own);
        if (pos.y + bottom < floor)
        {
            pos.y = floor - bottom;
            if (m_velocity.y < 0f) m_velocity.y = 0f;
        }
        t.position = pos;
    }

    private static float BottomOffset(Collider[] own, float y)
    {
        float min = float.PositiveInfinity;
        foreach (Collider c in own)
            if (c.m_enabled && !c.isTrigger) min = Mathf.Min(min, c.bounds.min.y);
        return float.IsPositiveInfinity(min) ? 0f : min - y;
    }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 4;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = -1;

    private static readonly HashSet<(Collider, Collider)> s_ignored = new();
    private static TerrainCollider s_ground;

    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    public static bool queriesHitTriggers { get; set; } = true;

    // Host-facing: ground height at (x, z); null means no ground at all.
    public static Func<float, float, float> GroundHeight { get; set; } = (x, z) => 0f;

    // Host-facing: the engine's own ground collider (layer "terrain"), made on first use and kept across worlds.
    public static TerrainCollider Ground
    {
        get
        {
            if (!s_ground)
            {
                GameObject go = new("Terrain") { layer = LayerMask.NameToLayer("terrain") };
                Object.DontDestroyOnLoad(go);
                s_ground = go.AddComponent<TerrainCollider>();
            }
            return s_ground;
        }
    }

    internal static Vector3 GroundNormal(Vector3 p)
    {
        const float e = 0.1f;
        float dx = GroundHeight(p.x - e, p.z) - GroundHeight(p.x + e, p.z), dz = GroundHeight(p.x, p.z - e) - GroundHeight(p.x, p.z + e);
        return new Vector3(dx, 2f * e, dz).normalized;
    }

    private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
    {
        if (GroundHeight != null) _ = Ground;
        bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        foreach (Collider c in Engine.s_colliders)
        {
            if (!c.m_enabled || c.m_destroyed || (layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && !triggers) continue;
            if (c is TerrainCollider && GroundHeight == null) continue;
            if (c.gameObject.activeInHierarchy) yield return c;
        }
    }

    private static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        Vector3 d = direction.normalized;
        if (d == Vector3.zero) yield break;
        foreach (Collider c in Candidates(layerMask, q))
            if (c.Cast(origin, d, radius, maxDistance, out float t, out Vector3 n))
            {
                Vector3 centre = origin + d * t;
                Vector3 point = radius > 0f ? c.Closest(centre - n * radius) : centre;
                yield return new RaycastHit { m_collider = c, distance = t, point = point, normal = n };
            }
    }

    private static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hit)
    {
        hit = default;
        bool any = false;
        foreach (RaycastHit h in hits)
            if (!any || h.distance < hit.distance) { hit = h; any = true; }
        return any;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Hits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out _);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Hits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Hits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Hits(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Hits(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Candidates(layerMask, queryTriggerInteraction).Where(c => (c.Closest(position) - position).sqrMagnitude <= radius * radius).ToArray();

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        int n = 0;
        foreach (Collider c in OverlapSphere(position, radius, layerMask, queryTriggerInteraction))
        {
            if (n == results.Length) break;
            results[n++] = c;
        }
        return n;
    }

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Candidates(layerMask, queryTriggerInteraction).Where(c => SegmentDistance(c, point0, point1) <= radius).ToArray();

    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

    // Alternating projections between the segment and the (convex) collider converge to the closest pair.
    private static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
    {
        if (c is TerrainCollider)
        {
            float min = float.PositiveInfinity;
            for (int i = 0; i <= 8; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / 8f);
                min = Mathf.Min(min, p.y - GroundHeight(p.x, p.z));
            }
            return Mathf.Max(0f, min);
        }
        Vector3 x = (a + b) * 0.5f;
        for (int i = 0; i < 12; i++) x = Collider.OnSegment(a, b, c.Closest(x));
        return (c.Closest(x) - x).magnitude;
    }

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        var key = collider1.GetInstanceID() < collider2.GetInstanceID() ? (collider1, collider2) : (collider2, collider1);
        if (ignore) s_ignored.Add(key); else s_ignored.Remove(key);
    }

    internal static void Forget(Collider c) => s_ignored.RemoveWhere(p => ReferenceEquals(p.Item1, c) || ReferenceEquals(p.Item2, c));

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
        s_ignored.Contains(collider1.GetInstanceID() < collider2.GetInstanceID() ? (collider1, collider2) : (collider2, collider1));

    // Height a body resting at pos may not sink below: the ground, or the top of a solid collider just beneath it.
    internal static float Floor(Vector3 pos, float bottom, float fall, Collider[] own)
    {
        float floor = GroundHeight?.Invoke(pos.x, pos.z) ?? float.NegativeInfinity;
        const float reach = 0.3f;
        Vector3 from = new(pos.x, bottom + fall + reach, pos.z);
        foreach (RaycastHit h in Hits(from, Vector3.down, 0f, fall + reach + 0.05f, DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            Collider c = h.collider;
            if (c is TerrainCollider || Array.IndexOf(own, c) >= 0 || own.Any(o => GetIgnoreCollision(o, c))) continue;
            floor = Mathf.Max(floor, h.point.y);
        }
        return floor;
    }

    // Characters do not walk into one another: a body on a character layer that moves towards another one (a pair not
    // ignoring each other) stops at its side, or goes no deeper if already in it, and keeps only the sideways part of its
    // velocity. Each is an upright cylinder of its collider's bounds.
    internal static Vector3 Block(Collider[] own, Vector3 from, Vector3 to, ref Vector3 vel)
    {
        int mask = LayerMask.GetMask("character", "character_net");
        Vector3 shift = to - from;
        foreach (Collider a in own)
        {
            if (!a.m_enabled || a.isTrigger || (mask & 1 << a.gameObject.layer) == 0) continue;
            Bounds ab = a.bounds;
            foreach (Collider b in Candidates(mask, QueryTriggerInteraction.Ignore))
            {
                if (Array.IndexOf(own, b) >= 0 || GetIgnoreCollision(a, b)) continue;
                Bounds bb = b.bounds;
                if (ab.min.y + shift.y >= bb.max.y || ab.max.y + shift.y <= bb.min.y) continue;
                Vector3 n = ab.center + shift - bb.center, was = ab.center - bb.center;
                n.y = was.y = 0f;
                float d = n.magnitude, keep = Mathf.Min(Mathf.Max(ab.extents.x, ab.extents.z) + Mathf.Max(bb.extents.x, bb.extents.z), was.magnitude);
                if (d >= keep || d < 1e-4f) continue;
                n /= d;
                float into = -Vector3.Dot(vel, n);
                if (into <= 0f) continue;
                to += n * (keep - d);
                shift = to - from;
                vel += n * into;
            }
        }
        return to;
    }

    internal static void Simulate(float dt)
    {
        foreach (Rigidbody rb in Engine.s_bodies.ToArray())
            if (!rb.m_destroyed && !rb.isKinematic && rb.gameObject.activeInHierarchy) rb.Simulate(dt);
    }
}

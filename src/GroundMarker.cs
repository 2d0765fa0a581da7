/*
 * Draws a short-lived marker at a point: a ring that hugs the ground and a vertical beam, both
 * line renderers under one object. Show keeps at most one marker alive through s_current. Awake
 * builds the lines and Place positions them once, and Update fades them and then destroys the
 * whole object after four seconds.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Mivovia;

// A brief ground ring where a command lands, so the target is unmistakable.
// Lines follow the terrain and flicker while they fade.
internal sealed class GroundMarker : MonoBehaviour
{
    private const float Life = 4f;
    private const int Segments = 40;
    private const float Radius = 1.2f;

    /// <summary>
    /// Shared by every marker and created on first use; if the shader is missing, Show returns
    /// without a marker after already removing the previous one.
    /// </summary>
    private static Material s_material;
    private static GroundMarker s_current;

    private LineRenderer m_ring;
    private LineRenderer m_beam;
    private float m_age;

    public static void Show(Vector3 point)
    {
        if (s_current)
        {
            Destroy(s_current.gameObject);
        }
        if (!s_material)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader)
            {
                return;
            }
            s_material = new Material(shader);
        }
        GameObject go = new GameObject("Mivovia_GotoMarker");
        go.transform.position = point;
        s_current = go.AddComponent<GroundMarker>();
    }

    private LineRenderer Line(string name, int points, float width)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = s_material;
        lr.useWorldSpace = true;
        lr.positionCount = points;
        lr.widthMultiplier = width;
        lr.numCapVertices = 2;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    private void Awake()
    {
        // Uses Segments + 1 points with loop off, so the last point, at a full turn, repeats the
        // first and closes the ring.
        m_ring = Line("ring", Segments + 1, 0.12f);
        m_ring.loop = false;
        m_beam = Line("beam", 2, 0.25f);
        Place();
    }

    private void Place()
    {
        Vector3 center = transform.position;
        for (int i = 0; i <= Segments; i++)
        {
            float angle = i * Mathf.PI * 2f / Segments;
            Vector3 point = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Radius;
            // A point snaps to the ground only when the surface lies within 1.5 of the center's
            // height, so a nearby cliff does not bend the ring; every point is then lifted 0.08.
            if (ZoneSystem.instance
                && ZoneSystem.instance.GetSolidHeight(point + Vector3.up, out float height, 1000)
                && Mathf.Abs(height - center.y) < 1.5f)
            {
                point.y = height;
            }
            point.y += 0.08f;
            m_ring.SetPosition(i, point);
        }
        m_beam.SetPosition(0, center);
        m_beam.SetPosition(1, center + Vector3.up * 6f);
    }

    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_age >= Life)
        {
            Destroy(gameObject);
            return;
        }
        // Alpha falls linearly and pulses between half and full strength: at two seconds the
        // ring's alpha swings between 0.225 and 0.45.
        float strength = 1f - m_age / Life;
        float flicker = 0.75f + 0.25f * Mathf.Sin(m_age * 8f);
        var col = new Color(1f, 0.8f, 0.35f, 0.9f * strength * flicker);
        m_ring.startColor = m_ring.endColor = col;
        m_beam.startColor = new Color(1f, 0.85f, 0.45f, 0.7f * strength);
        // The beam fades to fully transparent at its top.
        m_beam.endColor = new Color(1f, 0.85f, 0.45f, 0f);
    }
}

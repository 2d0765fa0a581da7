// Stand-in for Unity's render-only components (Renderer, LineRenderer) and Animator: they keep what they are told and draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material[] m_materials = new Material[0];

    public bool enabled { get; set; } = true;
    public bool receiveShadows { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
    /// <summary>
    /// Reading material here returns the shared material itself. In Unity, the material getter
    /// gives this renderer its own copy on first access, so a change made through it here reaches
    /// every renderer that shares the material.
    /// </summary>
    public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
    public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
    /// <summary>
    /// bounds is an empty box at the object's position, whereas Unity's bounds enclose the drawn
    /// mesh in world space.
    /// </summary>
    public Bounds bounds => new(transform.position, Vector3.zero);
}

public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer { }

public sealed class LineRenderer : Renderer
{
    private Vector3[] m_positions = new Vector3[0];

    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
    public float widthMultiplier { get; set; } = 1f;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public int numCapVertices { get; set; }
    public int numCornerVertices { get; set; }
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;

    public int positionCount
    {
        get => m_positions.Length;
        set => System.Array.Resize(ref m_positions, value);
    }

    public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
    public Vector3 GetPosition(int index) => m_positions[index];
    public void SetPositions(Vector3[] positions) { positionCount = positions.Length; positions.CopyTo(m_positions, 0); }
}

// Parameters are stored so that callers (and tests) can read back what was set; triggers stay set until reset.
public class Animator : Behaviour
{
    private readonly Dictionary<string, bool> m_bools = new();
    private readonly Dictionary<string, float> m_floats = new();
    private readonly Dictionary<string, int> m_ints = new();
    private readonly HashSet<string> m_triggers = new();

    // Host-facing: every trigger ever set, in order.
    public readonly List<string> TriggerLog = new();

    public float speed { get; set; } = 1f;

    public static int StringToHash(string name)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return h;
        }
    }

    public void SetBool(string name, bool value) => m_bools[name] = value;
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool v) && v;
    public void SetFloat(string name, float value) => m_floats[name] = value;
    public float GetFloat(string name) => m_floats.TryGetValue(name, out float v) ? v : 0f;
    public void SetInteger(string name, int value) => m_ints[name] = value;
    public int GetInteger(string name) => m_ints.TryGetValue(name, out int v) ? v : 0;
    public void SetTrigger(string name) { m_triggers.Add(name); TriggerLog.Add(name); }
    public void ResetTrigger(string name) => m_triggers.Remove(name);
    public bool IsTriggerSet(string name) => m_triggers.Contains(name);
}

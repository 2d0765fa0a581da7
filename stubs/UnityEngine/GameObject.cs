// Stand-in for Unity's scene graph: GameObject, Component, Transform, Behaviour, MonoBehaviour and coroutine yields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class GameObject : Object
{
    [EngineState] internal readonly List<Component> m_components = new();
    [EngineState] internal bool m_activeSelf = true;
    [EngineState] internal bool m_dontDestroy;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        m_components.Add(new Transform { m_gameObject = this });
        foreach (Type t in components) AddComponent(t);
    }

    public Transform transform => (Transform)m_components[0];
    public GameObject gameObject => this;
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted as a tag here. Unity throws when code sets a tag that is not defined
    /// in the project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy => m_activeSelf && !m_destroyed && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);
    public bool CompareTag(string t) => tag == t;

    public void SetActive(bool value)
    {
        if (m_activeSelf == value) return;
        bool was = activeInHierarchy;
        m_activeSelf = value;
        if (was != activeInHierarchy) Engine.Activate(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        // Attributes such as RequireComponent and DisallowMultipleComponent are not read, so no
        // required component is added and duplicates are allowed. Unity adds the required
        // components and refuses a second copy of a component marked DisallowMultipleComponent.
        Component c = (Component)Activator.CreateInstance(type, true);
        c.m_gameObject = this;
        m_components.Add(c);
        Engine.Register(c);
        if (c is MonoBehaviour mb) Engine.Refresh(mb);
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type)
    {
        foreach (Component c in m_components)
            if (type.IsInstanceOfType(c)) return c;
        return null;
    }
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
    public Component[] GetComponents(Type type) => m_components.Where(type.IsInstanceOfType).ToArray();
    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(m_components.OfType<T>()); }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.m_components).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.m_components).OfType<T>().ToArray();
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Below(includeInactive).SelectMany(g => g.m_components).Where(type.IsInstanceOfType).ToArray();
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.m_components).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => Above(includeInactive).SelectMany(g => g.m_components).OfType<T>().ToArray();

    // Depth first, self first; an inactive object hides its whole subtree unless inactive ones are wanted.
    internal IEnumerable<GameObject> Below(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (Transform child in transform.m_children.ToArray())
            foreach (GameObject g in child.gameObject.Below(includeInactive)) yield return g;
    }

    private IEnumerable<GameObject> Above(bool includeInactive)
    {
        for (Transform t = transform; t != null; t = t.m_parent)
            if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
    }

    public static GameObject Find(string name)
    {
        foreach (Object o in Engine.s_objects.Values)
            if (o is GameObject g && g.transform.m_parent == null && g.activeInHierarchy)
            {
                if (g.name == name) return g;
                Transform t = name.Contains('/') && name.StartsWith(g.name + "/") ? g.transform.Find(name.Substring(g.name.Length + 1)) : null;
                if (t && t.gameObject.activeInHierarchy) return t.gameObject;
            }
        foreach (Object o in Engine.s_objects.Values)
            if (o is GameObject g && g.name == name && g.activeInHierarchy) return g;
        return null;
    }
}

public class Component : Object
{
    [EngineState] internal GameObject m_gameObject;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject.transform;
    public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
    public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
    public bool CompareTag(string t) => m_gameObject.tag == t;

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
    public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
    public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
    public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
}

public enum Space { World, Self }

// Position and rotation are stored local to the parent; world values are composed on demand.
public class Transform : Component, IEnumerable
{
    [EngineState] internal Transform m_parent;
    [EngineState] internal readonly List<Transform> m_children = new();
    [EngineState] internal Vector3 m_localPosition;
    [EngineState] internal Quaternion m_localRotation = Quaternion.identity;
    [EngineState] internal Vector3 m_localScale = Vector3.one;

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
    public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }
    /// <summary>
    /// lossyScale is the per-axis product of local scales up the chain, ignoring rotation. Unity's
    /// value accounts for rotated parents, so the two differ once a parent has both non-uniform
    /// scale and a rotation.
    /// </summary>
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

    public Vector3 position
    {
        get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public Transform root => m_parent == null ? this : m_parent.root;
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];
    /// <summary>
    /// A root transform always reports index 0 here, and SetSiblingIndex on a root does nothing.
    /// Unity keeps scene roots in an order that these calls read and change.
    /// </summary>
    public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        if (m_parent == null) return;
        m_parent.m_children.Remove(this);
        m_parent.m_children.Insert(Mathf.Clamp(index, 0, m_parent.m_children.Count), this);
    }

    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool was = gameObject.activeInHierarchy;
        AttachTo(p);
        if (worldPositionStays)
        {
            SetPositionAndRotation(pos, rot);
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        if (was != gameObject.activeInHierarchy) Engine.Activate(gameObject);
    }

    // Re-links without touching local values or lifecycle (Instantiate and SetParent build on it).
    internal void AttachTo(Transform p)
    {
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
    }

    public void DetachChildren() { foreach (Transform c in m_children.ToArray()) c.SetParent(null, true); }

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            t = t.m_children.FirstOrDefault(c => c.name == part);
            if (t == null) return null;
        }
        return t;
    }

    public bool IsChildOf(Transform p)
    {
        for (Transform t = this; t != null; t = t.m_parent)
            if (t == p) return true;
        return false;
    }

    public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
    public void SetLocalPositionAndRotation(Vector3 pos, Quaternion rot) { m_localPosition = pos; localRotation = rot; }

    private static float Div(float a, float b) => b == 0f ? 0f : a / b;

    /// <summary>
    /// The point is scaled by the whole-chain lossyScale and then turned by the world rotation.
    /// This matches Unity's matrix chain only while scales are uniform or rotations stay aligned
    /// with the axes.
    /// </summary>
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
        return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
    }

    public Vector3 InverseTransformVector(Vector3 v)
    {
        Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * v;
        return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
    }

    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) { if (worldPosition != position) rotation = Quaternion.LookRotation(worldPosition - position, worldUp); }

    public void Translate(Vector3 v) => Translate(v, Space.Self);
    public void Translate(Vector3 v, Space space) => position += space == Space.Self ? TransformDirection(v) : v;
    public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
    public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
    public void Rotate(Vector3 euler, Space space) => rotation = space == Space.Self ? rotation * Quaternion.Euler(euler) : Quaternion.Euler(euler) * rotation;
    public void Rotate(Vector3 axis, float angle) => rotation = rotation * Quaternion.AngleAxis(angle, axis);
    public void Rotate(Vector3 axis, float angle, Space space) => rotation = space == Space.Self ? rotation * Quaternion.AngleAxis(angle, axis) : Quaternion.AngleAxis(angle, axis) * rotation;

    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        Quaternion q = Quaternion.AngleAxis(angle, axis);
        position = point + q * (position - point);
        rotation = q * rotation;
    }
}

public class Behaviour : Component
{
    internal bool m_enabled = true;

    public bool enabled
    {
        get => m_enabled;
        set
        {
            if (m_enabled == value) return;
            m_enabled = value;
            if (this is MonoBehaviour mb) Engine.Refresh(mb);
        }
    }

    public bool isActiveAndEnabled => m_enabled && m_gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    [EngineState] internal bool m_awoken, m_enableCalled, m_started;

    public bool useGUILayout { get; set; } = true;

    /// <summary>
    /// No check is made that the object is active. Unity logs an error and refuses to start a
    /// coroutine on an inactive object, but here the routine runs to its first yield and is ended
    /// on the next frame.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
    public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in Engine.s_coroutines) if (c.m_routine == routine) c.m_done = true; }
    public void StopAllCoroutines() => Engine.StopCoroutines(this);

    public void Invoke(string methodName, float time) => Engine.s_invokes.Add(new Engine.Invocation(this, methodName, Time.time + time, 0f));
    public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.s_invokes.Add(new Engine.Invocation(this, methodName, Time.time + time, repeatRate));
    public void CancelInvoke() => Engine.s_invokes.RemoveAll(i => i.Owner == this);
    public void CancelInvoke(string methodName) => Engine.s_invokes.RemoveAll(i => i.Owner == this && i.Method == methodName);
    public bool IsInvoking() => Engine.s_invokes.Exists(i => i.Owner == this);
    public bool IsInvoking(string methodName) => Engine.s_invokes.Exists(i => i.Owner == this && i.Method == methodName);

    public static void print(object message) => Debug.Log(message);
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour m_owner;
    internal IEnumerator m_routine;
    internal readonly Stack<IEnumerator> m_stack = new();
    internal object m_wait;
    internal int m_frame;
    internal double m_until;
    internal bool m_done;
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_seconds;
    public WaitForSeconds(float seconds) { m_seconds = seconds; }
}

public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class WaitForFixedUpdate : YieldInstruction { }

// Waits by being a nested enumerator that keeps yielding null while keepWaiting holds.
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public class WaitForSecondsRealtime : CustomYieldInstruction
{
    private double m_until = -1.0;

    public WaitForSecondsRealtime(float time) { waitTime = time; }

    public float waitTime { get; set; }

    public override bool keepWaiting
    {
        get
        {
            // The deadline is taken from the stepped realtimeSinceStartup clock, so the wait ends
            // after enough Engine.Step calls, regardless of how much wall time has passed.
            if (m_until < 0.0) m_until = Time.s_realtime + waitTime;
            if (Time.s_realtime < m_until) return true;
            m_until = -1.0;
            return false;
        }
    }
}

public sealed class WaitUntil : CustomYieldInstruction
{
    private readonly Func<bool> m_predicate;
    public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
    public override bool keepWaiting => !m_predicate();
}

public sealed class WaitWhile : CustomYieldInstruction
{
    private readonly Func<bool> m_predicate;
    public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
    public override bool keepWaiting => m_predicate();
}

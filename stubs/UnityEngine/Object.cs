// Stand-in for UnityEngine.Object and the plain assets (ScriptableObject, Texture2D, Sprite, Font, Shader, Material, Resources).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61,
}

// Engine bookkeeping that Instantiate must not copy onto a clone.
[AttributeUsage(AttributeTargets.Field)]
internal sealed class EngineStateAttribute : Attribute { }

public class Object
{
    private static int s_nextId;

    [EngineState] internal int m_instanceId;
    [EngineState] internal bool m_destroyed;
    [EngineState] private string m_name = "";
    [EngineState] private HideFlags m_hideFlags;

    public Object() => Init();

    internal void Init()
    {
        m_instanceId = ++s_nextId;
        if (this is not Component) Engine.s_objects.Add(m_instanceId, this);
    }

    public virtual string name { get => m_name; set => m_name = value ?? ""; }
    public HideFlags hideFlags { get => m_hideFlags; set => m_hideFlags = value; }
    public int GetInstanceID() => m_instanceId;

    private static bool IsNull(Object o) => (object)o == null || o.m_destroyed;

    public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);

    // Reference identity between objects keeps collections sane; only a comparison with null sees the destroyed state.
    public override bool Equals(object other) => other is Object ? ReferenceEquals(this, other) : other == null && IsNull(this);
    public override int GetHashCode() => m_instanceId;
    public override string ToString() => $"{name} ({GetType().FullName})";

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float delay) { if (obj) Engine.s_pendingDestroys.Add((obj, Time.time + delay)); }
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    /// <summary>
    /// allowDestroyingAssets is ignored, so this destroys assets the same as any other object,
    /// whereas Unity refuses to destroy an asset unless it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go) go.transform.root.gameObject.m_dontDestroy = true;
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);
    public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);

    // Only objects in the scene that are active, as Unity does.
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).Cast<T>().ToArray();
    public static Object[] FindObjectsOfType(Type type) => Engine.Find(type, false).ToArray();
    public static T FindObjectOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().FirstOrDefault();
}

// Copies an object and, for game objects, its whole hierarchy, as Instantiate does.
internal sealed class Cloner
{
    private sealed class RefComparer : IEqualityComparer<object>
    {
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }

    private static readonly Dictionary<Type, FieldInfo[]> s_fields = new();
    private static readonly Dictionary<Type, bool> s_plain = new();

    private readonly Dictionary<object, object> m_map = new(new RefComparer());
    private readonly List<(Object from, Object to)> m_objects = new();

    public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
    {
        Cloner c = new();
        GameObject src = original as GameObject ?? (original as Component)?.gameObject;
        if (src == null)
        {
            Type type = original.GetType();
            Object copy;
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                copy = (Object)Activator.CreateInstance(type, true);
            else
            {
                // Assets such as textures have no empty constructor: their fields all come from the original.
                copy = (Object)FormatterServices.GetUninitializedObject(type);
                copy.Init();
            }
            c.m_map[original] = copy;
            c.CopyFields(original, copy, typeof(Object));
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so) so.Created();
            return copy;
        }

        GameObject root = c.CloneTree(src, null);
        foreach ((Object from, Object to) in c.m_objects) c.CopyFields(from, to, typeof(Component));
        root.name = src.name + "(Clone)";
        Transform t = root.transform, st = src.transform;
        if (parent != null) t.AttachTo(parent);
        if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
        else if (parent == null || worldPositionStays) t.SetPositionAndRotation(st.position, st.rotation);
        Engine.Activate(root);
        return original is GameObject ? root : (Object)c.m_map[original];
    }

    private GameObject CloneTree(GameObject src, Transform parent)
    {
        GameObject go = new(src.name) { layer = src.layer, tag = src.tag };
        go.m_activeSelf = src.m_activeSelf;
        Transform t = go.transform, st = src.transform;
        m_map[src] = go;
        m_map[st] = t;
        t.m_localPosition = st.m_localPosition;
        t.m_localRotation = st.m_localRotation;
        t.m_localScale = st.m_localScale;
        if (parent != null) t.AttachTo(parent);
        foreach (Component sc in src.m_components)
        {
            if (sc is Transform) continue;
            Component nc = (Component)Activator.CreateInstance(sc.GetType(), true);
            nc.m_gameObject = go;
            go.m_components.Add(nc);
            Engine.Register(nc);
            m_map[sc] = nc;
            m_objects.Add((sc, nc));
        }
        foreach (Transform child in st.m_children) CloneTree(child.gameObject, t);
        return go;
    }

    private static FieldInfo[] Fields(Type type, Type stop)
    {
        lock (s_fields)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            List<FieldInfo> list = new();
            for (Type k = type; k != null && k != stop && k != typeof(Object) && k != typeof(object); k = k.BaseType)
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(EngineStateAttribute)) && !f.IsLiteral) list.Add(f);
            return s_fields[type] = list.ToArray();
        }
    }

    private void CopyFields(object from, object to, Type stop)
    {
        foreach (FieldInfo f in Fields(from.GetType(), stop)) f.SetValue(to, Copy(f.GetValue(from)));
    }

    // A value type whose fields hold no references needs no field-by-field copy.
    private static bool IsPlain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum) return true;
        if (!t.IsValueType) return false;
        lock (s_plain)
        {
            if (s_plain.TryGetValue(t, out bool plain)) return plain;
            s_plain[t] = false;
            plain = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => IsPlain(f.FieldType));
            return s_plain[t] = plain;
        }
    }

    private static bool IsSystem(Type t) => t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."));

    // Unity objects map to their copies inside the hierarchy (else stay); [Serializable] data is copied by value;
    // anything else (runtime services, delegates) is shared, since Unity would not serialize it.
    private object Copy(object v)
    {
        if (v == null) return null;
        if (v is Object o) return m_map.TryGetValue(o, out object mapped) ? mapped : o;
        Type t = v.GetType();
        if (v is string || v is Delegate || IsPlain(t)) return v;
        if (!t.IsValueType && m_map.TryGetValue(v, out object done)) return done;
        if (t.IsArray)
        {
            Array a = (Array)v;
            if (a.Rank != 1) return a.Clone();
            Array n = Array.CreateInstance(t.GetElementType(), a.Length);
            m_map[v] = n;
            for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i)), i);
            return n;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            IList n = (IList)Activator.CreateInstance(t);
            m_map[v] = n;
            foreach (object e in (IList)v) n.Add(Copy(e));
            return n;
        }
        if (IsSystem(t))
        {
            if (t.IsValueType || t.Namespace != "System.Collections.Generic") return v;
            object n = Activator.CreateInstance(t);
            m_map[v] = n;
            if (v is IDictionary d) foreach (DictionaryEntry e in d) ((IDictionary)n)[e.Key] = Copy(e.Value);
            else
            {
                MethodInfo add = t.GetMethod("Add");
                if (add == null) return v;
                foreach (object e in (IEnumerable)v) add.Invoke(n, new[] { Copy(e) });
            }
            return n;
        }
        if (!t.IsValueType && !t.IsSerializable) return v;
        object copy = FormatterServices.GetUninitializedObject(t);
        if (!t.IsValueType) m_map[v] = copy;
        foreach (FieldInfo f in Fields(t, null)) f.SetValue(copy, Copy(f.GetValue(v)));
        return copy;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type)
    {
        ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
        so.Created();
        return so;
    }

    internal void Created()
    {
        Engine.CallMagic(this, Engine.Magic.Awake);
        Engine.CallMagic(this, Engine.Magic.OnEnable);
    }
}

public static class Resources
{
    // Everything alive: scene objects, inactive prefabs and assets.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll(typeof(T)).Cast<T>().ToArray();
    public static Object[] FindObjectsOfTypeAll(Type type) => Engine.FindAll(type).ToArray();
}

public class Shader : Object
{
    // The shaders a build would ship; Find answers only these, like a build without the named shader.
    private static readonly string[] s_builtIn = { "Sprites/Default", "Standard", "Unlit/Color", "Unlit/Texture", "UI/Default", "Hidden/Internal-Colored" };
    private static readonly Dictionary<string, Shader> s_loaded = new();

    public static Shader Find(string name)
    {
        if (s_loaded.TryGetValue(name, out Shader s) && s) return s;
        if (Array.IndexOf(s_builtIn, name) < 0) return null;
        return s_loaded[name] = new Shader { name = name };
    }
}

public class Material : Object
{
    private readonly Dictionary<string, object> m_props = new();

    public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
    public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source.m_props) m_props[p.Key] = p.Value; }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => m_props.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => m_props["_MainTex"] = value; }

    public void SetColor(string prop, Color value) => m_props[prop] = value;
    public Color GetColor(string prop) => m_props.TryGetValue(prop, out object c) ? (Color)c : Color.white;
    public void SetFloat(string prop, float value) => m_props[prop] = value;
    public float GetFloat(string prop) => m_props.TryGetValue(prop, out object f) ? (float)f : 0f;
    public bool HasProperty(string prop) => m_props.ContainsKey(prop);
}

public enum TextureFormat
{
    Alpha8 = 1,
    RGB24 = 3,
    RGBA32 = 4,
    ARGB32 = 5,
}

public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

public class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

// Pixels are kept, so what a menu paints into a texture can be read back.
public class Texture2D : Texture
{
    private readonly Color[] m_pixels;
    private readonly int m_width, m_height;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    /// <summary>
    /// mipChain is ignored and only the top level of pixels is kept, whereas Unity allocates mipmap
    /// levels when it is true.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        m_width = width;
        m_height = height;
        this.format = format;
        m_pixels = new Color[width * height];
        for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color(1f, 1f, 1f, 1f);
    }

    public override int width { get => m_width; set { } }
    public override int height { get => m_height; set { } }
    public TextureFormat format { get; }
    public int applyCount { get; private set; }

    private static Texture2D s_white;
    public static Texture2D whiteTexture => s_white ? s_white : s_white = new Texture2D(4, 4);

    public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = c; }
    /// <summary>
    /// Out-of-range coordinates are always clamped here, whatever wrapMode says, whereas Unity
    /// clamps or repeats them according to the wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
    public Color[] GetPixels() => (Color[])m_pixels.Clone();
    public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
    /// <summary>
    /// Apply only counts its calls in applyCount, and the updateMipmaps flag of the other overload
    /// is ignored, whereas Unity uploads the pixel data to the GPU.
    /// </summary>
    public void Apply() => applyCount++;
    public void Apply(bool updateMipmaps) => applyCount++;
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
        new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
}

public class Font : Object
{
    public Font() { }
    public Font(string name) { this.name = name; }
}

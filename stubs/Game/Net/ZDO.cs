// Stand-in for the game's ZDO: a networked object's stored state (typed values by key hash, owner, position, prefab).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    // Save tags of the value types, by index.
    private static readonly Type[] s_types =
    {
        typeof(int), typeof(long), typeof(float), typeof(bool), typeof(string), typeof(Vector3), typeof(Quaternion),
        typeof(ZDOID), typeof(byte[]),
    };

    public ZDOID m_uid;
    // Only persistent ZDOs go into the world save (ZDOMan.Save); ZNetView copies its flag here.
    public bool m_persistent;
    private int m_prefab;
    private long m_owner;
    private bool m_valid = true;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public long GetOwner() => m_owner;
    // A ZDO never reaches another process here (only routed RPCs cross), so one handed to a joined peer stays with this
    // process, which alone has the object to run.
    public void SetOwner(long uid) => m_owner = ZNet.instance && ZNet.instance.GetPeer(uid) != null ? ZDOMan.GetSessionID() : uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public void Set(int key, int value) => m_values[key] = value;
    public void Set(int key, long value) => m_values[key] = value;
    public void Set(int key, float value) => m_values[key] = value;
    public void Set(int key, bool value) => m_values[key] = value;
    public void Set(int key, string value) => m_values[key] = value ?? "";
    public void Set(int key, Vector3 value) => m_values[key] = value;
    public void Set(int key, Quaternion value) => m_values[key] = value;
    public void Set(int key, ZDOID value) => m_values[key] = value;
    // A null array clears the key, so it reads back as unset rather than as an empty bag.
    public void Set(int key, byte[] value)
    {
        if (value == null) m_values.Remove(key);
        else m_values[key] = value;
    }

    // Another peer's plug-in (the shanty mod) keys the ship's values by name.
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);

    // A key holds one type; asking for another type reads as unset, as a typed store would.
    private T Get<T>(int key, T fallback) => m_values.TryGetValue(key, out object v) && v is T t ? t : fallback;

    public int GetInt(int key, int fallback = 0) => Get(key, fallback);
    public long GetLong(int key, long fallback = 0) => Get(key, fallback);
    public long GetLong(string key, long fallback = 0) => Get(key.GetStableHashCode(), fallback);
    public float GetFloat(int key, float fallback = 0f) => Get(key, fallback);
    public bool GetBool(int key, bool fallback = false) => Get(key, fallback);
    public string GetString(int key, string fallback = "") => Get(key, fallback);
    public string GetString(string key, string fallback = "") => Get(key.GetStableHashCode(), fallback);
    public Vector3 GetVec3(int key, Vector3 fallback) => Get(key, fallback);
    public Quaternion GetQuaternion(int key, Quaternion fallback) => Get(key, fallback);
    public ZDOID GetZDOID(int key) => Get(key, ZDOID.None);
    public byte[] GetByteArray(int key, byte[] fallback = null) => Get(key, fallback);

    // The owner is left out: whoever loads the world owns what it loads.
    public void Save(ZPackage package)
    {
        package.Write(m_uid);
        package.Write(m_prefab);
        package.Write(m_persistent);
        package.Write(m_position);
        package.Write(m_rotation);
        package.Write(m_values.Count);
        foreach (KeyValuePair<int, object> pair in m_values)
        {
            package.Write(pair.Key);
            package.Write(Array.IndexOf(s_types, pair.Value.GetType()));
            package.WriteObject(pair.Value);
        }
    }

    public static ZDO Load(ZPackage package, long owner)
    {
        var zdo = new ZDO(package.ReadZDOID(), package.ReadInt(), Vector3.zero, owner);
        zdo.m_persistent = package.ReadBool();
        zdo.m_position = package.ReadVector3();
        zdo.m_rotation = package.ReadQuaternion();
        for (int n = package.ReadInt(); n > 0; n--)
        {
            int key = package.ReadInt();
            zdo.m_values[key] = package.ReadObject(s_types[package.ReadInt()]);
        }
        return zdo;
    }
}

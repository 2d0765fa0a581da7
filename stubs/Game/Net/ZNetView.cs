// Stand-in for the game's ZNetView: ties a scene object to its ZDO and carries the object's own RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;

    // Set by ZNetScene.CreateObject so an instance made for an existing ZDO takes that ZDO instead of making one.
    internal static ZDO s_initZDO;

    public bool m_persistent;
    private ZDO m_zdo;
    // Apart from ZRoutedRpc's table: the same name may be registered in both.
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    private void Awake()
    {
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        // Content built before a world exists has no ZDO (and stays invalid); instances in a world get theirs at once.
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.m_persistent = m_persistent;
        }
        if (m_zdo != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());

    // Destroys the object and its ZDO everywhere.
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    // Called from ZNetScene.Destroy: a destroyed ZDO leaves the view invalid.
    internal void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, a) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, a) => f(sender, Arg<T>(a, 0));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, a) => f(sender, Arg<T>(a, 0), Arg<U>(a, 1));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (sender, a) => f(sender, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2));

    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) =>
        m_functions[name.GetStableHashCode()] = (sender, a) => f(sender, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2), Arg<W>(a, 3));

    // Object RPCs stay in this process, so values are handed over as they are; a package gets its own reader from the start.
    private static T Arg<T>(object[] args, int i) => (T)(args[i] is ZPackage p ? new ZPackage(p.GetArray()) : args[i]);

    // To the owner. Only routed RPCs cross between processes, so the owner's handler runs here.
    public void InvokeRPC(string name, params object[] args) => InvokeRPC(m_zdo.GetOwner(), name, args);

    public void InvokeRPC(long target, string name, params object[] args)
    {
        if (m_functions.TryGetValue(name.GetStableHashCode(), out Action<long, object[]> f)) f(ZNet.GetUID(), args);
    }
}

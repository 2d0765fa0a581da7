// Stand-in for the game's ZRoutedRpc: calls by name to one peer, to the server or to everybody; handlers get the sender's uid first.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    // Made by ZNet.Awake, so it exists before Game.Start.
    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, p) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, Read<T>(p));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, Read<T>(p), Read<U>(p));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, Read<T>(p), Read<U>(p), Read<V>(p));

    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, Read<T>(p), Read<U>(p), Read<V>(p), Read<W>(p));

    private static T Read<T>(ZPackage p) => (T)p.ReadObject(typeof(T));

    // Without a target the call goes to the server, which is this peer while it hosts the world.
    public void InvokeRoutedRPC(string name, params object[] args) =>
        InvokeRoutedRPC(ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer().m_uid, name, args);

    // Even a local call is packed as a message, so every call takes the path a peer's message will take.
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        var parameters = new ZPackage();
        foreach (object arg in args) parameters.WriteObject(arg);
        var message = new ZPackage();
        message.Write(ZNet.GetUID());
        message.Write(target);
        message.Write(name.GetStableHashCode());
        message.Write(parameters);
        Route(message);
    }

    // The one place messages are delivered. The peer transport (ZNet) hands arriving messages here and takes from here the
    // ones that are for other peers (target elsewhere, or Everybody).
    public void Route(ZPackage message)
    {
        message.SetPos(0);
        long sender = message.ReadLong();
        long target = message.ReadLong();
        int name = message.ReadInt();
        ZPackage parameters = message.ReadPackage();
        // Out to the other peers first, so what a handler sends in turn follows it.
        if (ZNet.instance) ZNet.instance.Relay(message, target);
        if (target == Everybody || target == ZNet.GetUID())
        {
            // A name nobody registered here (a plug-in this peer lacks) is dropped, as a peer would.
            if (m_functions.TryGetValue(name, out Action<long, ZPackage> f)) f(sender, parameters);
        }
    }
}

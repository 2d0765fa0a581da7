// Stand-in for the game's ZNet: this process's network session. It hosts the world (the server) with the local player in it.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Host-set before Awake when this process must have a given uid (a second process joining); 0 draws one.
    public static long s_requestedUID;
    private static long s_uid;

    // Host-set before Awake for a process that joins another one's world.
    public bool m_isServer = true;
    // Peers by hello; the server keeps one per joined process (none while playing alone).
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        s_uid = s_requestedUID != 0 ? s_requestedUID : UnityEngine.Random.Range(1, int.MaxValue);
        new ZDOMan(s_uid);
        new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    // A joined process has one peer, the server.
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers[0];
}

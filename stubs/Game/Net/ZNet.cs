// Stand-in for the game's ZNet: this process's network session. It hosts the world (the server) with the local player in it.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Host-set before Awake when this process must have a given uid (a second process joining); 0 draws one.
    public static long s_requestedUID;
    private static long s_uid;

    // Host-set before Awake for a process that joins another one's world.
    public bool m_isServer = true;
    // Host-set before Awake: the loopback port this world takes joining processes on, or the one of the world to join.
    public int m_listenPort, m_connectPort;
    // Peers by hello; the server keeps one per joined process (none while playing alone).
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    // Frames on a link: length, kind, then a hello (uid, player id, name, character) or a routed message.
    private const byte Hello = 0, Routed = 1;
    private TcpListener m_listener;
    private readonly List<Link> m_links = new List<Link>();
    // The link the message being routed came in on, so it is not sent back there.
    private Link m_arriving;
    private ZDOID m_characterID;
    // A session with other processes runs on the wall clock, as theirs do: "wait 1" is a second on either side.
    private readonly Stopwatch m_clock = Stopwatch.StartNew();
    private double m_simulated;

    private sealed class Link
    {
        public TcpClient Tcp;
        public BinaryReader In;
        public ZNetPeer Peer;
    }

    private void Awake()
    {
        instance = this;
        s_uid = s_requestedUID != 0 ? s_requestedUID : UnityEngine.Random.Range(1, int.MaxValue);
        new ZDOMan(s_uid);
        new ZRoutedRpc();
        if (m_listenPort > 0)
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_listenPort);
            m_listener.Start();
        }
        else if (m_connectPort > 0)
        {
            m_isServer = false;
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, m_connectPort);
            Link server = Open(tcp);
            // The server answers with its hello at once; until then this world has no server to send to.
            while (server.Peer == null) Receive(server);
        }
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (Link link in m_links) link.Tcp.Close();
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    private Link Open(TcpClient tcp)
    {
        tcp.NoDelay = true;
        tcp.ReceiveTimeout = 10000;
        var link = new Link { Tcp = tcp, In = new BinaryReader(tcp.GetStream()) };
        m_links.Add(link);
        return link;
    }

    private void Update()
    {
        if (m_listener == null && m_isServer) return;
        while (m_listener != null && m_listener.Pending()) Send(Open(m_listener.AcceptTcpClient()), Hello, HelloPackage());
        foreach (Link link in m_links.ToArray())
        {
            // A closed link reads as readable with nothing to read.
            if (link.Tcp.Client.Poll(0, SelectMode.SelectRead) && link.Tcp.Available == 0) Drop(link);
            else while (link.Tcp.Available > 0) Receive(link);
        }
        m_simulated = System.Math.Max(m_simulated + Time.unscaledDeltaTime, m_clock.Elapsed.TotalSeconds - Time.unscaledDeltaTime);
        double ahead = m_simulated - m_clock.Elapsed.TotalSeconds;
        if (ahead > 0) Thread.Sleep((int)(ahead * 1000));
    }

    // One whole frame; the sender writes each at once, so its rest follows its first bytes at once on loopback.
    private void Receive(Link link)
    {
        int length = link.In.ReadInt32();
        byte kind = link.In.ReadByte();
        var data = new ZPackage(link.In.ReadBytes(length));
        if (kind == Routed)
        {
            m_arriving = link;
            try { ZRoutedRpc.instance.Route(data); }
            finally { m_arriving = null; }
            return;
        }
        if (link.Peer == null) m_peers.Add(link.Peer = new ZNetPeer());
        link.Peer.m_uid = data.ReadLong();
        long playerID = data.ReadLong();
        link.Peer.m_playerName = data.ReadString();
        link.Peer.m_characterID = data.ReadZDOID();
        // The server keeps a mirror of the joined player's character, so its player id can be read from it.
        if (m_isServer && !link.Peer.m_characterID.IsNone() && ZDOMan.instance.GetZDO(link.Peer.m_characterID) == null)
            ZDOMan.instance.CreateNewZDO(link.Peer.m_characterID, Vector3.zero, "Player".GetStableHashCode()).Set(ZDOVars.s_playerID, playerID);
        UnityEngine.Debug.Log($"Peer {link.Peer.m_uid} ({link.Peer.m_playerName}) is in the session");
    }

    private void Drop(Link link)
    {
        link.Tcp.Close();
        m_links.Remove(link);
        if (link.Peer == null) return;
        m_peers.Remove(link.Peer);
        ZDO mirror = m_isServer ? ZDOMan.instance.GetZDO(link.Peer.m_characterID) : null;
        if (mirror != null) ZDOMan.instance.DestroyZDO(mirror);
        UnityEngine.Debug.Log($"Peer {link.Peer.m_uid} left the session");
    }

    private void Send(Link link, byte kind, byte[] data)
    {
        var frame = new MemoryStream();
        var writer = new BinaryWriter(frame);
        writer.Write(data.Length);
        writer.Write(kind);
        writer.Write(data);
        // A link that fails here is dropped by the next pump, which finds it closed.
        try { link.Tcp.GetStream().Write(frame.GetBuffer(), 0, (int)frame.Length); }
        catch (IOException) { }
        catch (System.InvalidOperationException) { }
    }

    private byte[] HelloPackage()
    {
        var hello = new ZPackage();
        Player me = Player.m_localPlayer;
        hello.Write(s_uid);
        hello.Write(me ? me.GetPlayerID() : 0L);
        hello.Write(me ? me.GetPlayerName() : "");
        hello.Write(m_characterID);
        return hello.GetArray();
    }

    // The local player stands in the world: a joined process says so to the server, with its player's id and name.
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        if (!m_isServer) Send(m_links[0], Hello, HelloPackage());
    }

    // Called by ZRoutedRpc.Route for every message before it is handled here. The server passes a message on to the peers it
    // is for, never back where it came from; a joined process sends its own to the server, which passes them on.
    internal void Relay(ZPackage message, long target)
    {
        Link from = m_arriving;
        m_arriving = null;
        if (target == s_uid) return;
        foreach (Link link in m_links)
        {
            if (link.Peer == null || link == from) continue;
            if (target == ZRoutedRpc.Everybody || target == link.Peer.m_uid || !m_isServer && from == null)
                Send(link, Routed, message.GetArray());
        }
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    // A joined process has one peer, the server.
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers[0];
}

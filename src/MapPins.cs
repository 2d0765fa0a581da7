using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Mivovia;

// Map pins for helpers and graves. A peer only has the helpers near it loaded, so the server,
// which knows every ZDO, sends all positions to everybody now and then; loaded ones are pinned
// where they stand right now.
internal static class MapPins
{
    const float SendEvery = 2f;
    const float RefreshEvery = 0.25f;

    static readonly FieldInfo s_objectsById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

    sealed class Entry
    {
        public ZDOID Id;
        public bool Grave;
        public long Owner;
        public string OwnerName;
        public string Name;
        public Vector3 Pos;
    }

    sealed class Shown
    {
        public Minimap.PinData Pin;
        public string Label;
        public bool Grave;
    }

    static List<Entry> s_remote = new List<Entry>();
    static int s_lastSent;
    static float s_sendTimer;
    static float s_refreshTimer;
    static ZNet s_net;
    static Minimap s_map;
    static readonly Dictionary<ZDOID, Shown> s_shown = new Dictionary<ZDOID, Shown>();
    static readonly Dictionary<ZDOID, Entry> s_want = new Dictionary<ZDOID, Entry>();
    static readonly List<ZDOID> s_gone = new List<ZDOID>();

    public static void Update()
    {
        // A new world starts without the old one's snapshot.
        if (s_net != ZNet.instance)
        {
            s_net = ZNet.instance;
            s_remote = new List<Entry>();
            s_lastSent = 0;
        }
        if (s_net && s_net.IsServer())
        {
            s_sendTimer -= Time.deltaTime;
            if (s_sendTimer <= 0f)
            {
                s_sendTimer = SendEvery;
                Broadcast();
            }
        }
        s_refreshTimer -= Time.deltaTime;
        if (s_refreshTimer > 0f) return;
        s_refreshTimer = RefreshEvery;
        Refresh();
    }

    static void Broadcast()
    {
        var list = new List<Entry>();
        foreach (ZDO z in new List<ZDO>(((Dictionary<ZDOID, ZDO>)s_objectsById.GetValue(ZDOMan.instance)).Values))
        {
            int prefab = z.GetPrefab();
            if (prefab != Prefabs.HelperHash && prefab != Prefabs.GraveHash) continue;
            list.Add(new Entry
            {
                Id = z.m_uid, Grave = prefab == Prefabs.GraveHash, Owner = z.GetLong(Keys.OwnerId, 0),
                OwnerName = z.GetString(Keys.OwnerName, ""), Name = z.GetString(Keys.Name, ""), Pos = z.GetPosition(),
            });
        }
        // The server's own pins come straight from the list; the message is for the others.
        s_remote = list;
        // Once the last helper is gone, one empty list still goes out so the others drop its pin.
        if (list.Count == 0 && s_lastSent == 0) return;
        s_lastSent = list.Count;
        var pkg = new ZPackage();
        pkg.Write(list.Count);
        foreach (Entry e in list)
        {
            pkg.Write(e.Id);
            pkg.Write(e.Grave ? 1 : 0);
            pkg.Write(e.Owner);
            pkg.Write(e.OwnerName);
            pkg.Write(e.Name);
            pkg.Write(e.Pos);
        }
        Net.SendPins(pkg);
    }

    public static void OnPins(ZPackage pkg)
    {
        // Broadcast has already set the server's list from the ZDOs themselves.
        if (ZNet.instance && ZNet.instance.IsServer()) return;
        int n = pkg.ReadInt();
        var list = new List<Entry>(n);
        for (int i = 0; i < n; i++)
        {
            list.Add(new Entry
            {
                Id = pkg.ReadZDOID(), Grave = pkg.ReadInt() != 0, Owner = pkg.ReadLong(),
                OwnerName = pkg.ReadString(), Name = pkg.ReadString(), Pos = pkg.ReadVector3(),
            });
        }
        s_remote = list;
    }

    static void Refresh()
    {
        Minimap map = Minimap.instance;
        // A new map has none of the pins placed on the old one.
        if (map != s_map)
        {
            s_map = map;
            s_shown.Clear();
        }
        Player me = Player.m_localPlayer;
        if (!map) return;
        s_want.Clear();
        if (me)
        {
            long myId = me.GetPlayerID();
            foreach (Entry e in s_remote) Want(e, myId);
            // Loaded helpers and graves are newer than the last snapshot and move smoothly.
            foreach (MivoviaNpc npc in MivoviaNpc.All)
            {
                if (!npc || !npc.NView.IsValid() || npc.IsDead()) continue;
                Want(new Entry
                {
                    Id = npc.NView.GetZDO().m_uid, Owner = npc.GetOwnerId(), OwnerName = npc.GetOwnerName(),
                    Name = npc.GetHelperName(), Pos = npc.transform.position,
                }, myId);
            }
            foreach (MivoviaGrave g in MivoviaGrave.All)
            {
                if (!g || !g.NView || !g.NView.IsValid()) continue;
                ZDO z = g.NView.GetZDO();
                Want(new Entry
                {
                    Id = z.m_uid, Grave = true, Owner = z.GetLong(Keys.OwnerId, 0), OwnerName = z.GetString(Keys.OwnerName, ""),
                    Name = z.GetString(Keys.Name, ""), Pos = g.transform.position,
                }, myId);
            }
        }

        foreach (KeyValuePair<ZDOID, Entry> kv in s_want)
        {
            Entry e = kv.Value;
            if (s_shown.TryGetValue(kv.Key, out Shown shown))
            {
                if (shown.Label == e.Name && shown.Grave == e.Grave)
                {
                    shown.Pin.m_pos = e.Pos;
                    continue;
                }
                map.RemovePin(shown.Pin);
            }
            Minimap.PinData pin = map.AddPin(e.Pos, e.Grave ? Minimap.PinType.Death : Minimap.PinType.Icon0, e.Name, false, false);
            Sprite horn = HornIcon();
            if (!e.Grave && horn) pin.m_icon = horn;
            s_shown[kv.Key] = new Shown { Pin = pin, Label = e.Name, Grave = e.Grave };
        }
        s_gone.Clear();
        foreach (ZDOID id in s_shown.Keys)
            if (!s_want.ContainsKey(id)) s_gone.Add(id);
        foreach (ZDOID id in s_gone)
        {
            map.RemovePin(s_shown[id].Pin);
            s_shown.Remove(id);
        }
    }

    // Decides whether an entry gets a pin under the player's map settings, and under what name.
    static void Want(Entry e, long myId)
    {
        bool mine = e.Owner == myId;
        if (!(e.Grave ? Cfg.MapShowGraves : Cfg.MapShowHelpers) || !mine && !Cfg.MapShowOthers) return;
        string name = e.Name.Length > 0 ? e.Name : Localization.instance.Localize("$mivovia_npc");
        s_want[e.Id] = new Entry
        {
            Id = e.Id, Grave = e.Grave, Owner = e.Owner, Pos = e.Pos,
            Name = mine || e.OwnerName.Length == 0 ? name : name + " (" + e.OwnerName + ")",
        };
    }

    static Sprite HornIcon()
    {
        Sprite[] icons = Prefabs.Horn ? Prefabs.Horn.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons : null;
        return icons != null && icons.Length > 0 ? icons[0] : null;
    }
}

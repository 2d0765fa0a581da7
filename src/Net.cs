/*
 * Wires up the helper mod's routed messages: horn use and its result, teleporting helpers, death
 * and revive notices, and shared map pins. A client's horn request goes to the server, which scans
 * every ZDO it knows for the caller's helpers and graves, then summons a new helper, recalls the
 * living ones or reports that all are dead, and answers only the caller. Recall and teleport move
 * a loaded helper through its own instance, or rewrite an unloaded helper's ZDO and hand it to the
 * requester. Register has to run after the routed RPC instance exists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Mivovia;

// RPCs. Helper commands over the network reuse Mivovia_Command; these cover everything around it.
// Message names carry a Mivovia_ prefix so they don't collide with other registrations.
internal static class Net
{
    private const string HornUse = "Mivovia_HornUse";
    private const string HornResult = "Mivovia_HornResult";
    private const string Teleport = "Mivovia_Teleport";
    private const string Died = "Mivovia_Died";
    private const string Revived = "Mivovia_Revived";
    private const string Pins = "Mivovia_Pins";

    public static void Register()
    {
        var r = ZRoutedRpc.instance;
        // With no routed RPC instance yet, nothing is registered at all, so this has to be called
        // again once one exists.
        if (r == null) return;
        r.Register<Vector3, long, string>(HornUse, RPC_HornUse);
        r.Register<int, int>(HornResult, RPC_HornResult);
        r.Register<ZPackage, Vector3>(Teleport, RPC_Teleport);
        r.Register<long, string, Vector3>(Died, RPC_Died);
        r.Register<string, Vector3>(Revived, RPC_Revived);
        r.Register<ZPackage>(Pins, (_, pkg) => MapPins.OnPins(pkg));
    }

    // All ZDOs known to this peer.
    private static readonly System.Reflection.FieldInfo s_objectsById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    /// <summary>
    /// Reads ZDOMan's private dictionary by reflection and copies its values into a new list, so
    /// callers loop over a snapshot rather than the live dictionary.
    /// </summary>
    private static IEnumerable<ZDO> AllZdos() => new List<ZDO>(((Dictionary<ZDOID, ZDO>)s_objectsById.GetValue(ZDOMan.instance)).Values);

    // The player id behind a peer, read from the character it plays; 0 when unknown.
    private static long PlayerIdOf(long sender)
    {
        // The local peer is not in the peer list, so its id comes from the local player directly.
        if (sender == ZNet.GetUID())
        {
            var local = Player.m_localPlayer;
            return local ? local.GetPlayerID() : 0;
        }
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        if (peer == null) return 0;
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        // Yields 0 when the peer's character ZDO is unknown here, which the handlers treat as a
        // refusal.
        return character != null ? character.GetLong(ZDOVars.s_playerID, 0) : 0;
    }

    // --- Horn: summon, or recall everything already out ---

    public static void RequestHorn()
    {
        var p = Player.m_localPlayer;
        if (!p) return;
        // The helper appears, or the recalled helpers gather, 2 m in front of the player.
        Vector3 pos = p.transform.position + p.transform.forward * 2f;
        ZRoutedRpc.instance.InvokeRoutedRPC(HornUse, pos, p.GetPlayerID(), p.GetPlayerName());
    }

    static void RPC_HornUse(long sender, Vector3 pos, long playerId, string playerName)
    {
        // Only the server counts and spawns, so a client receiving this message does nothing.
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        // The claimed player id must match the character the sender plays, so a peer can only
        // summon or recall its own helpers.
        if (playerId == 0 || PlayerIdOf(sender) != playerId) return;
        var alive = new List<ZDO>();
        int dead = 0;
        foreach (ZDO z in AllZdos())
        {
            int pf = z.GetPrefab();
            if (pf != Prefabs.HelperHash && pf != Prefabs.GraveHash) continue;
            if (z.GetLong(Keys.OwnerId, 0) != playerId) continue;
            // Graves count against the cap as well: with MaxHelpers 3, one living helper and two
            // graves make 3, so the horn recalls that one helper and replies (2, 1).
            if (pf == Prefabs.HelperHash) alive.Add(z); else dead++;
        }

        if (alive.Count + dead < Cfg.MaxHelpers)
        {
            HelperRecord rec = HelperRecord.CreateRandom(playerId, playerName);
            Spawner.SpawnHelper(rec, pos, Quaternion.LookRotation(Vector3.forward), playerId, sender);
            Plugin.Log.LogInfo($"Summoned helper {rec.Name} for {playerName}");
            // Result codes go back only to the sender: 1 means summoned, 2 means recalled (count =
            // helpers moved), 3 means all dead (count = graves).
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, HornResult, 1, 1);
        }
        else if (alive.Count > 0)
        {
            foreach (ZDO z in alive) MoveHelper(z, pos, sender, playerId, setFollow: true);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, HornResult, 2, alive.Count);
        }
        else ZRoutedRpc.instance.InvokeRoutedRPC(sender, HornResult, 3, dead);
    }

    static void RPC_HornResult(long sender, int result, int count)
    {
        var p = Player.m_localPlayer;
        if (!p) return;
        switch (result)
        {
            case 1:
                // The horn token is consumed only after the server confirms a summon, not on a
                // recall or when all are dead.
                p.GetInventory().RemoveItem(Prefabs.HornToken, 1);
                p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mivovia_summoned"));
                break;
            case 2:
                p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mivovia_called", count.ToString()));
                break;
            default:
                p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mivovia_all_dead"));
                break;
        }
    }

    // --- Recall to your side ---

    static void MoveHelper(ZDO z, Vector3 pos, long requester, long followId, bool setFollow)
    {
        // A helper is loaded when the scene has an instance for its ZDO.
        ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(z) : null;
        if (view && view.IsValid())
        {
            // Loaded: the instance owns the ZDO, so route through it.
            if (setFollow) view.InvokeRPC("Mivovia_Command", (int)Mode.Follow, pos, followId, "");
            view.InvokeRPC(Teleport, pos, followId);
            return;
        }

        // Unloaded: rewrite the ZDO and hand it over. It moves the instant the sector loads.
        if (setFollow)
        {
            z.Set(Keys.Mode, (int)Mode.Follow);
            z.Set(Keys.FollowId, followId);
        }
        z.Set(Keys.Anchor, pos);
        // Puts the helper on a random point 1.5 m from the target, 0.3 m up, so several recalled
        // helpers do not land on the same spot.
        Vector2 c = UnityEngine.Random.insideUnitCircle.normalized * 1.5f;
        z.SetPosition(pos + new Vector3(c.x, 0.3f, c.y));
        // Ownership passes to the requester and the ZDO is pushed to that peer straight away.
        z.SetOwner(requester);
        ZDOMan.instance.ForceSendZDO(requester, z.m_uid);
    }

    public static void SendTeleport(List<ZDOID> ids, Vector3 pos)
    {
        var pkg = new ZPackage();
        // Writes the count first and then each id, the order RPC_Teleport reads them back in.
        pkg.Write(ids.Count);
        foreach (ZDOID id in ids) pkg.Write(id);
        ZRoutedRpc.instance.InvokeRoutedRPC(Teleport, pkg, pos);
    }

    static void RPC_Teleport(long sender, ZPackage pkg, Vector3 pos)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        long pid = PlayerIdOf(sender);
        if (pid == 0) return;
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            ZDO z = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            if (z == null || z.GetPrefab() != Prefabs.HelperHash) continue;
            // Skips ids that are not helpers, and helpers the sender neither owns nor is followed
            // by.
            if (z.GetLong(Keys.OwnerId, 0) != pid && z.GetLong(Keys.FollowId, 0) != pid) continue;
            // Keeps each helper's current follow target, because setFollow is false.
            MoveHelper(z, pos, sender, z.GetLong(Keys.FollowId, 0), setFollow: false);
        }
    }

    // --- Death is broadcast; NPCs live on other peers than their owner ---

    public static void BroadcastDeath(long ownerId, string name, Vector3 pos)
    {
        // Goes to every peer because the owner may be on any of them; RPC_Died filters by owner
        // id.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Died, ownerId, name, pos);
    }

    static void RPC_Died(long sender, long ownerId, string name, Vector3 pos)
    {
        var p = Player.m_localPlayer;
        if (!p || p.GetPlayerID() != ownerId) return;
        p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mivovia_died", name));
        // The death pin is added only when MapShowGraves is off.
        if (Minimap.instance && !Cfg.MapShowGraves)
            Minimap.instance.AddPin(pos, Minimap.PinType.Death, name, true, false);
    }

    public static void SendRevived(long target, string name, Vector3 pos)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(target, Revived, name, pos);
    }

    static void RPC_Revived(long sender, string name, Vector3 pos)
    {
        MivoviaGrave.OnRevived(name, pos);
    }

    // --- Shared map pins ---

    public static void SendPins(ZPackage pkg)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Pins, pkg);
    }
}

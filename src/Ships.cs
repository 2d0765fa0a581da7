/*
 * Keeps a per-ship cache of seat lists, built on first request from the ship's chairs plus deck
 * points found by physics probes, and a separate table of which mivovia holds which seat. Callers
 * pick a seat with FreeSeat, claim it with Reserve and give it up with Release. Free combines
 * those reservations with live player and mivovia positions, so an unclaimed but crowded seat is
 * still refused. Position helpers find the ship a player or point belongs to and test for dry
 * ground, sharing lazily built layer masks, with the overlap queries reusing one 32-slot collider
 * buffer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mivovia;

// Ship awareness: detects singing ships (state lives in the ship ZDO under plain string keys, no hard dependency),
// finds a ship the crewman is standing in, and lists usable seats: chairs (vanilla attach points) first,
// then deck spots chosen by raycast, then standing spots.
internal static class Ships
{
    /// <summary>
    /// One usable spot on a ship. Chair seats point at the chair's own attach transform, while deck
    /// and standing seats point at generated child transforms. Instances are compared by reference,
    /// so the reservation table only matches the exact object cached for the ship.
    /// </summary>
    internal class Seat
    {
        public Ship Ship;
        public Transform Point;
        public Rigidbody Body;
        public bool Chair;
        /// <summary>
        /// Filled only for chair seats here, falling back to "attach_chair" when the chair names no
        /// animation.
        /// </summary>
        public string Anim;
        public bool Stand;
        public Cannons.Gun Gun;
        /// <summary>
        /// False once the ship or point is destroyed or the point's object is inactive in the
        /// hierarchy. Chairs gathered from inactive children are filtered out here at query time
        /// rather than when the list is built.
        /// </summary>
        public bool Valid => Ship && Point && Point.gameObject.activeInHierarchy;
    }

    internal const string ShantiesGuid = "oldma.valheim.shanties";
    internal const string ShantyRpc = "Shanty_Command";
    private const string ShantySongKey = "shanty_song";
    private const string ShantyFadeKey = "shanty_fade";
    private static int s_vehicleMask, s_solidMask, s_groundMask;
    private static int s_chairMask;

    /// <summary>
    /// Built once per ship and then returned unchanged. Entries for destroyed ships are removed
    /// only by Prune.
    /// </summary>
    private static readonly Dictionary<Ship, List<Seat>> s_seats = new Dictionary<Ship, List<Seat>>();
    /// <summary>
    /// Reservation table mapping a seat to the mivovia holding it. Reserve overwrites any earlier
    /// holder.
    /// </summary>
    private static readonly Dictionary<Seat, MivoviaNpc> s_taken = new Dictionary<Seat, MivoviaNpc>();
    /// <summary>
    /// Shared by ShipOf, ShipAt and ChairAt. Any overlap beyond 32 colliders is dropped by the
    /// NonAlloc query, so distant matches can be missed in crowded areas.
    /// </summary>
    private static readonly Collider[] s_hits = new Collider[32];

    internal static bool Singing(Ship ship)
    {
        var nv = ship ? ship.GetComponent<ZNetView>() : null;
        if (!nv || !nv.IsValid()) return false;
        var zdo = nv.GetZDO();
        // A ship counts as singing only when the song string is non-empty and the fade value is
        // exactly zero. A ship without a valid network view reads as not singing.
        return zdo.GetString(ShantySongKey, "").Length > 0 && zdo.GetLong(ShantyFadeKey, 0L) == 0;
    }

    private static void Masks()
    {
        // A non-zero vehicle mask marks all three masks as already computed.
        if (s_vehicleMask != 0) return;
        s_vehicleMask = LayerMask.GetMask("vehicle");
        s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        s_groundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    }

    internal static Ship ShipOf(Player p)
    {
        if (!p || p.IsDead()) return null;
        if (p == Player.m_localPlayer)
        {
            // The local player's steered ship is returned before the swimming check, so steering
            // wins even while swimming.
            var cs = p.GetControlledShip();
            if (cs) return cs;
        }
        if (p.IsSwimming()) return null;
        Masks();
        // Searches a 2m sphere on the vehicle layer, triggers included, and keeps the first ship
        // whose own IsPlayerInBoat test accepts the player.
        int hits = Physics.OverlapSphereNonAlloc(p.transform.position, 2f, s_hits, s_vehicleMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits; i++)
        {
            var s = s_hits[i].GetComponentInParent<Ship>();
            if (s && s.IsPlayerInBoat(p)) return s;
        }
        return null;
    }

    // like Player.GetStandingOnShip: ship under point when within ~0.3m of its float collider, <3m vertically
    internal static Ship ShipAt(Vector3 p)
    {
        Masks();
        int hits = Physics.OverlapSphereNonAlloc(p, 3f, s_hits, s_vehicleMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits; i++)
        {
            var s = s_hits[i].GetComponentInParent<Ship>();
            if (!s) continue;
            // The 0.3m limit is horizontal only. A point inside the float box has itself as its
            // closest point, giving distance 0.
            if (DistanceTo(s, p, out Vector3 closest) < 0.3f && Mathf.Abs(closest.y - p.y) < 3f) return s;
        }
        return null;
    }

    internal static float DistanceTo(Ship ship, Vector3 p, out Vector3 closest)
    {
        var box = ship.m_floatCollider;
        // With no enabled float collider, the ship's origin stands in, so the distance becomes the
        // horizontal gap to that origin.
        closest = box && box.enabled ? box.ClosestPoint(p) : ship.transform.position;
        return Utils.DistanceXZ(closest, p);
    }

    internal static bool OnSolidGround(Player p)
    {
        return p && !p.IsSwimming() && IsDryLand(p.transform.position);
    }

    internal static bool IsDryLand(Vector3 pos)
    {
        Masks();
        // The ray starts 0.6m above the position and runs 1.8m, so ground is found from 0.6m above
        // down to 1.2m below it.
        if (!Physics.Raycast(pos + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 1.8f, s_groundMask, QueryTriggerInteraction.Ignore))
            return false;
        if (hit.collider.GetComponentInParent<Ship>()) return false;
        // Ground must sit above water level minus 0.6m. Without a ZoneSystem, any non-ship ground
        // hit counts as dry.
        return ZoneSystem.instance == null || hit.point.y > ZoneSystem.instance.m_waterLevel - 0.6f;
    }

    // chairs are preferred, then deck seats, then standing spots; nearest wins within each group
    internal static Seat FreeSeat(Ship ship, MivoviaNpc who, Vector3 near, bool standOnly = false, Seat except = null)
    {
        Seat best = null;
        float bestScore = float.MaxValue;
        foreach (var seat in SeatsOf(ship))
        {
            if (seat == except || !seat.Valid) continue;
            if (standOnly && !seat.Stand) continue;
            if (!Free(seat, who)) continue;
            // The group offsets dominate distance. A chair 5m away scores 5, a deck seat 1m away
            // scores 1001, and a standing spot at 0m scores 2000, so the chair wins. Because of
            // the strict comparison, the first seat reached keeps a tie.
            float score = (seat.Chair ? 0f : seat.Stand ? 2000f : 1000f) + Vector3.Distance(seat.Point.position, near);
            if (score >= bestScore) continue;
            best = seat;
            bestScore = score;
        }
        return best;
    }

    internal static bool Free(Seat s, MivoviaNpc who)
    {
        // A reservation blocks only when held by another live, undestroyed mivovia. A destroyed or
        // dead holder, or the asker itself, does not block.
        if (s_taken.TryGetValue(s, out var holder) && holder && holder != who && !holder.IsDead()) return false;
        // Even an unreserved seat is refused while any player or other living mivovia stands
        // within 0.8m of it.
        return !Occupied(s, who);
    }

    internal static int SeatCount(Ship ship)
    {
        // Calling this builds and caches the ship's seat list if it does not exist yet.
        return SeatsOf(ship).Count;
    }

    internal static Chair ChairAt(Vector3 pos, float within = 0.35f)
    {
        if (s_chairMask == 0)
            s_chairMask = LayerMask.GetMask("Default", "piece", "piece_nonsolid", "vehicle");
        // Searches 1.5m around the position but returns only the first chair on a ship whose
        // active attach point lies within the given distance, 0.35m by default.
        int hits = Physics.OverlapSphereNonAlloc(pos, 1.5f, s_hits, s_chairMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits; i++)
        {
            var chair = s_hits[i].GetComponentInParent<Chair>();
            if (chair && chair.m_attachPoint && chair.m_attachPoint.gameObject.activeInHierarchy
                && chair.GetComponentInParent<Ship>() && Vector3.Distance(chair.m_attachPoint.position, pos) < within)
                return chair;
        }
        return null;
    }

    internal static bool PlayerOn(Seat s)
    {
        var at = s.Point.position;
        foreach (var pl in Player.GetAllPlayers())
        {
            // Only players attached to something count, within 0.4m of the seat point.
            if (pl && pl.IsAttached() && Vector3.Distance(pl.transform.position, at) < 0.4f) return true;
        }
        return false;
    }

    internal static void Reserve(Seat s, MivoviaNpc h)
    {
        // A later call replaces the current holder without checking it.
        if (s != null) s_taken[s] = h;
    }

    internal static void Release(Seat s, MivoviaNpc h)
    {
        // Only the current holder can clear a reservation, so a late release by an earlier holder
        // leaves a newer claim intact.
        if (s != null && s_taken.TryGetValue(s, out var holder) && holder == h) s_taken.Remove(s);
    }

    private static bool Occupied(Seat s, MivoviaNpc who)
    {
        var at = s.Point.position;
        foreach (var pl in Player.GetAllPlayers())
        {
            // Any player within 0.8m blocks, attached or not, living or dead.
            if (pl && Vector3.Distance(pl.transform.position, at) < 0.8f) return true;
        }
        foreach (var npc in MivoviaNpc.All)
        {
            if (npc && npc != who && !npc.IsDead() && Vector3.Distance(npc.transform.position, at) < 0.8f) return true;
        }
        return false;
    }

    private static List<Seat> SeatsOf(Ship ship)
    {
        if (s_seats.TryGetValue(ship, out var list)) return list;
        // Pruning runs only when a new ship's list is about to be built and more than 32 ships are
        // cached.
        if (s_seats.Count > 32) Prune();
        list = new List<Seat>();
        var body = ship.GetComponent<Rigidbody>();
        var chairs = new List<Vector3>();
        // Inactive chairs are included here so the cached list stays complete. Valid decides later
        // whether they are usable.
        foreach (var chair in ship.GetComponentsInChildren<Chair>(true))
        {
            if (!chair.m_attachPoint) continue;
            chairs.Add(chair.m_attachPoint.position);
            list.Add(new Seat
            {
                Ship = ship,
                Point = chair.m_attachPoint,
                Body = body,
                Chair = true,
                Anim = string.IsNullOrEmpty(chair.m_attachAnimation) ? "attach_chair" : chair.m_attachAnimation
            });
        }
        DeckSpots(ship, chairs, out var sit, out var stand);
        foreach (var local in sit)
            list.Add(new Seat { Ship = ship, Point = LocalPoint(ship, local, "mivovia_seat"), Body = body });
        foreach (var local in stand)
            list.Add(new Seat { Ship = ship, Point = LocalPoint(ship, local, "mivovia_stand"), Body = body, Stand = true });
        s_seats[ship] = list;
        Plugin.Log.LogInfo(string.Format("{0}: {1} chairs, {2} deck seats, {3} standing spots for mivovias",
            Utils.GetPrefabName(ship.gameObject), chairs.Count, sit.Count, stand.Count));
        return list;
    }

    internal static Transform LocalPoint(Ship ship, Vector3 local, string name)
    {
        var go = new GameObject(name);
        // Parenting with worldPositionStays false makes the given vector a position in the ship's
        // local space.
        go.transform.SetParent(ship.transform, false);
        go.transform.localPosition = local;
        go.transform.localRotation = Quaternion.identity;
        return go.transform;
    }

    private static void Prune()
    {
        var deadShips = new List<Ship>();
        // Destroyed ships test false through Unity's object comparison. They are collected first
        // because the dictionary cannot be changed while it is being enumerated.
        foreach (var ship in s_seats.Keys)
            if (!ship) deadShips.Add(ship);
        foreach (var ship in deadShips)
            s_seats.Remove(ship);
        var deadSeats = new List<Seat>();
        foreach (var seat in s_taken.Keys)
            if (!seat.Valid) deadSeats.Add(seat);
        foreach (var seat in deadSeats)
            s_taken.Remove(seat);
    }

    // samples the float collider on a 0.5m grid, raycasting down for flat deck surfaces of this ship;
    // spots nearest the middle with headroom become seats, the rest may become standing spots
    private static void DeckSpots(Ship ship, List<Vector3> chairs, out List<Vector3> sit, out List<Vector3> stand)
    {
        Masks();
        sit = new List<Vector3>();
        stand = new List<Vector3>();
        var box = ship.m_floatCollider;
        if (!box) return;
        var boxT = box.transform;
        var controls = ship.GetComponentInChildren<ShipControlls>();
        Vector3 helm = controls && controls.m_attachPoint ? controls.m_attachPoint.position
            : controls ? controls.transform.position : Vector3.one * 1e6f;
        var center = box.center;
        var size = box.size;
        var mid = boxT.TransformPoint(center);
        var spots = new List<Vector3>();
        // Grid is inset 0.4m from the float box edges with 0.5m steps. A 3m-wide box gives x =
        // -1.1, -0.6, -0.1, 0.4, 0.9 from its centre.
        for (float x = -size.x * 0.5f + 0.4f; x <= size.x * 0.5f - 0.4f; x += 0.5f)
        {
            for (float z = -size.z * 0.5f + 0.4f; z <= size.z * 0.5f - 0.4f; z += 0.5f)
            {
                // Each ray starts 5m above the grid point at the float box's centre height and
                // runs 10m down.
                var from = boxT.TransformPoint(new Vector3(center.x + x, center.y, center.z + z)) + Vector3.up * 5f;
                float top = float.MinValue;
                foreach (var hit in Physics.RaycastAll(from, Vector3.down, 10f, s_solidMask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider.GetComponentInParent<Ship>() != ship) continue;
                    // Keeps only this ship's surfaces that are nearly flat, with a normal y of at
                    // least 0.85, roughly 32 degrees of tilt at most, lying between 1.5m below and
                    // 2.5m above the box centre. The highest such hit wins.
                    if (hit.normal.y < 0.85f) continue;
                    if (hit.point.y < mid.y - 1.5f || hit.point.y > mid.y + 2.5f) continue;
                    if (hit.point.y <= top) continue;
                    top = hit.point.y;
                }
                if (top > float.MinValue) spots.Add(new Vector3(from.x, top, from.z));
            }
        }
        // Sorting by horizontal distance from the box centre means the seat and standing caps are
        // filled from the middle outward.
        spots.Sort((a, b) => Utils.DistanceXZ(a, mid).CompareTo(Utils.DistanceXZ(b, mid)));
        var seats = new List<Vector3>();
        var rest = new List<Vector3>();
        foreach (var spot in spots)
        {
            // Spots within 1.6m of the helm are discarded outright and do not become standing
            // spots either.
            if (Vector3.Distance(spot, helm) < 1.6f) continue;
            // The capsule runs from 0.15m to 1.95m above the spot, clearing the deck itself while
            // catching overhead parts, since the solid mask includes the vehicle layer.
            if (seats.Count >= 12 || Near(spot, chairs, 1.1f) || Near(spot, seats, 1.1f)
                || Physics.CheckCapsule(spot + Vector3.up * 0.6f, spot + Vector3.up * 1.5f, 0.45f, s_solidMask, QueryTriggerInteraction.Ignore))
            {
                rest.Add(spot);
            }
            else
            {
                seats.Add(spot);
                // Stored in ship-local space, lifted 0.05m off the deck.
                sit.Add(ship.transform.InverseTransformPoint(spot + Vector3.up * 0.05f));
            }
        }
        var standing = new List<Vector3>();
        foreach (var spot in rest)
        {
            // Stops the whole method once 16 standing spots exist.
            if (standing.Count >= 16) return;
            if (Near(spot, chairs, 0.9f) || Near(spot, seats, 0.9f) || Near(spot, standing, 0.9f)) continue;
            // The standing capsule is narrower but taller than the seated one, spanning 0.1m to
            // 2.1m above the spot.
            if (Physics.CheckCapsule(spot + Vector3.up * 0.4f, spot + Vector3.up * 1.8f, 0.3f, s_solidMask, QueryTriggerInteraction.Ignore)) continue;
            standing.Add(spot);
            stand.Add(ship.transform.InverseTransformPoint(spot + Vector3.up * 0.05f));
        }
    }

    private static bool Near(Vector3 p, List<Vector3> list, float d)
    {
        // A spot exactly d away does not count as near.
        foreach (var other in list)
            if (Vector3.Distance(p, other) < d) return true;
        return false;
    }
}

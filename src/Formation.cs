/*
 * Keeps each player's following NPCs in a formation around that player. For each leader, a cached
 * Track holds a path trail, a smoothed velocity and heading, the follower list and a
 * member-to-slot assignment. Get refreshes the motion state once per frame, and UpdateSquad
 * refreshes membership and slots every half second, or at once when shape or spacing changes. The
 * local player owns its settings: Tick writes shape, spacing, slot order and heading into the
 * player's ZDO, and other clients read these values so a remote squad is laid out from the
 * leader's data. SlotFor, FallbackPoint and PlaceAt turn this state into world positions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mivovia;

internal static class Formation
{
    public const float DefaultSpacing = 3f;
    public const float MinSpacing = 1.5f;
    public const float MaxSpacing = 8f;
    public static readonly float[] WheelSpacings = { 2f, 3f, 4f, 5f, 6f };

    /// <summary>
    /// Keys are hashed once from fixed strings, so every client derives the same keys and can read
    /// what the leader wrote.
    /// </summary>
    private static readonly int s_shapeKey = "mivovia_form_shape".GetStableHashCode();
    private static readonly int s_spacingKey = "mivovia_form_spacing".GetStableHashCode();
    private static readonly int s_orderKey = "mivovia_form_order".GetStableHashCode();
    private static readonly int s_headingKey = "mivovia_form_heading".GetStableHashCode();

    /// <summary>
    /// Last slot-order text this client wrote, kept so an unchanged order is not written again each
    /// frame.
    /// </summary>
    private static string s_publishedOrder = "";

    /// <summary>
    /// Per-leader state: Pos, Time, Velocity, Heading and Trail come from Update; Members, SlotOf,
    /// Shape and Spacing come from UpdateSquad. SlotOf[i] is the slot index of Members[i], and
    /// Frame holds the frame number of the last Update.
    /// </summary>
    private sealed class Track
    {
        public Player Leader;
        public ZNetView NView;
        public float Time;
        public Vector3 Pos;
        public Vector3 Velocity;
        public Vector3 Heading;
        public readonly List<Vector3> Trail = new();
        public float SquadTimer;
        public readonly List<MivoviaNpc> Members = new();
        public int[] SlotOf = new int[0];
        public FormationShape Shape;
        public float Spacing;
        public int Frame = -1;
    }

    /// <summary>
    /// Keyed by player ID. An entry is replaced when that ID maps to a different Player object, and
    /// entries are never removed.
    /// </summary>
    private static readonly Dictionary<long, Track> s_tracks = new();
    private static float s_publishTimer;
    private static float s_headingTimer;
    private const int MaxTrail = 100;

    private static readonly List<MivoviaNpc> s_found = new();

    /// <summary>
    /// Squad upkeep runs on every call, while shape and spacing are republished only after the
    /// half-second timer runs out.
    /// </summary>
    public static void Tick()
    {
        TickOwnSquad();
        s_publishTimer -= Time.deltaTime;
        if (s_publishTimer > 0f)
        {
            return;
        }
        s_publishTimer = 0.5f;
        Publish();
    }

    private static void TickOwnSquad()
    {
        Player player = Player.m_localPlayer;
        ZNetView view = player ? player.GetComponent<ZNetView>() : null;
        // Only the client that owns the local player's ZDO writes the formation keys.
        if (!view || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        Track track = Get(player);
        UpdateSquad(track);

        ZDO zdo = view.GetZDO();
        System.Text.StringBuilder order = new();
        // Free publishes an empty order, which PublishedSlots reads as no published order.
        if (track.Shape != FormationShape.Free)
        {
            // bySlot is indexed by slot, so the text lists member ZDOIDs in slot order, each as
            // "UserID:ID;".
            ZDOID[] bySlot = new ZDOID[track.Members.Count];
            for (int i = 0; i < track.Members.Count && i < track.SlotOf.Length; i++)
            {
                bySlot[track.SlotOf[i]] = track.Members[i].NView.GetZDO().m_uid;
            }
            foreach (ZDOID uid in bySlot)
            {
                order.Append(uid.UserID).Append(':').Append(uid.ID).Append(';');
            }
        }
        string text = order.ToString();
        // The ZDO value is compared as well as the cache, so a ZDO that no longer holds the cached
        // text is given it again.
        if (text != s_publishedOrder || zdo.GetString(s_orderKey, "") != text)
        {
            s_publishedOrder = text;
            zdo.Set(s_orderKey, text);
        }
        s_headingTimer -= Time.deltaTime;
        if (s_headingTimer > 0f)
        {
            return;
        }
        // Heading is sent at most five times a second, and only when it moved more than one
        // degree. The -1000 default marks a heading never written.
        s_headingTimer = 0.2f;
        float heading = Quaternion.LookRotation(track.Heading).eulerAngles.y;
        if (Mathf.Abs(Mathf.DeltaAngle(zdo.GetFloat(s_headingKey, -1000f), heading)) > 1f)
        {
            zdo.Set(s_headingKey, heading);
        }
    }

    /// <summary>
    /// Rebuilds a remote leader's slot assignment from the published order. It returns null when
    /// nothing is published, when the entry count differs from the local member count, or when any
    /// local member is missing from the list; the caller then falls back to its own assignment.
    /// Each entry can match only one member, and the entry's position is that member's slot.
    /// </summary>
    private static int[] PublishedSlots(Track t)
    {
        if (!t.NView || !t.NView.IsValid())
        {
            return null;
        }
        string text = t.NView.GetZDO().GetString(s_orderKey, "");
        if (text.Length == 0)
        {
            return null;
        }
        string[] parts = text.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != t.Members.Count)
        {
            return null;
        }
        int[] slots = new int[t.Members.Count];
        bool[] used = new bool[parts.Length];
        for (int i = 0; i < t.Members.Count; i++)
        {
            ZDOID uid = t.Members[i].NView.GetZDO().m_uid;
            int found = -1;
            for (int j = 0; j < parts.Length && found < 0; j++)
            {
                int split = parts[j].IndexOf(':');
                if (split > 0 &&
                    long.TryParse(parts[j].Substring(0, split), out long owner) &&
                    uint.TryParse(parts[j].Substring(split + 1), out uint id) &&
                    owner == uid.UserID && id == uid.ID && !used[j])
                {
                    found = j;
                }
            }
            if (found < 0)
            {
                return null;
            }
            used[found] = true;
            slots[i] = found;
        }
        return slots;
    }

    /// <summary>
    /// Writes the configured shape as an int and the spacing into the ZDO. Writes are skipped when
    /// the stored value already matches, with spacing matching within 0.01; the -1 defaults stand
    /// for unset keys.
    /// </summary>
    public static void Publish()
    {
        Player player = Player.m_localPlayer;
        ZNetView view = player ? player.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !view.IsOwner())
        {
            return;
        }
        ZDO zdo = view.GetZDO();
        int shapeValue = (int)Cfg.FormationShape;
        float spacing = Cfg.FormationSpacing;
        if (zdo.GetInt(s_shapeKey, -1) != shapeValue)
        {
            zdo.Set(s_shapeKey, shapeValue);
        }
        if (Mathf.Abs(zdo.GetFloat(s_spacingKey, -1f) - spacing) > 0.01f)
        {
            zdo.Set(s_spacingKey, spacing);
        }
    }

    /// <summary>
    /// A null argument leaves that setting unchanged. Publishing at once spares remote clients the
    /// wait for the next Tick timer.
    /// </summary>
    public static void Choose(FormationShape? shape, float? spacing)
    {
        if (shape != null)
        {
            Cfg.SetFormationShape(shape.Value);
        }
        if (spacing != null)
        {
            Cfg.SetFormationSpacing(spacing.Value);
        }
        Publish();
    }

    /// <summary>
    /// The local leader reads the config directly, so its changes apply before they are published.
    /// For remote leaders, any stored shape outside 0..4, including the unset -1, falls back to
    /// Free, and spacing is clamped to MinSpacing..MaxSpacing, so 10 becomes 8.
    /// </summary>
    private static void Read(Track t, out FormationShape shape, out float spacing)
    {
        if (t.Leader == Player.m_localPlayer)
        {
            shape = Cfg.FormationShape;
            spacing = Cfg.FormationSpacing;
            return;
        }
        shape = FormationShape.Free;
        spacing = DefaultSpacing;
        if (!t.NView || !t.NView.IsValid())
        {
            return;
        }
        ZDO zdo = t.NView.GetZDO();
        int raw = zdo.GetInt(s_shapeKey, -1);
        if (raw >= 0 && raw <= 4)
        {
            shape = (FormationShape)raw;
        }
        spacing = Mathf.Clamp(zdo.GetFloat(s_spacingKey, DefaultSpacing), MinSpacing, MaxSpacing);
    }

    public static float SpacingOf(Player leader)
    {
        Read(Get(leader), out _, out float spacing);
        return spacing;
    }

    /// <summary>
    /// Offsets are in leader-local space: +z ahead, -z behind, x to the side. Callers rotate them
    /// by the heading. i is the member, n the member count and s the spacing.
    /// </summary>
    public static Vector3 Offset(FormationShape shape, int i, int n, float s)
    {
        switch (shape)
        {
            case FormationShape.Arc:
            {
                if (n <= 1)
                {
                    return new Vector3(0f, 0f, -s);
                }
                // Neighbours sit step degrees apart, capped at 45° each and 150° across the arc.
                // The radius makes the chord between neighbours equal s, but is never below s.
                // Example with n = 3 and s = 3: step is 45° and the radius is 3 / (2·sin 22.5°) ≈
                // 3.92, so member 0 at -45° sits near (-2.77, 0, -2.77).
                float step = Mathf.Min(45f, 150f / (n - 1));
                float radius = Mathf.Max(s, s / (2f * Mathf.Sin(step * 0.5f * Mathf.Deg2Rad)));
                float a = (i - (n - 1) * 0.5f) * step * Mathf.Deg2Rad;
                return new Vector3(Mathf.Sin(a) * radius, 0f, -Mathf.Cos(a) * radius);
            }
            case FormationShape.Wedge:
            {
                if (n <= 1)
                {
                    return new Vector3(0f, 0f, -s);
                }
                // Members pair off, even i to the left and odd i to the right, at rank r = i/2 + 1
                // steps of d. With odd n, the last member fills the centre 0.6 steps behind the
                // previous pair's rank. Example with n = 3 and s = 3: d = 2.16, members 0 and 1 at
                // (∓2.16, 0, -2.16), member 2 at (0, 0, -3.46).
                float d = s * 0.72f;
                if (n % 2 == 1 && i == n - 1)
                {
                    return new Vector3(0f, 0f, -(i / 2 + 0.6f) * d);
                }
                int r = i / 2 + 1;
                return new Vector3((i % 2 == 0 ? -1f : 1f) * r * d, 0f, -r * d);
            }
            case FormationShape.Ring:
            {
                if (n <= 1)
                {
                    return new Vector3(0f, 0f, -s);
                }
                // The radius keeps the neighbour chord at least s, which for n up to 6 is just s.
                // Angles start half a step off forward so nobody stands directly ahead: n = 4
                // gives 45°, 135°, 225° and 315°.
                float r = Mathf.Max(s, s / (2f * Mathf.Sin(Mathf.PI / n)));
                float a = (180f / n + i * 360f / n) * Mathf.Deg2Rad;
                return new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
            }
            default:
                // Column and Free form a straight line, with member i at (i + 1)·s behind.
                return new Vector3(0f, 0f, -((i + 1) * s));
        }
    }

    /// <summary>
    /// Uses the local config rather than a Track, so it lays out n points around any point and
    /// heading. Index 0 takes the point itself in Free, Column and Wedge. Free spreads the others
    /// on a ring, Wedge builds its wedge from the remaining n - 1, and Arc and Ring place all n
    /// through Offset.
    /// </summary>
    public static Vector3 PlaceAt(Vector3 point, Vector3 heading, int i, int n)
    {
        FormationShape shape = Cfg.FormationShape;
        float spacing = Cfg.FormationSpacing;
        heading.y = 0f;
        if (heading.sqrMagnitude < 0.01f)
        {
            heading = Vector3.forward;
        }
        heading.Normalize();
        Quaternion rot = Quaternion.LookRotation(heading);
        Vector3 p;
        switch (shape)
        {
            case FormationShape.Free:
                if (i == 0 || n <= 1)
                {
                    return point;
                }
                p = point + rot * Offset(FormationShape.Ring, i - 1, n - 1, spacing);
                break;
            case FormationShape.Column:
                p = point - heading * (i * spacing);
                break;
            case FormationShape.Wedge:
                p = i == 0 ? point : point + rot * Offset(shape, i - 1, n - 1, spacing);
                break;
            default:
                p = point + rot * Offset(shape, i, n, spacing);
                break;
        }
        // Ground height is used only when it lies within 3 units of the anchor's height.
        // Otherwise, or without a ZoneSystem, the point keeps the anchor height, so a distant
        // surface height is never taken.
        if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(p, out float h) &&
            Mathf.Abs(h - point.y) < 3f)
        {
            p.y = h;
        }
        else
        {
            p.y = point.y;
        }
        return p;
    }

    /// <summary>
    /// A new Player object under the same ID gets a fresh Track, dropping its old trail and slots.
    /// </summary>
    private static Track Get(Player leader)
    {
        long id = leader.GetPlayerID();
        if (!s_tracks.TryGetValue(id, out Track t) || t.Leader != leader)
        {
            t = new Track { Leader = leader, NView = leader.GetComponent<ZNetView>() };
            s_tracks[id] = t;
        }
        Update(t);
        return t;
    }

    private static void Update(Track t)
    {
        if (t.Frame == Time.frameCount)
        {
            return;
        }
        t.Frame = Time.frameCount;
        float now = Time.time;
        Vector3 pos = t.Leader.transform.position;

        // Motion state resets on first use, after more than 2 s without an update, or on a jump
        // over 15 m (225 = 15²), so a jump does not create a huge velocity or a trail across the
        // gap. An existing heading is kept, and the facing direction is used only when there is
        // none yet.
        if (t.Time <= 0f || now - t.Time > 2f || (pos - t.Pos).sqrMagnitude > 225f)
        {
            t.Pos = pos;
            t.Velocity = Vector3.zero;
            t.Trail.Clear();
            t.Trail.Add(pos);
            Vector3 f = t.Leader.transform.forward;
            f.y = 0f;
            if (t.Heading.sqrMagnitude < 0.01f)
            {
                t.Heading = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
            }
            t.Time = now;
            t.SquadTimer = 0f;
            PublishedHeading(t);
            return;
        }

        float dt = now - t.Time;
        if (dt > 0.0001f)
        {
            Vector3 v = (pos - t.Pos) / dt;
            v.y = 0f;
            // Smoothing is independent of frame rate. At 60 fps (dt ≈ 0.0167) the blend factor is
            // 1 - e^-0.133 ≈ 0.125.
            t.Velocity = Vector3.Lerp(t.Velocity, v, 1f - Mathf.Exp(-dt * 8f));
            t.Pos = pos;
            t.Time = now;
        }

        // A trail point is added per 0.5 m of horizontal travel, up to 100 points, which bounds
        // how far PointBack can follow the real path.
        if (Utils.DistanceXZ(pos, t.Trail[t.Trail.Count - 1]) > 0.5f)
        {
            t.Trail.Add(pos);
            if (t.Trail.Count > MaxTrail)
            {
                t.Trail.RemoveAt(0);
            }
        }

        // Heading turns toward the direction from a point 1.5 m back along the trail, at most 2.5
        // rad per second. This happens only above 0.7 units per second, so standing still or
        // turning in place leaves it unchanged.
        if (t.Velocity.magnitude > 0.7f)
        {
            Vector3 travel = pos - PointBack(t, MinSpacing);
            travel.y = 0f;
            if (travel.magnitude > 1.2f)
            {
                t.Heading = Vector3.RotateTowards(t.Heading, travel.normalized, 2.5f * dt, 0f).normalized;
            }
        }

        // For remote leaders, the published heading overrides the locally derived one.
        PublishedHeading(t);
    }

    /// <summary>
    /// The local leader is skipped, and -1000 stands for a heading never published.
    /// </summary>
    private static void PublishedHeading(Track t)
    {
        if (t.Leader == Player.m_localPlayer || !t.NView || !t.NView.IsValid())
        {
            return;
        }
        float angle = t.NView.GetZDO().GetFloat(s_headingKey, -1000f);
        if (angle > -999f)
        {
            t.Heading = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        }
    }

    /// <summary>
    /// Walks back from the current position through the trail, newest point first, measuring XZ
    /// distance. It returns the point dist along that path, interpolated within a segment. When the
    /// trail is shorter than dist, the rest extends straight back along the heading.
    /// </summary>
    private static Vector3 PointBack(Track t, float dist)
    {
        Vector3 from = t.Pos;
        float remaining = dist;
        for (int i = t.Trail.Count - 1; i >= 0; i--)
        {
            Vector3 point = t.Trail[i];
            float segment = Utils.DistanceXZ(from, point);
            if (segment > 0.001f && segment >= remaining)
            {
                return Vector3.Lerp(from, point, remaining / segment);
            }
            remaining -= segment;
            from = point;
        }
        return from - t.Heading * remaining;
    }

    /// <summary>
    /// Column slots follow the leader's actual path, so the line bends around corners. Other shapes
    /// are rigid offsets rotated by the heading around the leader.
    /// </summary>
    private static Vector3 RawSlot(Track t, int slot, int n)
    {
        if (t.Shape == FormationShape.Column)
        {
            return PointBack(t, (slot + 1) * t.Spacing);
        }
        return t.Pos + Quaternion.LookRotation(t.Heading) * Offset(t.Shape, slot, n, t.Spacing);
    }

    private static void UpdateSquad(Track t)
    {
        Read(t, out FormationShape shape, out float spacing);
        bool changed = shape != t.Shape || Mathf.Abs(spacing - t.Spacing) > 0.01f;
        t.Shape = shape;
        t.Spacing = spacing;

        // Membership and slots are rebuilt every half second, or at once when shape or spacing
        // changed.
        t.SquadTimer -= Time.deltaTime;
        if (!changed && t.SquadTimer > 0f)
        {
            return;
        }
        t.SquadTimer = 0.5f;

        long id = t.Leader.GetPlayerID();
        s_found.Clear();
        foreach (MivoviaNpc npc in MivoviaNpc.All)
        {
            // Members are valid, living NPCs in Follow mode that follow this leader and are within
            // 80 m of its tracked position.
            if (!npc || !npc.NView.IsValid() || npc.IsDead() || npc.GetMode() != Mode.Follow ||
                npc.GetFollowId() != id || Vector3.Distance(npc.transform.position, t.Pos) > 80f)
            {
                continue;
            }
            s_found.Add(npc);
        }
        // Sorting by ZDOID makes the member order independent of the order in which MivoviaNpc.All
        // yields NPCs.
        s_found.Sort((a, b) => a.NView.GetZDO().m_uid.CompareTo(b.NView.GetZDO().m_uid));

        bool same = s_found.Count == t.Members.Count;
        for (int i = 0; same && i < s_found.Count; i++)
        {
            same = s_found[i] == t.Members[i];
        }

        // For remote leaders, the published slots win when they match this member set. Otherwise
        // this client assigns slots itself, and only after a change, so slots do not reshuffle
        // every half second.
        if (t.Leader != Player.m_localPlayer)
        {
            t.Members.Clear();
            t.Members.AddRange(s_found);
            int[] slots = PublishedSlots(t);
            if (slots != null)
            {
                t.SlotOf = slots;
                return;
            }
            if (!same || changed || t.SlotOf.Length != s_found.Count)
            {
                t.SlotOf = Assign(t, null);
            }
            return;
        }
        // On any change the local leader assigns from scratch. Otherwise Assign gets the current
        // slots and keeps them unless a clearly better set exists.
        if (!same || changed || t.SlotOf.Length != s_found.Count)
        {
            t.Members.Clear();
            t.Members.AddRange(s_found);
            t.SlotOf = Assign(t, null);
            return;
        }
        t.SlotOf = Assign(t, t.SlotOf);
    }

    /// <summary>
    /// Looks for the permutation with the least total squared XZ distance from each member to its
    /// slot. The result maps member index to slot index.
    /// </summary>
    private static int[] Assign(Track t, int[] current)
    {
        int n = t.Members.Count;
        Vector3[] raw = new Vector3[n];
        for (int s = 0; s < n; s++)
        {
            raw[s] = RawSlot(t, s, n);
        }
        float[,] cost = new float[n, n];
        for (int m = 0; m < n; m++)
        {
            Vector3 pos = t.Members[m].transform.position;
            for (int s = 0; s < n; s++)
            {
                float d = Utils.DistanceXZ(pos, raw[s]);
                cost[m, s] = d * d;
            }
        }
        int[] best = new int[n];
        for (int s = 0; s < n; s++)
        {
            best[s] = s;
        }
        // Above 7 members the exhaustive search (8! = 40320 orderings) is skipped. The current
        // slots are kept, or member i goes to slot i when there are none.
        if (n > 7)
        {
            return current ?? best;
        }
        float bestCost = float.MaxValue;
        int[] perm = new int[n];
        bool[] used = new bool[n];
        // Depth-first search over permutations that drops a branch once its partial sum reaches
        // the best complete total so far.
        void search(int m, float sum)
        {
            if (sum >= bestCost)
            {
                return;
            }
            if (m == n)
            {
                bestCost = sum;
                System.Array.Copy(perm, best, n);
                return;
            }
            for (int s = 0; s < n; s++)
            {
                if (!used[s])
                {
                    used[s] = true;
                    perm[m] = s;
                    search(m + 1, sum + cost[m, s]);
                    used[s] = false;
                }
            }
        }
        search(0, 0f);
        if (current == null)
        {
            return best;
        }
        float currentCost = 0f;
        for (int m = 0; m < n; m++)
        {
            currentCost += cost[m, current[m]];
        }
        // Slots switch only if the best cost is below 70% of the current cost minus 4. Example: a
        // current cost of 100 switches only when best < 66, and any current cost under about 5.7
        // never switches.
        return bestCost < currentCost * 0.7f - 4f ? best : current;
    }

    /// <summary>
    /// Refreshes the track and squad, then gives the member's slot at the leader's height. It
    /// returns false for Free, a missing npc or leader, or an npc outside the squad; leaderVelocity
    /// is still filled whenever a leader exists.
    /// </summary>
    public static bool SlotFor(MivoviaNpc npc, Player leader, out Vector3 slot, out Vector3 leaderVelocity)
    {
        slot = Vector3.zero;
        leaderVelocity = Vector3.zero;
        if (!npc || !leader)
        {
            return false;
        }
        Track t = Get(leader);
        UpdateSquad(t);
        leaderVelocity = t.Velocity;
        if (t.Shape == FormationShape.Free)
        {
            return false;
        }
        int i = t.Members.IndexOf(npc);
        if (i < 0 || i >= t.SlotOf.Length)
        {
            return false;
        }
        slot = RawSlot(t, t.SlotOf[i], t.Members.Count);
        slot.y = t.Pos.y;
        return true;
    }

    /// <summary>
    /// Works on the squad as last updated, without calling UpdateSquad. A non-member gets a point
    /// one spacing back along the trail. A member starts at a distance set by its slot and steps
    /// back half a spacing per try, up to 8 tries, until the point is at least 0.7 spacing from
    /// every other member's slot; otherwise it returns the starting distance. Example with Wedge,
    /// spacing 3 and slot 1: it tries 4.8, 6.3, 7.8 and onward.
    /// </summary>
    public static Vector3 FallbackPoint(MivoviaNpc npc, Player leader)
    {
        Track t = Get(leader);
        int i = t.Members.IndexOf(npc);
        float spacing = t.Spacing;
        if (i < 0 || i >= t.SlotOf.Length)
        {
            return PointBack(t, spacing);
        }
        int n = t.Members.Count;
        float ideal = t.Shape == FormationShape.Column
            ? (t.SlotOf[i] + 1) * spacing
            : Mathf.Max(2f, (t.SlotOf[i] + 1) * spacing * 0.8f);
        float dist = ideal;
        for (int tries = 0; tries < 8; tries++)
        {
            Vector3 c = PointBack(t, dist);
            bool free = true;
            for (int j = 0; j < n && free; j++)
            {
                if (j != i && Utils.DistanceXZ(c, RawSlot(t, t.SlotOf[j], n)) < spacing * 0.7f)
                {
                    free = false;
                }
            }
            if (free)
            {
                return c;
            }
            dist += spacing * 0.5f;
        }
        return PointBack(t, ideal);
    }

    /// <summary>
    /// Points are listed by slot index, not by member.
    /// </summary>
    internal static List<Vector3> DebugSlots(Player leader)
    {
        List<Vector3> points = new();
        if (!leader)
        {
            return points;
        }
        Track t = Get(leader);
        UpdateSquad(t);
        for (int i = 0; i < t.Members.Count; i++)
        {
            points.Add(RawSlot(t, i, t.Members.Count));
        }
        return points;
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Mivovia;

// When the player keeps pressing into a helper and barely moves, collisions between the two are
// switched off so the player walks through. They come back once the two have parted or the option is off.
internal static class PassThrough
{
    const float Nearby = 2.5f;
    const float Touching = 1.5f;
    const float MaxVerticalGap = 1.6f;
    const float BlockedDot = 0.45f;
    const float MaxPushSpeed = 1.2f;
    const float Linger = 0.5f;
    const float Forget = 4f;

    static Collider s_playerCol;
    static readonly Dictionary<MivoviaNpc, Pair> s_pairs = new Dictionary<MivoviaNpc, Pair>();
    static readonly List<MivoviaNpc> s_gone = new List<MivoviaNpc>();

    public static void Tick()
    {
        Player p = Player.m_localPlayer;
        if (!p) { s_pairs.Clear(); return; }
        Collider me = p.GetCollider();
        // A new collider, e.g. after respawn, makes the stored pairs meaningless, so they are
        // dropped.
        if (me != s_playerCol) { s_pairs.Clear(); s_playerCol = me; }
        if (!me) return;
        float dt = Time.deltaTime;
        Vector3 move = p.GetMoveDir(); move.y = 0f;
        Vector3 velocity = p.GetVelocity(); velocity.y = 0f;
        bool enabled = Cfg.PassThrough;
        foreach (MivoviaNpc h in MivoviaNpc.All)
        {
            if (!h) continue;
            Vector3 to = h.transform.position - p.transform.position;
            float dy = Mathf.Abs(to.y);
            to.y = 0f;
            float dist = to.magnitude;
            s_pairs.TryGetValue(h, out var pair);
            if (pair == null)
            {
                // Pairs are only started within 2.5 m and while the option is on.
                if (dist > Nearby || !enabled) continue;
                Collider hc = h.GetCollider();
                if (!hc) continue;
                pair = new Pair { Helper = hc };
                s_pairs[h] = pair;
            }
            if (pair.Ignoring)
            {
                // Collide again once they have parted for a moment, or when switched off.
                if (dist > Touching + 0.1f && Time.time - pair.Since > 0.5f || !enabled) Restore(pair, me);
                continue;
            }
            // Pushing means within 1.5 m across and 1.6 m up or down, steering input held, facing
            // the helper within about 63° (dot 0.45), and moving slower than 1.2 m/s.
            bool pushing = enabled && dist < Touching && dy < MaxVerticalGap && move.sqrMagnitude > 0.01f &&
                           Vector3.Dot(move.normalized, to / Mathf.Max(dist, 0.01f)) > BlockedDot && velocity.magnitude < MaxPushSpeed;
            // Blocked time only grows while pushing every frame; any frame without it resets it to
            // zero.
            pair.Blocked = pushing ? pair.Blocked + dt : 0f;
            // More than 0.5 s of steady pushing switches collisions off between the two.
            if (pair.Blocked > Linger) { Physics.IgnoreCollision(me, pair.Helper, true); pair.Ignoring = true; pair.Since = Time.time; pair.Blocked = 0f; }
        }
        // Drop destroyed helpers and pairs that have drifted apart.
        s_gone.Clear();
        // Removals are collected first because the dictionary cannot change while being
        // enumerated.
        foreach (var kv in s_pairs)
        {
            if (!kv.Key || !kv.Value.Helper) { s_gone.Add(kv.Key); continue; }
            // Pairs still ignoring collisions are kept so the restore check above can still turn
            // collisions back on.
            if (!kv.Value.Ignoring && Vector3.Distance(kv.Key.transform.position, p.transform.position) > Forget) s_gone.Add(kv.Key);
        }
        foreach (MivoviaNpc h in s_gone) s_pairs.Remove(h);
    }

    // Turns collisions between the pair back on.
    static void Restore(Pair pair, Collider playerCol)
    {
        if (pair.Helper && playerCol) Physics.IgnoreCollision(playerCol, pair.Helper, false);
        pair.Ignoring = false;
        pair.Blocked = 0f;
    }

    public static int Ignoring
    {
        get { int n = 0; foreach (var kv in s_pairs) if (kv.Value.Ignoring) n++; return n; }
    }

    sealed class Pair
    {
        public Collider Helper;
        public float Blocked;
        public bool Ignoring;
        public float Since;
    }
}

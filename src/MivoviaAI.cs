/*
 * The helper's behaviour loop, driven by the game calling UpdateAI on every AI tick. Each tick
 * passes through a chain of handlers in priority order: bag in use, boats, stepping aside for
 * players, rescue from dungeon roofs, controller-ordered focus work, combat, and then the
 * behaviour of the current mode (follow, wait, clear, loot, or chop, mine, gather and hunt). A
 * handler that takes the tick returns early, so the ones after it do not run that tick. Movement
 * goes through MoveSmart, which adds door opening, ledge jumps and detours around the vanilla
 * path. Several handlers share the same target fields, the skip table and the stuck timer, so one
 * handler can drop or take over another's target.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Mivovia
{
    /// <summary>
    /// AI for the helper: fighting, work modes, following, doors and boats.
    /// </summary>
    public class MivoviaAI : BaseAI
    {
        /// <summary>
        /// Threat scan radius in metres without a ranged weapon. Its value of 20 is also used as
        /// seconds: the RecentFight window, the drop walk timeout in CollectLoot, a skip duration
        /// in Fight, and the repeat window of two spoken lines.
        /// </summary>
        private const float ThreatScanRange = 20f;
        /// <summary>
        /// Threat scan radius used instead when Ranged() finds a usable ranged weapon in the bag.
        /// </summary>
        private const float RangedScanRange = 30f;
        /// <summary>
        /// Drop scan radius around the helper in the work modes; in Wait, scaled by 1.25 it also
        /// limits how far from the anchor a drop may lie (15 m).
        /// </summary>
        private const float LootRadius = 12f;

        /// <summary>
        /// Taken from the same GameObject in Awake; UpdateAI does nothing further while it is
        /// missing or dead.
        /// </summary>
        private MivoviaNpc m_npc;

        /// <summary>
        /// Current combat target. OnHurt, UpdateEnemy, UpdateFocus and Gunnery set it; UpdateEnemy,
        /// Fight and ClearFocus clear it. GetTargetCreature and ShotTarget expose it.
        /// </summary>
        private Character m_enemy;
        /// <summary>
        /// Countdown to the next threat scan in UpdateEnemy; it is reset to 0.5 s after each scan.
        /// </summary>
        private float m_enemyScan;

        /// <summary>
        /// Object currently being hit with a tool or weapon. Depending on the caller this is an
        /// ordered tree or rock, a Chop or Mine target, a spawner in Clear mode, or a breakable in
        /// Loot mode. WorkResource sets it to null when it gives up, and each caller watches for
        /// that.
        /// </summary>
        private GameObject m_resource;
        /// <summary>
        /// Point WorkResource walks to and swings at, refreshed every 0.5 s through m_aimTimer.
        /// </summary>
        private Vector3 m_aim;
        private float m_aimTimer;
        /// <summary>
        /// Countdown between FindResource searches in DoResource, so the search runs at most every
        /// 1.5 s.
        /// </summary>
        private float m_resourceSearch;
        /// <summary>
        /// Time the current resource or pickable was taken on; used for the 180 s and 40 s give-up
        /// limits.
        /// </summary>
        private float m_targetSince;
        /// <summary>
        /// Swings started on the current resource. OnResourceHit copies it into m_swingsAtHit, and
        /// a change of aim collider copies it into m_swingsAtAim. The differences count swings that
        /// did not connect.
        /// </summary>
        private int m_swings;
        private int m_swingsAtHit;
        /// <summary>
        /// Colliders of a multi-part resource that took three swings without a hit. ClosestPoint
        /// leaves them out of the aim search until StartResource clears the set.
        /// </summary>
        private readonly HashSet<Collider> m_badColliders = new HashSet<Collider>();
        private Collider m_aimCollider;
        private int m_swingsAtAim;

        /// <summary>
        /// Pickable being walked to; m_pickSearch is the countdown to the next search for one.
        /// </summary>
        private Pickable m_pickable;
        private float m_pickSearch;

        /// <summary>
        /// Dropped item being walked to by CollectLoot; m_itemScan is the countdown to the next
        /// scan, and m_itemSince is when this item was chosen.
        /// </summary>
        private ItemDrop m_item;
        private float m_itemScan;
        private float m_itemSince;
        /// <summary>
        /// Set when a drop or chest item did not fit and no empty slot is left. DoWork and DoLoot
        /// react to it by switching to Follow and then clear it.
        /// </summary>
        private bool m_bagFull;

        // Controller-ordered work lives on a shelf until there is time for it.
        private GameObject m_focus;
        /// <summary>
        /// Network id of the ordered target; ZDOID.None means no order. m_focus holds the resolved
        /// object and can be null while the id is still set, either because the instance is not
        /// loaded yet or because a tree or rock just broke.
        /// </summary>
        private ZDOID m_focusId = ZDOID.None;
        /// <summary>
        /// Reset on every SetFocus and SwitchFocus. UpdateFocus uses it for the 3 s grace while the
        /// object loads and for the 240 s limit on one piece.
        /// </summary>
        private float m_focusSince;
        /// <summary>
        /// True once the focus has proved to be a tree or rock. Role and position are kept
        /// alongside it so NextRemains can still search for the pieces after the object itself is
        /// destroyed.
        /// </summary>
        private bool m_focusIsResource;
        private Role m_focusRole;
        private Vector3 m_focusPos;
        /// <summary>
        /// Prefab hash of the first ordered object, taken the first time UpdateFocus inspects it.
        /// Zero means it has not been inspected yet, and NextSame does nothing until then.
        /// </summary>
        private int m_focusPrefab;
        /// <summary>
        /// Remains that belong to the first ordered object, as reported by Targets.RemainsOf;
        /// NextRemains searches only for these.
        /// </summary>
        private HashSet<int> m_focusRemains;
        /// <summary>
        /// Position of the first ordered object. NextSame looks for more of the same prefab within
        /// FocusChainRadius of this point.
        /// </summary>
        private Vector3 m_focusOrigin;
        private int m_focusDone;
        /// <summary>
        /// Set by MarkLoot: for eight seconds after a piece is finished, UpdateFocus sweeps drops
        /// near this point before moving on.
        /// </summary>
        private Vector3 m_lootPoint;
        private float m_lootUntil;
        /// <summary>
        /// Radius in metres for chaining to more of the same kind. Its value of 10 is also used as
        /// the Follow-mode drop radius and as the 10 s pickup timeout in CollectLoot.
        /// </summary>
        private const float FocusChainRadius = 10f;

        /// <summary>
        /// Stuck detection shared by every caller of Stuck. m_lastPos moves only when the helper
        /// gets more than 0.5 m away from it. m_stuckFrame makes sure the timer advances once per
        /// frame even if Stuck is called several times in that frame.
        /// </summary>
        private Vector3 m_lastPos;
        private float m_stuckTimer;
        private int m_stuckFrame;

        /// <summary>
        /// Fallback follow state: a spot on the ring around the leader that SpreadOut is walking
        /// to, valid until m_spreadUntil. m_spreadCheck is the countdown to the next crowding
        /// check.
        /// </summary>
        private bool m_spreading;
        private Vector3 m_spreadTo;
        private float m_spreadUntil;
        private float m_spreadCheck;

        /// <summary>
        /// Formation slot state. A free slot, its floor height and a sideways shift are re-tested
        /// every 0.3 s. m_atSlot gives hysteresis, so the helper settles within 0.6 m but leaves
        /// only beyond 1.5 m.
        /// </summary>
        private float m_slotCheck;
        private float m_slotFloor;
        private bool m_slotFree = true;
        private bool m_atSlot;
        private Vector3 m_slotShift;
        /// <summary>
        /// Layer masks built lazily on first use and shared by all helpers.
        /// </summary>
        private static int s_losMask;
        private static int s_shotMask;
        /// <summary>
        /// Countdown for the walled-in check in Fight, which runs at most once per second.
        /// </summary>
        private float m_wallCheck;

        /// <summary>
        /// Current random destination in Hunt mode and the time left before a new one is picked.
        /// </summary>
        private Vector3 m_wanderPoint;
        private float m_wanderTimer;

        /// <summary>
        /// Cached result of Ranged(), refreshed at most once per second together with m_hasMelee.
        /// m_hadRanged detects the moment the ranged weapon stops being usable, which is when the
        /// out-of-ammo line is spoken.
        /// </summary>
        private ItemDrop.ItemData m_ranged;
        private bool m_hasMelee;
        private bool m_hadRanged;
        private float m_rangedCheck;
        /// <summary>
        /// Hysteresis flag for WantRanged: once the enemy is within melee distance, the switch back
        /// to ranged waits until it is 3 m further out.
        /// </summary>
        private bool m_meleeClose;
        private float m_attackCooldown;
        /// <summary>
        /// Shared cooldown for the leader teleport and the indoor catch-up teleport in DoFollow.
        /// </summary>
        private float m_teleportCooldown;
        /// <summary>
        /// True when the resource has more than two colliders; only then are non-connecting
        /// colliders taken out of the aim cycle.
        /// </summary>
        private bool m_multiPart;

        /// <summary>
        /// Radius of the second pickable search, centred on the helper rather than the anchor.
        /// </summary>
        private const float NearbyPick = 12f;
        /// <summary>
        /// Output of FindPickable: there is something to wait for, so Gather idles quietly instead
        /// of complaining.
        /// </summary>
        private bool m_pickWaiting;
        /// <summary>
        /// Equip skips asking again for the role it last equipped while this 1 s timer is running.
        /// </summary>
        private float m_roleTimer;
        private Role m_role;

        /// <summary>
        /// Last status that got a spoken line from Notice, plus the 30 s cooldown between lines.
        /// m_idleTime counts idle seconds before the nothing-found line.
        /// </summary>
        private Status m_noticed;
        private float m_idleTime;
        private float m_noticeCooldown;

        /// <summary>
        /// Seconds with nothing to do in Clear or Loot mode; after three of them the area is
        /// reported done. m_areaScan is the 1 s countdown between spawner or loot searches.
        /// </summary>
        private float m_areaIdle;
        private float m_areaScan;
        /// <summary>
        /// True while m_resource holds a spawner chosen by DoClear rather than a tree or rock.
        /// </summary>
        private bool m_spawnerTarget;
        /// <summary>
        /// Current Loot-mode target and its kind, the time it was chosen (given up after 45 s), and
        /// the wait before the next chest step.
        /// </summary>
        private Component m_loot;
        private Targets.LootKind m_lootKind;
        private float m_lootSince;
        private float m_lootWait;
        /// <summary>
        /// True after LootChest opened the current chest and marked it in use. CloseChest consults
        /// it before clearing that mark.
        /// </summary>
        private bool m_chestOpen;
        /// <summary>
        /// Time the idle stretch began; UpdateIdleLife resets it on every tick that is not idle and
        /// uses it for the 30 s delay before the first emote.
        /// </summary>
        private float m_idleSince;
        private float m_nextIdleEmote;
        private float m_glanceTimer;
        private bool m_glanceAtPlayer = true;
        private Vector3 m_glanceDir = Vector3.forward;
        /// <summary>
        /// Player just waved at; UpdateIdleLife keeps looking at them until m_greetUntil.
        /// </summary>
        private Player m_greet;
        private float m_greetUntil;
        /// <summary>
        /// UpdateMoods runs once per second. The wet and night flags hold last second's weather so
        /// that only a change triggers a remark, and m_moodInit suppresses a remark on the very
        /// first run.
        /// </summary>
        private float m_moodTimer;
        private bool m_moodInit;
        private bool m_wasWet;
        private bool m_wasNight;
        /// <summary>
        /// Time the leader was first seen sitting, or -1 while they are not; the helper sits 1.5 s
        /// later.
        /// </summary>
        private float m_sitAt = -1f;
        /// <summary>
        /// True while sitting at a fire through WarmUp. It tells fire-sitting apart from sitting
        /// along with the leader, so each one only stands up for its own reason.
        /// </summary>
        private bool m_seat;
        /// <summary>
        /// Fire search countdown, the fire found, and the seat chosen beside it; all are refreshed
        /// every 3 s in WarmUp.
        /// </summary>
        private float m_fireScan;
        private Vector3? m_fire;
        private Vector3 m_seatPos;
        private static int s_fireMask;
        /// <summary>
        /// Overlap buffer for FindFire, shared by all helpers; hits beyond 512 colliders are not
        /// seen.
        /// </summary>
        private static readonly Collider[] s_fireHits = new Collider[512];
        private static int s_moveMask;
        private static int s_doorMask;
        /// <summary>
        /// Read access to BaseAI's private m_path list, the path the base pathfinder is following.
        /// BogusPath and CheckPartial inspect it.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> s_path =
            AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        /// <summary>
        /// Jump cooldown shared by HopAfter and AfterMove. m_blockTimer measures how long the
        /// helper has been pushing without moving, and m_blockJumps caps the number of jumps made
        /// in that state.
        /// </summary>
        private float m_jumpCooldown;
        private float m_blockTimer;
        private int m_blockJumps;
        /// <summary>
        /// Door handling. m_doorPause holds the helper still while a door swings. m_openedDoor,
        /// with the side of the door the helper stood on and the time it was opened, is the door to
        /// close again once the helper is through.
        /// </summary>
        private float m_doorScan;
        private float m_doorPause;
        private Door m_openedDoor;
        private float m_openedSide;
        private float m_openedAt;
        /// <summary>
        /// Starts far in the past so the first locked door is mentioned straight away.
        /// </summary>
        private float m_lockedSaid = -999f;
        /// <summary>
        /// Door noted by CheckPartial as the way to m_viaTarget. ThroughDoor steers to its approach
        /// point m_viaNear until m_viaUntil. m_viaCheck limits the search to once per second.
        /// </summary>
        private Door m_viaDoor;
        private Vector3 m_viaNear;
        private Vector3 m_viaTarget;
        private float m_viaUntil;
        private float m_viaCheck;
        /// <summary>
        /// Path and overlap buffers shared by all helpers. Each one is filled and read within a
        /// single call, so none of them carries data between calls.
        /// </summary>
        private static readonly List<Vector3> s_reachPath = new List<Vector3>();
        /// <summary>
        /// Container's private Load method, invoked by reflection in LootChest when a chest is
        /// opened.
        /// </summary>
        private static readonly MethodInfo s_containerLoad = AccessTools.Method(typeof(Container), "Load");
        private static readonly Collider[] s_doorHits = new Collider[256];
        private static readonly Collider[] s_near = new Collider[64];
        private static readonly List<Vector3> s_doorPath = new List<Vector3>();
        private static readonly HashSet<Door> s_doorsSeen = new HashSet<Door>();
        /// <summary>
        /// Keyed by the helper's network id: the last time it stood within 15 m of its leader. The
        /// table is static and therefore shared by all helpers.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_lastNear = new Dictionary<ZDOID, float>();
        private static readonly string[] s_idleEmotes = { "flex", "shrug", "kneel" };
        private float m_yieldLeft;
        private Vector3 m_yieldDir;
        private Player m_yieldFrom;
        private float m_pushTime;
        private float m_yieldScan;
        /// <summary>
        /// Sidestep angles tried in order, mirrored to the side the helper already stands on.
        /// Stepping straight aside comes first; walking straight along the player's push comes
        /// last.
        /// </summary>
        private static readonly float[] s_yieldAngles = { 90f, -90f, 60f, -60f, 120f, -120f, 35f, -35f, 0f };
        private float m_lostCheck;
        /// <summary>
        /// Counts consecutive once-per-second checks that found the helper outdoors on a dungeon;
        /// the second one triggers the teleport back.
        /// </summary>
        private int m_onRoof;
        /// <summary>
        /// CatchUp bookkeeping: when it last ran, and since when the leader has been far away
        /// without a break. -1 means no gap is being timed.
        /// </summary>
        private float m_lastFollowAt;
        private float m_farSince = -1f;
        /// <summary>
        /// Distance in metres within which the helper leaps to a seat or to shore instead of
        /// walking or sitting down at once.
        /// </summary>
        private const float LeapRange = 12f;
        /// <summary>
        /// Beyond this distance the helper neither chases the leader's boat nor sweeps loot after a
        /// fight in Follow mode.
        /// </summary>
        private const float ChaseRange = 40f;
        private float m_shipScan;
        /// <summary>
        /// Boat the leader is on, refreshed every 0.5 s, or null.
        /// </summary>
        private Ship m_leaderShip;
        /// <summary>
        /// Since when the helper has been unable to join the leader's boat; once Cfg.ShipCatchUp
        /// seconds have passed it is placed on a seat without walking. -1 while not waiting.
        /// </summary>
        private float m_leftBehindSince = -1f;
        /// <summary>
        /// While riding, the time until which the helper stays standing after a fight or a
        /// sing-along before sitting back down.
        /// </summary>
        private float m_standUntil;
        /// <summary>
        /// Since when a shore goal has existed; -1 when there is none. It debounces AshoreGoal.
        /// </summary>
        private float m_goAshoreSince = -1f;
        private float m_noRoomSaid = -999f;
        /// <summary>
        /// Last anchor seen while riding, and whether that anchor lay on the boat. The anchor is
        /// re-evaluated only when it changes.
        /// </summary>
        private Vector3 m_seenAnchor;
        private bool m_anchorAboard;
        private float m_reseatCheck;
        private float m_singNext;
        private static readonly string[] s_singStanding = { "cheer", "toast", "headbang", "vibe", "toast", "cheer" };
        private static readonly string[] s_singSeated = { "toast", "cheer" };
        /// <summary>
        /// Cannon target, the 0.25 s thinking countdown, the 1.5 s throttle on changing guns, and
        /// the time a target was last held.
        /// </summary>
        private Character m_gunTarget;
        private float m_gunThink;
        private float m_gunMoveAt;
        private float m_gunLastTarget = -999f;
        private static int s_gunLosMask;

        /// <summary>
        /// Records where drops from the piece just finished should lie. That is the focus object
        /// while it still exists, otherwise the remembered spot of a broken tree or rock, otherwise
        /// the helper's own position. UpdateFocus sweeps drops around it for eight seconds, and
        /// setting m_itemScan to 0.3 brings the first scan forward.
        /// </summary>
        private void MarkLoot()
        {
            m_lootPoint = m_focus ? m_focus.transform.position
                : m_focusIsResource ? m_focusPos : transform.position;
            m_lootUntil = Time.time + 8f;
            m_itemScan = 0.3f;
        }

        protected override void Awake()
        {
            base.Awake();
            m_npc = GetComponent<MivoviaNpc>();
            m_idleSince = Time.time;
        }

        /// <summary>
        /// Drops every target and timer so the helper starts over. CloseChest has to run before
        /// m_loot is cleared, because it needs the container to release the chest's in-use mark.
        /// </summary>
        public void ResetState()
        {
            m_enemy = null;
            m_resource = null;
            m_pickable = null;
            m_item = null;
            m_resourceSearch = 0f;
            m_pickSearch = 0f;
            m_itemScan = 0f;
            m_bagFull = false;
            m_stuckTimer = 0f;
            m_noticed = Status.None;
            m_roleTimer = 0f;
            ClearFocus();
            CloseChest();
            m_loot = null;
            m_spawnerTarget = false;
            m_areaIdle = 0f;
            m_areaScan = 0f;
            m_yieldLeft = 0f;
            m_doorPause = 0f;
            m_farSince = -1f;
            m_seat = false;
        }

        /// <summary>What the helper is fighting right now, if anything.</summary>
        internal Character ShotTarget => m_enemy;

        /// <summary>
        /// Reports m_enemy to the base AI as this AI's target creature.
        /// </summary>
        public override Character GetTargetCreature()
        {
            return m_enemy;
        }

        /// <summary>
        /// Retaliation when hit. Passive helpers never react. The attacker must be another
        /// character that is not a player or a helper and that counts as an enemy. It replaces the
        /// current target at once, without the 2 m closer rule that UpdateEnemy applies.
        /// </summary>
        public void OnHurt(Character attacker)
        {
            if (m_npc.IsPassive())
            {
                return;
            }
            if (attacker && attacker != m_character && !attacker.IsPlayer()
                && !(attacker is MivoviaNpc) && IsEnemy(attacker))
            {
                m_enemy = attacker;
            }
        }

        /// <summary>
        /// Only the id is stored; UpdateFocus resolves the object through ZNetScene, so an order
        /// can name something not yet loaded. Clearing the prefab, remains and done count starts a
        /// new chain.
        /// </summary>
        public void SetFocus(ZDOID id)
        {
            ClearFocus();
            m_focusId = id;
            m_focusSince = Time.time;
            m_focusPrefab = 0;
            m_focusRemains = null;
            m_focusDone = 0;
        }

        /// <summary>
        /// Releases the resource, enemy or pickable only when they point at the focus object
        /// itself, so targets picked up elsewhere survive.
        /// </summary>
        private void ClearFocus()
        {
            if (m_focus && m_resource == m_focus)
            {
                m_resource = null;
            }
            if (m_focus && m_enemy && m_enemy.gameObject == m_focus)
            {
                m_enemy = null;
            }
            if (m_focus && m_pickable && m_pickable.gameObject == m_focus)
            {
                m_pickable = null;
            }
            m_focus = null;
            m_focusId = ZDOID.None;
            m_focusIsResource = false;
        }

        /// <summary>
        /// Moves the focus to the next piece of the job. Objects without a valid network view are
        /// refused, and the caller then ends the chain. The resource and pickable tied to the old
        /// focus are released, and the time is reset so the 240 s limit applies to each piece
        /// separately.
        /// </summary>
        private bool SwitchFocus(GameObject next)
        {
            ZNetView nv = next ? next.GetComponent<ZNetView>() : null;
            if (!nv || !nv.IsValid())
            {
                return false;
            }
            if (m_resource == m_focus)
            {
                m_resource = null;
            }
            if (m_pickable && m_pickable.gameObject == m_focus)
            {
                m_pickable = null;
            }
            m_focus = next;
            m_focusId = nv.GetZDO().m_uid;
            m_focusSince = Time.time;
            return true;
        }

        /// <summary>The next bit of the pile the player knocked over, tool kept.</summary>
        private bool NextRemains()
        {
            if (!m_focusIsResource)
            {
                return false;
            }
            GameObject next = Targets
                .FindRemains(m_focusPos, m_focusRole, Gear.ToolTier(m_npc.Bag, m_focusRole),
                    m_focusRemains, Skipped);
            if (!SwitchFocus(next))
            {
                return false;
            }
            m_resource = next;
            StartResource();
            return true;
        }

        /// <summary>The next bit of the same kind, followed a little before letting go.</summary>
        private bool NextSame()
        {
            if (m_focusPrefab == 0)
            {
                return false;
            }
            m_focusDone++;
            int tier = m_focusIsResource ? Gear.ToolTier(m_npc.Bag, m_focusRole) : 0;
            GameObject next = Targets.FindSame(m_focusPrefab, m_focusOrigin,
                FocusChainRadius, transform.position, tier, Skipped);
            if (!SwitchFocus(next))
            {
                return false;
            }
            m_focusIsResource = false;
            return true;
        }

        /// <summary>Next bit of the job, or done for this one.</summary>
        private bool FocusNext()
        {
            MarkLoot();
            if (NextRemains() || NextSame())
            {
                return true;
            }
            FocusDone();
            return false;
        }

        /// <summary>
        /// Works through the ordered target and its remains, then more of the same kind.
        /// </summary>
        private bool UpdateFocus(float dt)
        {
            if (m_focusId.IsNone())
            {
                return false;
            }
            if (!m_focus)
            {
                // A broken tree or rock leaves no object behind: move on to its remains or more of
                // its kind.
                if (m_focusIsResource)
                {
                    if (!FocusNext())
                    {
                        return false;
                    }
                }
                else
                {
                    m_focus = ZNetScene.instance.FindInstance(m_focusId);
                    if (!m_focus)
                    {
                        // A missing object gets three seconds to load before the order is dropped.
                        if (Time.time - m_focusSince > 3f)
                        {
                            ClearFocus();
                        }
                        return false;
                    }
                }
            }
            // FocusNext may already have switched m_focus to a new, valid object, in which case
            // work goes on with that one.
            if (!ValidTarget(m_focus) && !FocusNext())
            {
                return false;
            }
            // The order ends when the helper is more than 90 m from the object or has spent 240 s
            // on the current piece.
            if (Vector3.Distance(m_focus.transform.position, transform.position) > 90f
                || Time.time - m_focusSince > 240f)
            {
                FocusDone();
                return false;
            }
            Character c = m_focus.GetComponent<Character>();
            if (c)
            {
                // A creature that died or stopped being hostile ends the order; FocusDone then
                // opens the loot window.
                if (c.IsDead() || !IsEnemy(c))
                {
                    FocusDone();
                    return false;
                }
                m_enemy = c;
                m_npc.SetStatus(Status.Fighting);
                Fight(dt);
                return true;
            }
            // Taken once, from the first non-character object, so every later chain step is
            // compared against the original.
            if (m_focusPrefab == 0)
            {
                m_focusPrefab = m_focus.GetComponent<ZNetView>().GetZDO().GetPrefab();
                m_focusRemains = Targets.RemainsOf(m_focus);
                m_focusOrigin = m_focus.transform.position;
            }
            // During the eight seconds after a piece, drops within 8 m of the helper that also lie
            // within 8 m of the loot point come first.
            if (Time.time < m_lootUntil && CollectLoot(dt, m_lootPoint, 8f, 8f))
            {
                m_npc.SetStatus(Status.Collecting);
                return true;
            }
            Pickable p = m_focus.GetComponent<Pickable>();
            if (p)
            {
                // Already picked, or skipped after an earlier failure: move on.
                if (!p.CanBePicked() || Skipped(p.gameObject))
                {
                    FocusNext();
                    return true;
                }
                if (m_pickable != p)
                {
                    m_pickable = p;
                    m_targetSince = Time.time;
                    m_stuckTimer = 0f;
                }
                // Holds off TryPickable's own search, so a pickable that turns unpickable this
                // tick is not replaced by some other pickable near the helper.
                m_pickSearch = 1f;
                TryPickable(dt, Mode.Gather, transform.position);
                // TryPickable clears m_pickable after picking or when skipping it, and either way
                // the next piece follows.
                if (!m_pickable)
                {
                    FocusNext();
                }
                return true;
            }
            if (!Targets.RoleFor(m_focus, out Role role))
            {
                FocusDone();
                return false;
            }
            int tier = Gear.ToolTier(m_npc.Bag, role);
            // A tier below zero means no axe or pickaxe at all, so the line names the missing
            // tool; otherwise the tool is too weak. ClearFocus is used here rather than FocusDone,
            // so no loot window opens.
            if (tier < Targets.MinToolTier(m_focus))
            {
                m_npc.Say(tier < 0
                    ? (role == Role.Axe ? "$mivovia_say_noaxe" : "$mivovia_say_nopickaxe")
                    : "$mivovia_say_weaktool");
                ClearFocus();
                return false;
            }
            Equip(role);
            m_focusIsResource = true;
            m_focusRole = role;
            // Kept so NextRemains can search from here after the object breaks.
            m_focusPos = m_focus.transform.position;
            if (m_resource != m_focus)
            {
                m_resource = m_focus;
                StartResource();
            }
            // Between swings, drops within 5 m are collected first.
            if (!m_npc.InAttack()
                && CollectLoot(dt, transform.position, 5f, 5f))
            {
                m_npc.SetStatus(Status.Collecting);
                return true;
            }
            m_npc.SetStatus(Status.Working);
            WorkResource(dt);
            // WorkResource dropped the object, either skipping it after getting stuck or after too
            // many swings without a hit, even though it still exists. The chain moves on rather
            // than coming back to it.
            if (m_resource != m_focus && ValidTarget(m_focus))
            {
                FocusNext();
            }
            return true;
        }

        /// <summary>
        /// Stamping the fight time makes RecentFight true for the next 20 s, which lets Follow and
        /// Wait sweep the drops of the finished job.
        /// </summary>
        private void FocusDone()
        {
            ClearFocus();
            m_lastFightTime = Time.time;
        }

        /// <summary>
        /// Called when a swing connects. It resets WorkResource's count of swings without a hit.
        /// </summary>
        public void OnResourceHit()
        {
            m_swingsAtHit = m_swings;
        }

        /// <summary>
        /// Returns false only when the base AI update fails. Cooldowns tick down first. Walking is
        /// switched off each tick, so only FollowSlot can slow to a walk. UpdateDoors runs before
        /// any movement so door pauses expire. The handlers that follow are tried in priority
        /// order.
        /// </summary>
        public override bool UpdateAI(float dt)
        {
            if (!base.UpdateAI(dt))
            {
                return false;
            }

            if (!m_npc || m_npc.IsDead() || m_npc.Bag == null)
            {
                return true;
            }

            m_attackCooldown -= dt;
            m_teleportCooldown -= dt;
            m_noticeCooldown -= dt;
            m_roleTimer -= dt;
            m_jumpCooldown -= dt;
            m_character.SetWalk(false);
            UpdateDoors(dt);

            // While a player has the helper's bag open, the helper stops drawing, stands still and
            // faces the nearest player within 6 m.
            if (m_npc.IsBagInUse())
            {
                m_npc.CancelDraw();
                StopMoving();
                Player p = Player.GetClosestPlayer(transform.position, 6f);
                if (p)
                {
                    LookAt(p.GetHeadPoint());
                }
                return true;
            }

            Mode mode = m_npc.GetMode();
            Player leader = m_npc.FindPlayer(m_npc.GetFollowId());
            UpdateMoods(dt, mode, leader);

            if (UpdateShip(dt, mode, leader))
            {
                return true;
            }
            if (Yield(dt))
            {
                return true;
            }
            if (CheckLost(dt, mode, leader))
            {
                return true;
            }

            // Controller-ordered trees and stones override the mode sweeps.
            if (UpdateFocus(dt))
            {
                return true;
            }

            UpdateEnemy(dt, mode, leader);
            if (m_enemy)
            {
                m_npc.SetStatus(Status.Fighting);
                m_areaIdle = 0f;
                Fight(dt);
                return true;
            }

            switch (mode)
            {
                // Within 20 s of a fight and with the leader inside 40 m, drops up to 10 m from
                // the helper (scanned within 8 m) are collected before following on.
                case Mode.Follow:
                    // Back from a fight, pick up the drops while the leader is close.
                    if (!RecentFight() || !leader
                        || Vector3.Distance(leader.transform.position, transform.position) >= ChaseRange
                        || !CollectLoot(dt, transform.position, FocusChainRadius, 8f))
                    {
                        DoFollow(dt, leader);
                    }
                    break;
                case Mode.Wait:
                    m_npc.SetStatus(Status.None);
                    Equip(Role.Combat);
                    // Wait sweeps drops only after a fight, up to 15 m from the anchor. Without
                    // loot it tries to warm up at a fire, and failing that it stands within 1.5 m
                    // of the anchor.
                    if (!RecentFight()
                        || !CollectLoot(dt, m_npc.GetAnchor(),
                            LootRadius * 1.25f, 8f))
                    {
                        if (!WarmUp(dt, m_npc.GetAnchor()))
                        {
                            IdleAt(dt, m_npc.GetAnchor(), 1.5f);
                        }
                    }
                    break;
                case Mode.Clear:
                    DoClear(dt);
                    break;
                case Mode.Loot:
                    DoLoot(dt);
                    break;
                // Chop, Mine, Gather and Hunt all go through DoWork.
                default:
                    DoWork(dt, mode);
                    break;
            }
            // Runs only when one of the mode handlers stamped this frame as idle through MarkIdle.
            UpdateIdleLife(dt, leader);
            return true;
        }

        /// <summary>
        /// Returns true once within max(dist, 0.5) metres horizontally. A door pause or a door
        /// being opened by ThroughDoor halts the step, and ThroughDoor may also swap the
        /// destination for a door's approach point. When MoveTo returns true, or the indoor path
        /// leaves the roof, the helper steers straight at the point instead. AfterMove then handles
        /// jumps and doors, and CheckPartial notes a door when the path ends short.
        /// </summary>
        private bool MoveSmart(float dt, Vector3 point, float dist, bool run)
        {
            if (Utils.DistanceXZ(point, transform.position) <= Mathf.Max(dist, 0.5f))
            {
                StopMoving();
                return true;
            }
            if (m_doorPause > 0f)
            {
                StopMoving();
                return false;
            }
            if (ThroughDoor(ref point, ref dist))
            {
                StopMoving();
                return false;
            }
            if (MoveTo(dt, point, dist, run) || BogusPath())
            {
                Vector3 dir = point - transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f)
                {
                    MoveTowards(dir.normalized, run);
                }
            }
            AfterMove(dt);
            CheckPartial(point);
            return false;
        }

        /// <summary>
        /// Stand near the point, but do not walk into a player standing on it.
        /// </summary>
        private void IdleAt(float dt, Vector3 point, float tolerance)
        {
            float d = Utils.DistanceXZ(point, transform.position);
            if (d > tolerance && !(d < tolerance + 2f && PlayerOn(point, 1.3f)))
            {
                MoveSmart(dt, point, tolerance * 0.5f, d > 8f);
                return;
            }
            StopMoving();
            MarkIdle();
        }

        /// <summary>
        /// Each caller passes its own limit (1.5, 6 or 8 s) against the same timer. Callers reset
        /// m_stuckTimer when they take a new target so time stuck on the old one does not carry
        /// over. Slow creeping that stays within 0.5 m of m_lastPos keeps counting as stuck.
        /// </summary>
        private bool Stuck(float dt, float limit = 6f)
        {
            // Several modules keep their own timers; count the displacement once per frame.
            if (m_stuckFrame != Time.frameCount)
            {
                m_stuckFrame = Time.frameCount;
                if (Vector3.Distance(transform.position, m_lastPos) > 0.5f)
                {
                    m_lastPos = transform.position;
                    m_stuckTimer = 0f;
                }
                else
                {
                    m_stuckTimer += dt;
                }
            }
            return m_stuckTimer > limit;
        }

        /// <summary>
        /// The role is recorded only when EnsureRole reports success, so a failed equip is retried
        /// on the next tick rather than waiting a second. The ranged role also receives the current
        /// enemy.
        /// </summary>
        private void Equip(Role role)
        {
            if (role == m_role && m_roleTimer > 0f)
            {
                return;
            }
            if (Gear.EnsureRole(m_npc, role, role == Role.Ranged ? m_enemy : null))
            {
                m_role = role;
                m_roleTimer = 1f;
            }
        }

        /// <summary>
        /// Records an expiry time by instance id. A later call for the same object overwrites it,
        /// so a shorter skip can replace a longer one. Entries are never removed; Skipped treats
        /// expired ones as absent.
        /// </summary>
        private void Skip(GameObject go, float seconds)
        {
            if (go)
            {
                m_skip[go.GetInstanceID()] = Time.time + seconds;
            }
        }

        /// <summary>
        /// Passed as the filter predicate to the Targets searches as well as used directly. The
        /// object must not be null.
        /// </summary>
        private bool Skipped(GameObject go)
        {
            return m_skip.TryGetValue(go.GetInstanceID(), out float until) && Time.time < until;
        }

        /// <summary>
        /// Idle time accumulates across ticks until DoResource or TryPickable finds work and resets
        /// it. After four seconds the nothing-found status and line follow.
        /// </summary>
        private void NothingToDo(float dt, Vector3 anchor)
        {
            m_idleTime += dt;
            if (m_idleTime > 4f)
            {
                Notice(Status.NothingFound, "$mivovia_say_nothing");
            }
            IdleAt(dt, anchor, 3f);
        }

        /// <summary>
        /// The status is set on every call. The line is spoken only for a status different from the
        /// last one spoken and outside the 30 s cooldown; resuming work sets m_noticed back to
        /// None, so the same complaint can come again later.
        /// </summary>
        private void Notice(Status status, string token)
        {
            m_npc.SetStatus(status);
            if (m_noticed == status || m_noticeCooldown > 0f)
            {
                return;
            }
            m_noticed = status;
            m_noticeCooldown = 30f;
            m_npc.Say(token);
        }

        /// <summary>
        /// Teleports beside the leader when beyond Cfg.TeleportDistance, with a 5 s cooldown.
        /// Indoors a lasting gap triggers CatchUp. Otherwise the helper walks to its formation
        /// slot, or, when Formation gives none, keeps a ring of the leader's spacing.
        /// </summary>
        private void DoFollow(float dt, Player leader)
        {
            m_npc.SetStatus(Status.None);
            Equip(Role.Combat);

            if (!leader)
            {
                StopMoving();
                return;
            }
            Vector3 lp = leader.transform.position;
            float d = Vector3.Distance(lp, transform.position);
            if (d > Cfg.TeleportDistance && m_teleportCooldown <= 0f && !leader.IsTeleporting())
            {
                m_teleportCooldown = 5f;
                m_npc.TeleportNear(lp, -leader.transform.forward);
                return;
            }
            if (m_teleportCooldown <= 0f && CatchUp(leader, d))
            {
                m_teleportCooldown = 5f;
                return;
            }

            if (Formation.SlotFor(m_npc, leader, out Vector3 slot, out Vector3 leaderVel))
            {
                FollowSlot(dt, leader, slot, leaderVel, d);
                return;
            }
            // Fall back: no formation slot.
            float s = Formation.SpacingOf(leader);
            // Close enough means within spacing plus half a metre, within 1.2 m of the leader's
            // height and in sight. There the helper spreads out or stands and maybe sits.
            // Otherwise it walks to within max(1, spacing − 0.5), running beyond 8 m.
            if (d < s + 0.5f
                && Mathf.Abs(lp.y - transform.position.y) < 1.2f
                && InSight(lp))
            {
                if (SpreadOut(dt, lp, s))
                {
                    return;
                }
                StopMoving();
                MarkIdle();
                SitWithLeader(leader);
                return;
            }
            m_spreading = false;
            MoveSmart(dt, lp, Mathf.Max(1f, s - 0.5f), d > 8f);
            HopAfter(leader);
        }

        /// <summary>
        /// Every 0.5 to 0.8 s, while not already moving aside, this adds up pushes away from other
        /// helpers following the same leader that are closer than 0.85 × spacing, and away from a
        /// leader closer than 0.6 × spacing. The result is placed back on the ring around the
        /// leader, and the helper walks there for up to four seconds. Returns true while walking.
        /// </summary>
        private bool SpreadOut(float dt, Vector3 lp, float s)
        {
            m_spreadCheck -= dt;
            if (!m_spreading && m_spreadCheck <= 0f)
            {
                m_spreadCheck = 0.5f + Random.value * 0.3f;
                Vector3 push = Vector3.zero;
                long id = m_npc.GetFollowId();
                foreach (MivoviaNpc other in MivoviaNpc.All)
                {
                    if (!other || other == m_npc || other.IsDead()
                        || other.GetMode() != Mode.Follow || other.GetFollowId() != id)
                    {
                        continue;
                    }
                    Vector3 delta = (transform.position - other.transform.position).Horizontal();
                    float gap = delta.magnitude;
                    if (gap < s * 0.85f)
                    {
                        Vector3 away = gap > 0.05f ? delta / gap
                            : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                        // Each crowding helper pushes by spacing minus gap. With spacing 3 and a
                        // helper 1 m away, the push is 2 m directly away from it.
                        push += away * (s - gap);
                    }
                }
                Vector3 fromLeader = (transform.position - lp).Horizontal();
                if (fromLeader.magnitude < s * 0.6f)
                {
                    // Standing exactly on the leader, the helper backs off along its own facing.
                    push += (fromLeader.sqrMagnitude > 0.01f ? fromLeader.normalized
                             : -transform.forward.Horizontal().normalized) * (s * 0.85f - fromLeader.magnitude);
                }
                if (push.sqrMagnitude > 0.01f)
                {
                    // Step at least a metre, staying on the leader ring.
                    if (push.magnitude < 1f)
                    {
                        push = push.normalized;
                    }
                    Vector3 spot = transform.position + push;
                    Vector3 o = (spot - lp).Horizontal();
                    if (o.sqrMagnitude < 0.01f)
                    {
                        o = push.Horizontal();
                    }
                    // The spot is clamped to between 0.7 and 1.0 spacings plus 0.4 m from the
                    // leader. With spacing 3 that is between 2.1 and 3.4 m.
                    spot = lp + o.normalized * Mathf.Clamp(o.magnitude, s * 0.7f, s + 0.4f);
                    if (SlotFree(lp, spot, out float sf))
                    {
                        spot.y = sf;
                        m_spreadTo = spot;
                        m_spreading = true;
                        m_spreadUntil = Time.time + 4f;
                    }
                }
            }
            if (!m_spreading)
            {
                return false;
            }
            if (Time.time > m_spreadUntil || MoveSmart(dt, m_spreadTo, 0.3f, false))
            {
                m_spreading = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every 0.3 s the slot and three shifts of 1.2 m (either side, and towards the leader) are
        /// tested, and the first free one wins along with its floor height. If none is free,
        /// Formation's fallback point is used. Against a moving leader the goal leads by 0.4 s of
        /// their velocity, so at 4 m/s it sits 1.6 m ahead of the slot.
        /// </summary>
        private void FollowSlot(float dt, Player leader, Vector3 slot, Vector3 leaderVel, float d)
        {
            Vector3 lp = leader.transform.position;
            m_slotCheck -= dt;
            if (m_slotCheck <= 0f)
            {
                m_slotCheck = 0.3f;
                m_slotFree = false;
                Vector3 toLeader = (lp - slot).Horizontal();
                toLeader = toLeader.sqrMagnitude > 0.01f ? toLeader.normalized : Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, toLeader);
                foreach (Vector3 shift in new[] { Vector3.zero, side * 1.2f,
                                                  -side * 1.2f, toLeader * 1.2f })
                {
                    if (SlotFree(lp, slot + shift, out m_slotFloor))
                    {
                        m_slotFree = true;
                        m_slotShift = shift;
                        break;
                    }
                }
            }
            Vector3 goal = slot + m_slotShift;
            if (m_slotFree)
            {
                goal.y = m_slotFloor;
            }
            else
            {
                goal = Formation.FallbackPoint(m_npc, leader);
            }

            float speed = leaderVel.magnitude;
            // The leader counts as moving above 0.7 m/s; below that the helper settles.
            bool moving = speed > 0.7f;
            if (moving)
            {
                goal += leaderVel * 0.4f;
            }
            float gd = Utils.DistanceXZ(goal, transform.position);
            if (!moving && gd < (m_atSlot ? 1.5f : 0.6f))
            {
                m_atSlot = true;
                StopMoving();
                MarkIdle();
                SitWithLeader(leader);
                return;
            }
            m_atSlot = false;
            // Match the leader's pace while walking; a walking leader stays mostly untouched.
            if (moving && gd < 0.8f)
            {
                m_character.SetWalk(speed < 2.5f);
                MoveTowards(leaderVel / speed, speed > 5f);
                AfterMove(dt);
                return;
            }
            // Run rules. A still leader: run if the goal is over 3 m away or the leader over 8 m.
            // A leader above 5 m/s: always run. Between 2.5 and 5 m/s: run beyond 1.5 m. Slower:
            // run beyond 5 m and walk within 1.2 m.
            bool run;
            if (!moving)
            {
                run = gd > 3f || d > 8f;
            }
            else if (speed > 5f)
            {
                run = true;
            }
            else if (speed > 2.5f)
            {
                run = gd > 1.5f;
            }
            else
            {
                run = gd > 5f;
                if (gd < 1.2f)
                {
                    m_character.SetWalk(true);
                }
            }
            MoveSmart(dt, goal, moving ? 0.3f : 0.35f, run);
            HopAfter(leader);
        }

        private bool SlotFree(Vector3 leaderPos, Vector3 slot, out float floor)
        {
            floor = leaderPos.y;
            InitMasks();
            // Nothing between the leader and the slot line: that would be a different room.
            if (Physics.Linecast(leaderPos + Vector3.up, slot + Vector3.up, s_moveMask,
                    QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (!Physics.Raycast(new Vector3(slot.x, leaderPos.y + 2f, slot.z), Vector3.down,
                    out RaycastHit floorHit, 4.5f, s_moveMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (Mathf.Abs(floorHit.point.y - leaderPos.y) > 1.6f)
            {
                return false;
            }
            Vector3 stand = floorHit.point;
            if (Physics.CheckCapsule(stand + Vector3.up * 0.8f, stand + Vector3.up * 1.6f, 0.4f,
                    s_moveMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (ZoneSystem.instance && !m_character.InInterior())
            {
                float water = ZoneSystem.instance.m_waterLevel;
                if (stand.y < water - 0.8f && leaderPos.y > water - 0.5f)
                {
                    return false;
                }
            }
            floor = stand.y;
            return true;
        }

        /// <summary>A short jump when the leader is on higher ground close by, like climbing up with them.</summary>
        private void HopAfter(Player leader)
        {
            Vector3 lp = leader.transform.position;
            float up = lp.y - transform.position.y;
            if (up > 0.7f && up < 1.8f && Utils.DistanceXZ(lp, transform.position) < 3.5f
                && m_jumpCooldown <= 0f && m_character.IsOnGround() && !m_npc.InAttack())
            {
                Vector3 to = (lp - transform.position).Horizontal().normalized;
                LookTowards(to);
                m_character.SetMoveDir(to);
                if (IsLookingTowards(to, 30f))
                {
                    m_character.Jump(false);
                    m_jumpCooldown = 1.5f;
                }
            }
        }

        /// <summary>
        /// How far from the mode's centre a target may be. A ranged weapon adds half its range: 14
        /// m with a bow-type weapon, 3.5 m with a shotgun. For example, following a leader with a
        /// bow, targets within 39 m of the leader count. Wait and Loot also accept anything very
        /// close to the helper itself.
        /// </summary>
        private bool InLeash(Vector3 p, Mode mode, Player leader)
        {
            float stretch = m_ranged != null ? ShootRange(m_ranged) * 0.5f : 0f;
            switch (mode)
            {
                case Mode.Follow:
                    return leader
                        ? Vector3.Distance(p, leader.transform.position) < 25f + stretch
                        : Vector3.Distance(p, transform.position) < ThreatScanRange + stretch;
                case Mode.Wait:
                    return Vector3.Distance(p, m_npc.GetAnchor()) < ThreatScanRange + stretch
                        || Vector3.Distance(p, transform.position) < 6f;
                case Mode.Clear:
                    return Vector3.Distance(p, m_npc.GetAnchor()) < Cfg.ClearRadius + 5f + stretch;
                case Mode.Loot:
                    return Vector3.Distance(p, m_npc.GetAnchor()) < Cfg.LootRadius + 5f + stretch
                        || Vector3.Distance(p, transform.position) < 8f;
                default:
                    return Vector3.Distance(p, m_npc.GetAnchor()) < Cfg.WorkRadius + 15f + stretch;
            }
        }

        // Passive helpers fight only when clearing, or when hunting what the filter asks for.
        private bool MayFight(Character c, Mode mode)
        {
            if (!m_npc.IsPassive() || mode == Mode.Clear)
            {
                return true;
            }
            return mode == Mode.Hunt && Targets.IsHuntable(c, m_npc.GetFilterSet());
        }

        /// <summary>
        /// A dead target first gets its celebration through OnEnemyDown and is then dropped in the
        /// same call, so the celebration happens once per kill. Targets are also dropped when no
        /// longer hostile, outside the leash, beyond 45 m, or not allowed by MayFight. Gunnery
        /// calls this with a fixed 0.25 s step.
        /// </summary>
        private void UpdateEnemy(float dt, Mode mode, Player leader)
        {
            if (m_enemy && m_enemy.IsDead())
            {
                OnEnemyDown(m_enemy);
            }
            if (m_enemy
                && (m_enemy.IsDead() || !IsEnemy(m_enemy)
                    || !InLeash(m_enemy.transform.position, mode, leader)
                    || Vector3.Distance(m_enemy.transform.position, transform.position) > 45f
                    || !MayFight(m_enemy, mode)))
            {
                m_enemy = null;
            }

            // Keep the current target between scans, and do not switch unless something
            // is clearly closer, so the target does not flip back and forth.
            m_enemyScan -= dt;
            if (m_enemyScan > 0f)
            {
                return;
            }
            m_enemyScan = 0.5f;

            // A candidate replaces the current target only when at least 2 m closer. With the
            // current target at 10 m, a new one at 8.5 m is ignored and one at 7.9 m is taken.
            Character best = FindThreat(mode, leader);
            if (best && (!m_enemy || Vector3.Distance(best.transform.position, transform.position)
                + 2f < Vector3.Distance(m_enemy.transform.position, transform.position)))
            {
                m_enemy = best;
            }
        }

        /// <summary>
        /// Scans every character and keeps the closest that passes. Players, helpers, non-enemies,
        /// skipped creatures and AI-excluded creatures are never chosen. Clear mode has its own
        /// rule (the anchor's circle). Other modes use the scan range, the leash, line of sight
        /// beyond 1.5 m, and a walkable path when the target is out of shooting range.
        /// </summary>
        private Character FindThreat(Mode mode, Player leader)
        {
            ItemDrop.ItemData ranged = Ranged();
            Character best = null;
            float bestDist = float.MaxValue;
            bool clear = mode == Mode.Clear;
            Vector3 anchor = m_npc.GetAnchor();

            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == m_character || c.IsDead() || c.m_aiSkipTarget || c.IsPlayer()
                    || c is MivoviaNpc || !IsEnemy(c) || Skipped(c.gameObject))
                {
                    continue;
                }
                // Leave sleeping creatures alone unless clearing.
                BaseAI ai = c.GetBaseAI();
                if (ai && ai.IsSleeping() && !clear)
                {
                    continue;
                }
                if (!MayFight(c, mode))
                {
                    continue;
                }
                if (clear)
                {
                    // Everything inside the anchor's circle; animals only once they are fighting.
                    float near = Vector3.Distance(c.transform.position, transform.position);
                    // Distance is compared first so that the costlier Reachable path query runs
                    // only for a closer candidate.
                    if (near >= bestDist
                        || Vector3.Distance(c.transform.position, anchor) > Cfg.ClearRadius
                        || (Targets.IsHuntable(c) && !(ai && ai.GetTargetCreature()))
                        || Skipped(c.gameObject)
                        || !Reachable(c.transform.position, Cfg.ClearRadius * 1.5f + 5f))
                    {
                        continue;
                    }
                    best = c;
                    bestDist = near;
                    continue;
                }
                float scan = ranged != null ? RangedScanRange : ThreatScanRange;
                if (Targets.IsHuntable(c))
                {
                    // Animals only when hunted, or when they go for us, a player or a helper.
                    Character target = ai ? ai.GetTargetCreature() : null;
                    bool hostile = target && (target == m_character
                        || target.IsPlayer() || target is MivoviaNpc);
                    if (mode == Mode.Hunt && Targets.IsHuntable(c, m_npc.GetFilterSet()))
                    {
                        // Hunted animals are searched over the whole work area plus 10 m, not just
                        // the usual scan range.
                        scan = Cfg.WorkRadius + FocusChainRadius;
                    }
                    else if (!hostile)
                    {
                        continue;
                    }
                }
                Vector3 pos = c.transform.position;
                float d = Vector3.Distance(pos, transform.position);
                if (d > scan || d >= bestDist || !InLeash(pos, mode, leader))
                {
                    continue;
                }
                if (d > 1.5f && !ClearLine(c))
                {
                    continue;
                }
                // Somewhere to stand on foot, or a throw to take: not one closed behind a wall.
                if (d > 2.5f && (ranged == null || d > ShootRange(ranged)) && !HavePath(pos))
                {
                    continue;
                }
                best = c;
                bestDist = d;
            }
            return best;
        }

        /// <summary>
        /// Casts from the eye to the target's centre against terrain, static geometry and building
        /// pieces only, so creatures and small objects do not block sight.
        /// </summary>
        private bool ClearLine(Character c)
        {
            if (s_losMask == 0)
            {
                s_losMask = LayerMask.GetMask("terrain", "static_solid", "piece");
            }
            return !Physics.Linecast(m_character.m_eye.position, c.GetCenterPoint(), s_losMask,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Cached for one second. Returns null when Cfg.UseRanged is off, and refreshes m_hasMelee
        /// at the same time. When a usable ranged weapon disappears while a ranged weapon is still
        /// in the bag, the no-ammo line is spoken once, because m_hadRanged is cleared at the same
        /// moment.
        /// </summary>
        private ItemDrop.ItemData Ranged()
        {
            if (Time.time < m_rangedCheck)
            {
                return m_ranged;
            }
            m_rangedCheck = Time.time + 1f;
            Inventory bag = m_npc.Bag;
            m_ranged = Cfg.UseRanged ? Gear.Best(bag, Role.Ranged) : null;
            m_hasMelee = Gear.Best(bag, Role.Combat) != null;
            if (m_ranged != null)
            {
                m_hadRanged = true;
            }
            else if (m_hadRanged && Cfg.UseRanged)
            {
                m_hadRanged = false;
                // A ranged weapon still in the bag means the ammo ran out.
                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                {
                    if (Gear.IsRangedWeapon(item))
                    {
                        m_npc.Say("$mivovia_say_noammo");
                        break;
                    }
                }
            }
            return m_ranged;
        }

        /// <summary>
        /// Seven metres for a shotgun, 28 m for anything else ranged.
        /// </summary>
        private float ShootRange(ItemDrop.ItemData w)
        {
            return Gear.IsShotgun(w, m_npc.Bag) ? 7f : 28f;
        }

        /// <summary>
        /// Shotguns, or no melee weapon at all, mean ranged at any distance. Otherwise ranged is
        /// used until the enemy's edge comes within MeleeDistance, and melee stays until it is 3 m
        /// beyond that. With MeleeDistance at 4, the switch to melee comes below 4 m and the switch
        /// back only above 7 m.
        /// </summary>
        private bool WantRanged(ItemDrop.ItemData ranged)
        {
            if (ranged == null)
            {
                return false;
            }
            if (Gear.IsShotgun(ranged, m_npc.Bag) || !m_hasMelee)
            {
                return true;
            }
            float d = Utils.DistanceXZ(m_enemy.transform.position, transform.position)
                - m_enemy.GetRadius();
            m_meleeClose = d < Cfg.MeleeDistance + (m_meleeClose ? 3f : 0f);
            return !m_meleeClose;
        }

        /// <summary>
        /// Casts every hit from eye to target against a wider mask than ClearLine, including small
        /// objects, non-solid pieces and vehicles. Any hit that does not belong to the target or
        /// the shooter blocks the shot, including plain objects and other creatures.
        /// </summary>
        private bool ClearShot(Character c)
        {
            if (s_shotMask == 0)
            {
                s_shotMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle");
            }
            Vector3 eye = m_character.m_eye.position;
            Vector3 target = c.GetCenterPoint();
            Vector3 delta = target - eye;
            float d = delta.magnitude;
            foreach (RaycastHit hit in Physics.RaycastAll(eye, delta / d, d, s_shotMask,
                QueryTriggerInteraction.Ignore))
            {
                // Only the target or the shooter itself may be in the line.
                Character hc = hit.collider.GetComponentInParent<Character>();
                if (hc != c && hc != m_character)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Melee. Reach is the weapon's attack range plus the enemy's radius. With a reach of 2.5,
        /// the helper closes in while beyond 2.2 m, turns to face within 4 m and swings within 2.7
        /// m once facing within 30°, with a random 0.3 to 0.8 s gap between swings.
        /// </summary>
        private void Fight(float dt)
        {
            ItemDrop.ItemData ranged = Ranged();
            if (WantRanged(ranged))
            {
                FightRanged(dt, ranged);
                return;
            }

            m_npc.CancelDraw();
            Equip(Role.Combat);

            Vector3 ep = m_enemy.transform.position;
            float reach = Gear.AttackRange(m_npc) + m_enemy.GetRadius();
            float d = Utils.DistanceXZ(ep, transform.position);
            m_lastFightTime = Time.time;
            if (m_npc.GetHealthPercentage() < 0.3f)
            {
                m_npc.Remark("hurt", 3, 120f);
            }
            // Walk up to a calm animal instead of running at it.
            BaseAI targetAI = Targets.IsHuntable(m_enemy) ? m_enemy.GetBaseAI() : null;
            bool opportunistic = targetAI && !targetAI.IsAlerted() && d > 7f;

            if (d > reach - 0.3f)
            {
                // Land inside the reach, but press on while not quite there.
                MoveSmart(dt, ep, 0f, !opportunistic);
                // Give up on a target that cannot be reached.
                if (d > reach + 1f && Stuck(dt, 8f))
                {
                    Skip(m_enemy.gameObject, 30f);
                    m_enemy = null;
                    m_stuckTimer = 0f;
                    return;
                }
            }
            else
            {
                StopMoving();
            }

            // Close but walled off with no path to it: give up on it for now.
            m_wallCheck -= dt;
            if (d < reach + 2f && m_wallCheck <= 0f)
            {
                m_wallCheck = 1f;
                // No line of sight and no path while within reach + 2: the creature is behind a
                // wall. It is skipped for 20 s (ThreatScanRange used as seconds).
                if (!ClearLine(m_enemy) && !HavePath(ep))
                {
                    Skip(m_enemy.gameObject, ThreatScanRange);
                    m_enemy = null;
                    StopMoving();
                    return;
                }
            }

            if (d < reach + 1.5f)
            {
                LookAt(m_enemy.GetCenterPoint());
            }
            if (d < reach + 0.2f && m_attackCooldown <= 0f && !m_npc.InAttack()
                && IsLookingAt(ep, 30f) && m_npc.StartAttack(m_enemy, false))
            {
                m_attackCooldown = Random.Range(0.3f, 0.8f);
            }
        }

        /// <summary>
        /// Closes in when out of range, or when 2 m or more away without a clear shot; a calm
        /// animal is approached at a walk at any distance. Otherwise the helper stands still and
        /// shoots.
        /// </summary>
        private void FightRanged(float dt, ItemDrop.ItemData weapon)
        {
            Equip(Role.Ranged);
            m_lastFightTime = Time.time;
            Vector3 ep = m_enemy.transform.position;
            float d = Utils.DistanceXZ(ep, transform.position);

            // Out of range or no clear shot: close in. Otherwise hold still and shoot.
            if (d > ShootRange(weapon) || (d >= 2f && !ClearShot(m_enemy)))
            {
                m_npc.CancelDraw();
                // Walk up to a calm animal, as in melee.
                BaseAI targetAI = Targets.IsHuntable(m_enemy) ? m_enemy.GetBaseAI() : null;
                bool opportunistic = targetAI && !targetAI.IsAlerted();
                MoveSmart(dt, ep, 0f, !opportunistic);
                return;
            }
            StopMoving();
            Shoot(weapon, ep);
        }

        /// <summary>
        /// Fires only once the weapon is actually equipped (Equip can take a tick) and no attack is
        /// running, aimed within 12°. A drawn weapon starts drawing only when aimed and off
        /// cooldown, is held while drawing, and is released once fully drawn and aimed. Other
        /// ranged weapons fire through StartAttack once loaded.
        /// </summary>
        private void Shoot(ItemDrop.ItemData weapon, Vector3 ep)
        {
            LookAt(m_enemy.GetCenterPoint());
            if (m_npc.GetCurrentWeapon() != weapon || m_npc.InAttack())
            {
                return;
            }
            bool aimed = IsLookingAt(ep, 12f);
            if (weapon.m_shared.m_attack.m_bowDraw)
            {
                if (!m_npc.IsDrawing && (!aimed || m_attackCooldown > 0f))
                {
                    return;
                }
                if (!m_npc.HoldDraw())
                {
                    return;
                }
                if (aimed && m_npc.DrawPercent >= 1f && m_npc.ReleaseDraw())
                {
                    m_attackCooldown = Random.Range(0.2f, 0.6f);
                }
            }
            else if (aimed && m_attackCooldown <= 0f && m_npc.IsWeaponLoaded()
                && m_npc.StartAttack(m_enemy, false))
            {
                m_attackCooldown = Random.Range(0.4f, 0.9f);
            }
        }

        /// <summary>
        /// A full bag, seen either as no empty slots or through the flag set while looting, ends
        /// the work: the helper announces it and switches to Follow at its current position. Drops
        /// within the work area plus 10 m come before the mode's own task.
        /// </summary>
        private void DoWork(float dt, Mode mode)
        {
            Vector3 anchor = m_npc.GetAnchor();
            if (m_npc.Bag.GetEmptySlots() == 0)
            {
                m_bagFull = true;
            }
            // Bag full: stop working and go back to following.
            if (m_bagFull)
            {
                m_bagFull = false;
                m_npc.SetStatus(Status.BagFull);
                m_npc.Say("$mivovia_say_bagfull");
                m_npc.SetModeLocal(Mode.Follow, transform.position, m_npc.GetFollowId());
                return;
            }

            if (CollectLoot(dt, anchor, Cfg.WorkRadius + FocusChainRadius, LootRadius))
            {
                m_npc.SetStatus(Status.Collecting);
                return;
            }

            switch (mode)
            {
                case Mode.Chop:
                case Mode.Mine:
                    DoResource(dt, mode, anchor);
                    break;
                case Mode.Gather:
                    Equip(Role.Combat);
                    if (!TryPickable(dt, Mode.Gather, anchor, m_npc.GetFilterSet()))
                    {
                        if (m_pickWaiting)
                        {
                            IdleAt(dt, anchor, 3f);
                        }
                        else
                        {
                            NothingToDo(dt, anchor);
                        }
                    }
                    break;
                case Mode.Hunt:
                    Equip(Role.Combat);
                    // Hunt itself only wanders. The actual hunting happens in UpdateEnemy, since
                    // FindThreat widens its range for animals that match the filter.
                    Wander(dt, anchor);
                    break;
            }
        }

        /// <summary>
        /// Null, inactive or without a valid network view all count as gone.
        /// </summary>
        private bool ValidTarget(GameObject go)
        {
            if (!go || !go.activeInHierarchy)
            {
                return false;
            }
            ZNetView nv = go.GetComponent<ZNetView>();
            return nv && nv.IsValid();
        }

        /// <summary>
        /// Mine mode picks up loose stones before any tool check. Without a tool of the right kind,
        /// the helper complains once through Notice and idles near the anchor. A new target is
        /// searched for at most every 1.5 s. Finding work clears the complaint state and the idle
        /// timer.
        /// </summary>
        private void DoResource(float dt, Mode mode, Vector3 anchor)
        {
            Role role = mode == Mode.Chop ? Role.Axe : Role.Pickaxe;
            // Mine mode picks up loose stones first; that needs no tool.
            if (mode == Mode.Mine && TryPickable(dt, Mode.Mine, anchor, m_npc.GetFilterSet()))
            {
                return;
            }
            int tier = Gear.ToolTier(m_npc.Bag, role);
            if (tier < 0)
            {
                if (mode == Mode.Chop)
                {
                    Notice(Status.NoAxe, "$mivovia_say_noaxe");
                }
                else
                {
                    Notice(Status.NoPickaxe, "$mivovia_say_nopickaxe");
                }
                Equip(Role.Combat);
                IdleAt(dt, anchor, 3f);
                return;
            }
            Equip(role);

            if (!ValidTarget(m_resource))
            {
                m_resource = null;
                m_resourceSearch -= dt;
                if (m_resourceSearch <= 0f)
                {
                    m_resourceSearch = 1.5f;
                    m_resource = Targets.FindResource(mode, anchor, transform.position,
                        Cfg.WorkRadius, tier, m_npc.GetFilterSet(), Skipped);
                    if (m_resource)
                    {
                        StartResource();
                    }
                }
                if (!m_resource)
                {
                    NothingToDo(dt, anchor);
                    return;
                }
            }

            m_npc.SetStatus(Status.Working);
            m_noticed = Status.None;
            m_idleTime = 0f;
            WorkResource(dt);
        }

        /// <summary>
        /// Must run whenever m_resource changes to a new object, because the swing counters, the
        /// bad-collider set and the stuck timer all belong to the previous target.
        /// </summary>
        private void StartResource()
        {
            m_multiPart = m_resource && m_resource.GetComponentsInChildren<Collider>().Length > 2;
            m_targetSince = Time.time;
            m_swings = m_swingsAtHit = m_swingsAtAim = 0;
            m_badColliders.Clear();
            m_aimCollider = null;
            m_aimTimer = 0f;
            m_stuckTimer = 0f;
        }

        /// <summary>
        /// Re-aims every 0.5 s. Trees are struck a metre up the trunk, 0.35 m towards the helper.
        /// Other objects are struck at the closest point on a collider not yet marked bad. The
        /// helper walks until within 85 % of reach (aiming for 60 %, running beyond 6 m) and swings
        /// when facing within 20°. It gives up after 6 s stuck, 12 swings without a hit, or 180 s.
        /// </summary>
        private void WorkResource(float dt)
        {
            m_aimTimer -= dt;
            if (m_aimTimer <= 0f)
            {
                m_aimTimer = 0.5f;
                Vector3 aim;
                Collider col;
                TreeBase tree = m_resource.GetComponent<TreeBase>();
                // Compared as a plain object reference, not through UnityEngine.Object's
                // overloaded null check.
                if ((object)tree != null)
                {
                    // A metre up the trunk, a little in front of it.
                    Vector3 tp = tree.transform.position;
                    aim = new Vector3(tp.x, Mathf.Max(tp.y, transform.position.y) + 1f, tp.z);
                    aim += (transform.position - aim).Horizontal().normalized * 0.35f;
                    col = m_resource.GetComponentInChildren<Collider>();
                }
                else
                {
                    aim = Targets.ClosestPoint(m_resource, transform.position
                        + Vector3.up * 1f, transform.position.y, m_badColliders, out col);
                }
                if (col != m_aimCollider)
                {
                    m_aimCollider = col;
                    m_swingsAtAim = m_swings;
                }
                // Nothing left to aim at: skip it for a while.
                if (col == null)
                {
                    Skip(m_resource, 40f);
                    m_resource = null;
                    return;
                }
                m_aim = aim;
            }

            float reach = Gear.AttackRange(m_npc);
            float d = Utils.DistanceXZ(m_aim, transform.position);
            if (d > reach * 0.85f)
            {
                MoveSmart(dt, m_aim, reach * 0.6f, d > 6f);
                if (Stuck(dt, 6f))
                {
                    Skip(m_resource, 60f);
                    m_resource = null;
                }
                return;
            }

            StopMoving();
            LookAt(m_aim);
            if (m_attackCooldown <= 0f && !m_npc.InAttack() && IsLookingAt(m_aim, 20f)
                && m_npc.StartAttack(null, false))
            {
                m_swings++;
                m_attackCooldown = 0.25f;
            }
            // Swinging while looking, but not connecting: take that collider off the cycle.
            if (m_aimCollider && m_multiPart && m_swings - Mathf.Max(m_swingsAtHit, m_swingsAtAim) >= 3)
            {
                m_badColliders.Add(m_aimCollider);
                m_aimTimer = 0f;
            }
            // No hit in a dozen swings, or too long at it: give up for now.
            if (m_swings - m_swingsAtHit >= 12 || Time.time - m_targetSince > 180f)
            {
                Skip(m_resource, 40f);
                m_resource = null;
            }
        }

        /// <summary>
        /// Returns true while busy with a pickable (walking to it, or picking it this tick) and
        /// false when none is found. The search around the anchor runs every 1.5 s. If it finds
        /// nothing and the helper is within twice the work radius of the anchor, a second search
        /// within 12 m of the helper is made, and its result must also lie within twice the work
        /// radius of the anchor.
        /// </summary>
        private bool TryPickable(float dt, Mode mode, Vector3 anchor, HashSet<string> filter = null)
        {
            if (m_pickable && !m_pickable.CanBePicked())
            {
                m_pickable = null;
            }
            if (!m_pickable)
            {
                m_pickable = null;
                m_pickSearch -= dt;
                if (m_pickSearch > 0f)
                {
                    return false;
                }
                m_pickSearch = 1.5f;
                m_pickable = Targets.FindPickable(mode, anchor, transform.position,
                    Cfg.WorkRadius, filter, Skipped, out m_pickWaiting);
                // Nothing around the anchor: look close by too, if still near the work area.
                if (!m_pickable && Vector3.Distance(transform.position, anchor) < Cfg.WorkRadius * 2f)
                {
                    Pickable near = Targets.FindPickable(mode, transform.position,
                        transform.position, NearbyPick, filter, Skipped, out bool waitingHere);
                    m_pickWaiting |= waitingHere;
                    if (near && Vector3.Distance(near.transform.position, anchor) < Cfg.WorkRadius * 2f)
                    {
                        m_pickable = near;
                    }
                }
                if (!m_pickable)
                {
                    return false;
                }
                m_targetSince = Time.time;
                m_stuckTimer = 0f;
            }

            m_npc.SetStatus(Status.Collecting);
            m_noticed = Status.None;
            m_idleTime = 0f;

            Vector3 p = m_pickable.transform.position;
            float d = Utils.DistanceXZ(p, transform.position);
            float reach = 1.6f + Targets.PickableRadius(m_pickable);
            // Close but stuck: grab it from here.
            bool close = d < reach + 1.2f && Stuck(dt, 1.5f);
            if (d > reach && !close)
            {
                MoveSmart(dt, p, reach * 0.6f, d > 6f);
                // Stuck or taking too long: skip it for a while.
                if (Stuck(dt, 6f) || Time.time - m_targetSince > 40f)
                {
                    Skip(m_pickable.gameObject, 30f);
                    m_pickable = null;
                }
                return true;
            }

            StopMoving();
            LookAt(p);
            // Picks the item and plays the interact animation. The skip lasts only 8 s because
            // growth respawns in the same place. The shortened timers bring the drop scan and the
            // next pickable search forward.
            m_pickable.Interact(m_npc, false, false);
            m_npc.PlayInteract(m_pickable.gameObject);
            // Fresh growth spawns in the same area: look there again soon.
            Skip(m_pickable.gameObject, 8f);
            m_pickable = null;
            m_itemScan = 0.4f;
            m_pickSearch = 0.6f;
            return true;
        }

        /// <summary>Fighting recently: the battlefield is worth sweeping for loot.</summary>
        private bool RecentFight()
        {
            return Time.time - m_lastFightTime < ThreatScanRange;
        }

        /// <summary>
        /// Walk to a drop near the anchor and pick it up. True while busy with one.
        /// </summary>
        private bool CollectLoot(float dt, Vector3 anchor, float maxFromAnchor, float scan, HashSet<string> ignore = null, bool scanAtAnchor = false)
        {
            Inventory bag = m_npc.Bag;
            if (m_item && !ValidTarget(m_item.gameObject))
            {
                m_item = null;
            }
            if (!m_item)
            {
                m_item = null;
                m_itemScan -= dt;
                if (m_itemScan > 0f)
                {
                    return false;
                }
                m_itemScan = 1f;
                m_item = Targets.FindItem(scanAtAnchor ? anchor : transform.position, scan,
                    bag, Skipped, ignore, transform.position);
                if (!m_item)
                {
                    return false;
                }
                // Measured from the anchor, not from the helper.
                if (Vector3.Distance(m_item.transform.position, anchor) > maxFromAnchor)
                {
                    m_item = null;
                    return false;
                }
                // Indoors, skip drops with no short walk to them.
                if (m_character.InInterior()
                    && Vector3.Distance(m_item.transform.position, transform.position) > 3f
                    && !Reachable(m_item.transform.position, Mathf.Max(maxFromAnchor, scan) * 1.6f + 5f))
                {
                    Skip(m_item.gameObject, 60f);
                    m_item = null;
                    return false;
                }
                m_itemSince = Time.time;
                m_stuckTimer = 0f;
            }

            Vector3 target = m_item.transform.position;
            float d = Vector3.Distance(target, transform.position);
            if (d > 1.8f)
            {
                MoveSmart(dt, target, 0.8f, d > 6f);
                // Too long on the way: skip it.
                if (Time.time - m_itemSince > ThreatScanRange)
                {
                    Skip(m_item.gameObject, 60f);
                    m_item = null;
                }
                return true;
            }

            StopMoving();
            if (!bag.CanAddItem(m_item.m_itemData))
            {
                // A drop that does not fit sets the full flag only when no slot is empty, and the
                // drop is skipped either way.
                m_bagFull = bag.GetEmptySlots() == 0;
                Skip(m_item.gameObject, 60f);
                m_item = null;
                return true;
            }
            // Only the owner can pick the drop up. Ownership is requested here, and the pickup is
            // retried on later ticks.
            if (!m_item.GetComponent<ZNetView>().IsOwner())
            {
                m_item.RequestOwn();
            }
            else if (m_npc.Pickup(m_item.gameObject, false, false))
            {
                m_item = null;
                // Picked up: the next scan comes after 0.2 s so piles are cleared quickly.
                m_itemScan = 0.2f;
                return true;
            }
            // Still not picked up after ten seconds: give up on the item.
            if (m_item && Time.time - m_itemSince > FocusChainRadius)
            {
                Skip(m_item.gameObject, 60f);
                m_item = null;
            }
            return true;
        }

        /// <summary>
        /// Chooses a new point every 6 to 12 s, or on arriving within 1.5 m, at random within 60 %
        /// of the work radius around the anchor. The point is snapped to the solid ground height
        /// where one is found, and the helper walks there.
        /// </summary>
        private void Wander(float dt, Vector3 anchor)
        {
            m_npc.SetStatus(Status.Working);
            m_wanderTimer -= dt;
            if (m_wanderTimer <= 0f || Utils.DistanceXZ(m_wanderPoint, transform.position) < 1.5f)
            {
                m_wanderTimer = Random.Range(6f, 12f);
                Vector2 r = Random.insideUnitCircle * (Cfg.WorkRadius * 0.6f);
                m_wanderPoint = anchor + new Vector3(r.x, 0f, r.y);
                if (ZoneSystem.instance.GetSolidHeight(m_wanderPoint, out float gh, 1000))
                {
                    m_wanderPoint.y = gh;
                }
            }
            MoveSmart(dt, m_wanderPoint, 1f, false);
        }

        /// <summary>
        /// A walk path no longer than maxLength, or one through a closed door.
        /// </summary>
        private bool Reachable(Vector3 point, float maxLength)
        {
            if (Vector3.Distance(point, transform.position) < 2.5f)
            {
                return true;
            }
            if (!Pathfinding.instance.GetPath(transform.position, point, s_reachPath,
                    m_pathAgentType, false, true))
            {
                return false;
            }
            if (s_reachPath.Count == 0)
            {
                return false;
            }
            float length = 0f;
            bool indoors = m_character.InInterior();
            for (int i = 1; i < s_reachPath.Count; i++)
            {
                length += Vector3.Distance(s_reachPath[i - 1], s_reachPath[i]);
                // Indoors, a path out under the open sky does not count.
                if (indoors && !UnderRoof(s_reachPath[i]))
                {
                    return false;
                }
            }
            if (Vector3.Distance(s_reachPath[s_reachPath.Count - 1], point) <= 2.5f)
            {
                return length <= maxLength;
            }
            return Cfg.OpenDoors && ReachViaDoor(point, maxLength, out _, out _);
        }

        /// <summary>
        /// Looks at each closed, keyless door within 12 m of the point, once per door, and tries
        /// both directions through it. The approach point `a` and the exit `b` lie 1.2 m either
        /// side of the door along its facing. A route counts when the exit has a line to the point
        /// and a path leads to the approach. Its length is that path plus the 2.4 m step through
        /// plus the straight line from exit to point. maxLength shrinks to each accepted route, so
        /// the shortest route wins.
        /// </summary>
        private bool ReachViaDoor(Vector3 point, float maxLength, out Door via, out Vector3 viaNear)
        {
            via = null;
            viaNear = Vector3.zero;
            InitMasks();
            int count = Physics.OverlapSphereNonAlloc(point + Vector3.up, 12f,
                s_doorHits, s_doorMask, QueryTriggerInteraction.Ignore);
            s_doorsSeen.Clear();
            for (int i = 0; i < count; i++)
            {
                Door door = s_doorHits[i].GetComponentInParent<Door>();
                if (!door || !s_doorsSeen.Add(door) || door.m_keyItem != null
                    || DoorState(door) != 0)
                {
                    continue;
                }
                Vector3 center = s_doorHits[i].bounds.center;
                center.y = door.transform.position.y;
                Vector3 fwd = door.transform.forward;
                fwd.y = 0f;
                fwd.Normalize();
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 a = center + fwd * (side * 1.2f);
                    Vector3 b = center - fwd * (side * 1.2f);
                    // The far side of the door must see the point.
                    Vector3 top = b + Vector3.up;
                    Vector3 to = point + Vector3.up * 0.4f;
                    float span = Vector3.Distance(top, to);
                    // A hit in the last 0.8 m before the point does not count as blocking.
                    if (Physics.Raycast(top, (to - top) / Mathf.Max(span, 0.01f), out RaycastHit block,
                            span, s_moveMask, QueryTriggerInteraction.Ignore)
                        && block.distance < span - 0.8f)
                    {
                        continue;
                    }
                    // Path to the near side, plus the step through and on to the point.
                    if (!Pathfinding.instance.GetPath(transform.position, a, s_doorPath,
                            m_pathAgentType, true, true))
                    {
                        continue;
                    }
                    float length = 2.4f + Vector3.Distance(b, point);
                    for (int j = 1; j < s_doorPath.Count; j++)
                    {
                        length += Vector3.Distance(s_doorPath[j - 1], s_doorPath[j]);
                    }
                    if (length <= maxLength)
                    {
                        maxLength = length;
                        via = door;
                        viaNear = a;
                    }
                }
            }
            return via != null;
        }

        /// <summary>
        /// Reports the area as done, with a cheer after clearing when Cfg.Lively is set, and
        /// switches to Follow at the current position.
        /// </summary>
        private void AreaDone(string token)
        {
            m_areaIdle = 0f;
            m_npc.SayOnce(token, 4f);
            if (token == "$mivovia_say_cleared" && Cfg.Lively)
            {
                m_npc.Emote("cheer", false);
            }
            m_npc.SetModeLocal(Mode.Follow, transform.position, m_npc.GetFollowId());
        }

        /// <summary>
        /// Enemies near the anchor are handled earlier in UpdateAI through FindThreat's Clear
        /// branch, so this runs only when none is found. Spawners are hit like resources until
        /// WorkResource drops them. A spawner search runs every second, and spawners without a path
        /// within 1.5 × ClearRadius + 5 m are skipped for 60 s. Then drops are collected, and after
        /// 3 s with nothing left the area is reported cleared.
        /// </summary>
        private void DoClear(float dt)
        {
            Vector3 anchor = m_npc.GetAnchor();
            Equip(Role.Combat);

            if (m_spawnerTarget && ValidTarget(m_resource))
            {
                m_areaIdle = 0f;
                m_npc.SetStatus(Status.Fighting);
                WorkResource(dt);
                if (!m_resource)
                {
                    m_spawnerTarget = false;
                }
                return;
            }
            m_spawnerTarget = false;

            m_areaScan -= dt;
            if (m_areaScan <= 0f)
            {
                m_areaScan = 1f;
                GameObject sp = Targets.FindSpawner(anchor, Cfg.ClearRadius, transform.position, Skipped);
                if (sp && !Reachable(sp.transform.position, Cfg.ClearRadius * 1.5f + 5f))
                {
                    Skip(sp, 60f);
                    sp = null;
                }
                if (sp)
                {
                    m_resource = sp;
                    m_spawnerTarget = true;
                    StartResource();
                    // The spawner is worked from the next tick on.
                    return;
                }
            }
            if (CollectLoot(dt, anchor, Cfg.ClearRadius + 5f, 10f))
            {
                m_areaIdle = 0f;
                m_npc.SetStatus(Status.Collecting);
                return;
            }

            m_npc.SetStatus(Status.Working);
            StopMoving();
            MarkIdle();
            m_areaIdle += dt;
            // Confirm the area is quiet after a few idle seconds.
            if (m_areaIdle > 3f)
            {
                AreaDone("$mivovia_say_cleared");
            }
        }

        /// <summary>
        /// A full bag closes any open chest and returns to Follow. Drops in the loot area are
        /// collected only while no other loot target is in progress. A target that is gone, or
        /// taken more than 45 s, is skipped for 120 s. Each dispatch goes by kind: a container is
        /// emptied, a breakable is hit like a resource, anything else is interacted with.
        /// </summary>
        private void DoLoot(float dt)
        {
            Vector3 anchor = m_npc.GetAnchor();
            if (m_bagFull)
            {
                m_bagFull = false;
                CloseChest();
                m_npc.SetStatus(Status.BagFull);
                m_npc.Say("$mivovia_say_bagfull");
                m_npc.SetModeLocal(Mode.Follow, transform.position, m_npc.GetFollowId());
                return;
            }

            Equip(Role.Combat);
            HashSet<string> skip = Targets.LootIgnore;
            if (!m_loot && CollectLoot(dt, anchor, Cfg.LootRadius + 5f, Cfg.LootRadius, skip,
                    scanAtAnchor: true))
            {
                m_areaIdle = 0f;
                m_npc.SetStatus(Status.Collecting);
                return;
            }

            // Give up on a target that is gone or takes too long.
            if (m_loot && (!ValidTarget(m_loot.gameObject) || Time.time - m_lootSince > 45f))
            {
                if (m_loot)
                {
                    Skip(m_loot.gameObject, 120f);
                }
                CloseChest();
                m_loot = null;
            }
            if (!m_loot)
            {
                m_areaScan -= dt;
                if (m_areaScan <= 0f)
                {
                    m_areaScan = 1f;
                    // Up to four tries per scan, skipping what cannot be reached.
                    for (int i = 0; i < 4 && !m_loot; i++)
                    {
                        Component found = Targets.FindLoot(anchor, Cfg.LootRadius, transform.position, skip,
                            Skipped, out Targets.LootKind kind);
                        if (!found)
                        {
                            break;
                        }
                        // Skipping an unreachable find lets the next FindLoot in this loop return
                        // a different one.
                        if (!Reachable(found.transform.position, Cfg.LootRadius * 1.6f + 5f))
                        {
                            Skip(found.gameObject, 60f);
                            continue;
                        }
                        m_loot = found;
                        m_lootKind = kind;
                        m_lootSince = Time.time;
                        m_chestOpen = false;
                        m_stuckTimer = 0f;
                        if (kind == Targets.LootKind.Breakable)
                        {
                            // Breakables are hit like a resource.
                            m_resource = found.gameObject;
                            StartResource();
                        }
                    }
                }
                if (!m_loot)
                {
                    LootIdle(dt);
                    return;
                }
            }

            m_areaIdle = 0f;
            m_npc.SetStatus(Status.Looting);
            switch (m_lootKind)
            {
                case Targets.LootKind.Container:
                    LootChest(dt, (Container)m_loot, skip);
                    break;
                case Targets.LootKind.Breakable:
                    // Another handler took m_resource over, so the breakable is no longer being
                    // worked.
                    if (m_resource != m_loot.gameObject)
                    {
                        m_loot = null;
                        break;
                    }
                    WorkResource(dt);
                    if (!m_resource)
                    {
                        m_loot = null;
                    }
                    break;
                default:
                    LootPick(dt);
                    break;
            }
        }

        /// <summary>
        /// After three seconds with nothing left to loot, the area is reported done.
        /// </summary>
        private void LootIdle(float dt)
        {
            m_npc.SetStatus(Status.Looting);
            StopMoving();
            MarkIdle();
            m_areaIdle += dt;
            if (m_areaIdle > 3f)
            {
                AreaDone("$mivovia_say_looted");
            }
        }

        /// <summary>
        /// Reach is 1.6 m plus the pickable's own radius. Being stuck 1.5 s within 1.2 m of reach
        /// counts as arrived, and 6 s stuck gives up for 60 s. Only Interactable targets are used,
        /// but every target is marked and skipped for 10 s. The shortened timers bring the next
        /// drop and loot scans forward.
        /// </summary>
        private void LootPick(float dt)
        {
            Vector3 p = m_loot.transform.position;
            float reach = 1.6f + (m_loot is Pickable pk ? Targets.PickableRadius(pk) : 0f);
            float d = Utils.DistanceXZ(p, transform.position);
            if (d > reach && !(d < reach + 1.2f && Stuck(dt, 1.5f)))
            {
                MoveSmart(dt, p, reach * 0.6f, d > 6f);
                if (Stuck(dt, 6f))
                {
                    GiveUpLoot(60f);
                }
                return;
            }
            StopMoving();
            LookAt(p);
            if (m_loot is Interactable inter)
            {
                inter.Interact(m_npc, false, false);
            }
            m_npc.PlayInteract(m_loot.gameObject);
            Skip(m_loot.gameObject, 10f);
            m_loot = null;
            m_itemScan = 0.3f;
            m_areaScan = 0.6f; // take another look for more soon
        }

        /// <summary>
        /// Skips the current loot target, releases an open chest and forgets the target.
        /// </summary>
        private void GiveUpLoot(float seconds)
        {
            if (m_loot)
            {
                Skip(m_loot.gameObject, seconds);
            }
            CloseChest();
            m_loot = null;
        }

        /// <summary>
        /// The helper walks within 1.9 m of the chest (3 m once stuck 1.5 s), giving up after 6 s
        /// stuck. It then takes ownership: a chest owned elsewhere and marked in use is left for 20
        /// s, otherwise ownership is claimed followed by a 0.4 s wait. The first owned tick opens
        /// the chest, and 0.8 s later everything that fits and is not on the ignore list is moved
        /// into the bag. The chest is then skipped for 600 s.
        /// </summary>
        private void LootChest(float dt, Container c, HashSet<string> ignore)
        {
            Vector3 p = c.transform.position;
            float d = Utils.DistanceXZ(p, transform.position);
            if (d > 1.9f && !(d < 3f && Stuck(dt, 1.5f)))
            {
                MoveSmart(dt, p, 1.2f, d > 6f);
                if (Stuck(dt, 6f))
                {
                    GiveUpLoot(60f);
                }
                return;
            }
            StopMoving();
            LookAt(p + Vector3.up * 0.5f);

            ZNetView nv = c.GetComponent<ZNetView>();
            if (!nv.IsOwner())
            {
                // In use by someone else: leave it for now.
                if (nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
                {
                    GiveUpLoot(20f);
                    return;
                }
                nv.ClaimOwnership();
                m_lootWait = Time.time + 0.4f;
                return;
            }
            if (Time.time < m_lootWait)
            {
                return;
            }
            if (!m_chestOpen)
            {
                try
                {
                    // Reloads the chest's inventory through the private Load method. A failure is
                    // logged and the loot run goes on with whatever the inventory holds.
                    s_containerLoad.Invoke(c, null);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Chest load failed: " + e.Message);
                }
                if (Player.m_localPlayer)
                {
                    c.SetInUse(true);
                }
                m_chestOpen = true;
                m_npc.PlayInteract(c.gameObject);
                m_npc.Remark("chest", 2, 90f);
                m_lootWait = Time.time + 0.8f;
                return;
            }

            Inventory bag = m_npc.Bag;
            Inventory chest = c.GetInventory();
            // Iterates over a copy, because moving items changes the chest's list.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(chest.GetAllItems()))
            {
                if (ignore.Contains(item.m_dropPrefab ? item.m_dropPrefab.name : ""))
                {
                    continue;
                }
                if (!bag.CanAddItem(item))
                {
                    m_bagFull = bag.GetEmptySlots() == 0;
                    continue;
                }
                bag.MoveItemToThis(chest, item);
            }
            CloseChest();
            // Do not come back to this chest for a while.
            Skip(c.gameObject, 600f);
            m_loot = null;
        }

        /// <summary>
        /// Releases the in-use mark under the same conditions in which LootChest set it: the chest
        /// is open, still exists, is owned here, and a local player is present. The open flag is
        /// cleared whether or not the mark was released.
        /// </summary>
        private void CloseChest()
        {
            if (m_chestOpen && m_loot is Container c && c && c.IsOwner() && Player.m_localPlayer)
            {
                c.SetInUse(false);
            }
            m_chestOpen = false;
        }

        // ---- Idle life: glancing, emotes, sitting down by the player's fire ----

        /// <summary>Frame in which the helper last stood idle.</summary>
        private int m_idleFrame = -1;

        /// <summary>
        /// UpdateIdleLife acts only when this was stamped in the same frame, so every idle branch
        /// has to call it on each tick it stands idle.
        /// </summary>
        private void MarkIdle()
        {
            m_idleFrame = Time.frameCount;
        }

        /// <summary>
        /// Sitting means the looping emote is "sit", as started by SitWithLeader or WarmUp.
        /// </summary>
        private bool Sitting => m_npc.LoopEmote == "sit";

        /// <summary>
        /// Runs once per second. Rain starting, or else night falling, gives a remark while the
        /// leader is within 30 m; the first run only records the weather. Then, within 15 m of the
        /// leader, a gap of more than 180 s since the helper was last this close brings a welcome
        /// line and, when lively and not sitting, a wave. The first meeting has no entry in the
        /// table and gets no welcome.
        /// </summary>
        private void UpdateMoods(float dt, Mode mode, Player leader)
        {
            m_moodTimer -= dt;
            if (m_moodTimer > 0f)
            {
                return;
            }
            m_moodTimer = 1f;

            bool indoors = m_character.InInterior();
            EnvSetup env = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment() : null;
            bool rain = env != null && env.m_isWet && !indoors;
            bool night = EnvMan.IsNight() && !indoors;
            bool near = leader && Vector3.Distance(leader.transform.position,
                transform.position) < 30f;
            // A weather change while standing by is worth a line, once per kind.
            if (m_moodInit && near)
            {
                if (rain && !m_wasWet)
                {
                    m_npc.Remark("rain", 3, 1500f);
                }
                else if (night && !m_wasNight)
                {
                    m_npc.Remark("night", 2, 1500f);
                }
            }
            m_moodInit = true;
            m_wasWet = rain;
            m_wasNight = night;

            // Coming back to the player gets a hand up and a line, after a real absence.
            ZNetView nv = m_npc.NView;
            if (!leader || !nv.IsValid())
            {
                return;
            }
            ZDOID key = nv.GetZDO().m_uid;
            if (Vector3.Distance(leader.transform.position, transform.position) > 15f)
            {
                return;
            }
            if (s_lastNear.TryGetValue(key, out float lastNearAt)
                && Time.time - lastNearAt > 180f && !m_enemy)
            {
                m_npc.Remark("welcome", 3, 300f);
                if (Cfg.Lively && !Sitting)
                {
                    m_npc.Emote("wave", false);
                    m_greet = leader;
                    m_greetUntil = Time.time + 3f;
                }
            }
            // Refreshed every second while close, so the 180 s counts only the time spent beyond
            // 15 m.
            s_lastNear[key] = Time.time;
        }

        /// <summary>
        /// Celebrates only bosses or creatures with at least 400 maximum health, killed within 25
        /// m.
        /// </summary>
        private void OnEnemyDown(Character c)
        {
            if (!c || (!c.IsBoss() && c.GetMaxHealth() < 400f))
            {
                return;
            }
            if (Vector3.Distance(c.transform.position, transform.position) > 25f)
            {
                return;
            }
            m_npc.Remark("bigkill", 3, 240f);
            if (Cfg.Lively)
            {
                m_npc.Emote(Random.value < 0.5f ? "cheer" : "flex", false);
            }
        }

        /// <summary>
        /// While standing idle: glance at a nearby player or around, and after a
        /// long while an emote now and then.
        /// </summary>
        private void UpdateIdleLife(float dt, Player leader)
        {
            if (!(m_idleFrame == Time.frameCount && !m_enemy && !m_npc.InAttack() && Cfg.Lively))
            {
                m_idleSince = Time.time;
                return;
            }
            if (Sitting && m_seat)
            {
                return; // seated at the fire: keep still
            }
            if (m_greet && Time.time < m_greetUntil)
            {
                // Hand raised: watch for the answer.
                LookAt(m_greet.GetHeadPoint());
                return;
            }
            m_glanceTimer -= dt;
            if (m_glanceTimer <= 0f)
            {
                m_glanceTimer = Random.Range(2.5f, 6f);
                m_glanceAtPlayer = Random.value < 0.75f;
                m_glanceDir = Quaternion.Euler(0f, Random.Range(-70f, 70f), 0f) * transform.forward;
            }
            Player nearest = Player.GetClosestPlayer(transform.position, 7f);
            if (nearest && m_glanceAtPlayer)
            {
                LookAt(nearest.GetHeadPoint());
            }
            else if (!Sitting)
            {
                // Seated, do not turn around.
                LookTowards(m_glanceDir);
            }

            if (Sitting || Time.time - m_idleSince < 30f || Time.time < m_nextIdleEmote)
            {
                return;
            }
            m_nextIdleEmote = Time.time + Random.Range(45f, 100f);
            m_npc.Emote(s_idleEmotes[Random.Range(0, s_idleEmotes.Length)], false);
            if (Random.value < 0.25f)
            {
                m_npc.Remark("bored", 2, 900f);
            }
        }

        // Same emote as the player sitting; stopping only happens after they are seen getting up.
        private void SitWithLeader(Player leader)
        {
            if (!Cfg.Lively)
            {
                return;
            }
            ZNetView nv = leader.GetComponent<ZNetView>();
            bool leaderSits = leader.IsAttached()
                || (leader.InEmote() && nv && nv.IsValid()
                    && nv.GetZDO().GetString(ZDOVars.s_emote) == "sit");
            if (!leaderSits)
            {
                m_sitAt = -1f;
                if (Sitting && !m_seat)
                {
                    // Only the follow-sitting reverses; warming at a fire keeps its seat.
                    m_npc.StopEmoteNow();
                }
                return;
            }
            if (m_sitAt < 0f)
            {
                m_sitAt = Time.time;
            }
            if (!Sitting && Time.time - m_sitAt > 1.5f)
            {
                m_npc.Emote("sit", true);
            }
        }

        /// <summary>
        /// Night, rain or cold: sit by a burning fire near the anchor.
        /// </summary>
        private bool WarmUp(float dt, Vector3 anchor)
        {
            if (!Cfg.Lively)
            {
                return false;
            }
            // Look for a fire and pick a seat every three seconds.
            m_fireScan -= dt;
            if (m_fireScan <= 0f)
            {
                m_fireScan = 3f;
                m_fire = null;
                var env = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment() : null;
                bool wants = EnvMan.IsNight() || (env != null && env.m_isWet) || EnvMan.IsFreezing();
                if (wants)
                {
                    m_fire = FindFire(anchor, 8f);
                }
                if (m_fire.HasValue)
                {
                    Vector3 f = m_fire.Value;
                    // On the anchor's side of the fire, spread out per helper.
                    Vector3 away = (anchor - f).Horizontal();
                    if (away.sqrMagnitude < 0.25f)
                    {
                        away = (transform.position - f).Horizontal();
                    }
                    if (away.sqrMagnitude < 0.01f)
                    {
                        away = Vector3.forward;
                    }
                    // The id hash modulo 5 minus 2 gives a slot from −2 to 2. A remainder of 4
                    // gives slot 2, an 80° turn.
                    int slot = (Mathf.Abs(m_npc.NView.GetZDO().m_uid.GetHashCode()) % 5) - 2;
                    away = Quaternion.Euler(0f, slot * 40f, 0f) * away.normalized;
                    Vector3 spot = f + away * 2.1f;
                    // The floor height is accepted only within 1.5 m of the fire's own height.
                    if (ZoneSystem.instance.FindFloor(spot + Vector3.up, out float gh) && Mathf.Abs(gh - f.y) < 1.5f)
                    {
                        spot.y = gh;
                    }
                    m_seatPos = spot;
                }
            }
            if (!m_fire.HasValue)
            {
                // Nothing lit: stand back up (sitting on a stone in the rain looks odd).
                if (m_seat && Sitting)
                {
                    m_npc.StopEmoteNow();
                }
                m_seat = false;
                return false;
            }
            Vector3 pos = m_fire.Value;
            // Walk to the seat first.
            if (Utils.DistanceXZ(m_seatPos, transform.position) > (m_seat && Sitting ? 1.5f : 0.6f))
            {
                if (m_seat && Sitting)
                {
                    m_npc.StopEmoteNow();
                }
                m_seat = false;
                MoveSmart(dt, m_seatPos, 0.3f, false);
                return true;
            }
            StopMoving();
            LookAt(pos + Vector3.up * 0.3f);
            if (!Sitting && IsLookingAt(pos, 25f))
            {
                m_npc.Emote("sit", true);
                m_npc.Remark("fire", 2, 1200f);
            }
            m_seat = true;
            m_npc.SetStatus(Status.Resting);
            return true;
        }

        /// <summary>
        /// Returns the first burning fireplace among the overlap hits, which need not be the
        /// nearest one. Trigger colliders are included in the overlap.
        /// </summary>
        private static Vector3? FindFire(Vector3 around, float radius)
        {
            if (s_fireMask == 0)
            {
                s_fireMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
            }
            int n = Physics.OverlapSphereNonAlloc(around, radius, s_fireHits, s_fireMask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Fireplace fp = s_fireHits[i].GetComponentInParent<Fireplace>();
                if (fp && fp.IsBurning())
                {
                    return fp.transform.position;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the movement and door masks once for all helpers; a non-zero movement mask means
        /// both are ready.
        /// </summary>
        private static void InitMasks()
        {
            if (s_moveMask != 0)
            {
                return;
            }
            s_moveMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "terrain", "vehicle");
            s_doorMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid");
        }

        /// <summary>A route out of the building into the weather is no route: look elsewhere.</summary>
        private bool BogusPath()
        {
            if (!m_character.InInterior())
            {
                return false;
            }
            List<Vector3> path = s_path(this);
            int lim = Mathf.Min(path.Count, 4);
            for (int i = 0; i < lim; i++)
            {
                if (!UnderRoof(path[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Line at 1.2 m above the feet of both ends, against terrain, static geometry, pieces and
        /// vehicles.
        /// </summary>
        private bool InSight(Vector3 p)
        {
            InitMasks();
            return !Physics.Linecast(transform.position + Vector3.up * 1.2f,
                p + Vector3.up * 1.2f, s_moveMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Casts upward for 40 m from 0.6 m above the point against the movement mask.
        /// </summary>
        private static bool UnderRoof(Vector3 p)
        {
            InitMasks();
            return Physics.Raycast(p + Vector3.up * 0.6f, Vector3.up,
                40f, s_moveMask, QueryTriggerInteraction.Ignore);
        }

        // ---- Movement smarts beyond the vanilla pathfinder ----

        /// <summary>
        /// Short jumps: over a low ledge, or when stuck against something that is
        /// not a person.
        /// </summary>
        private void AfterMove(float dt)
        {
            Vector3 move = m_character.GetMoveDir();
            move.y = 0f;
            if (move.sqrMagnitude < 0.01f)
            {
                m_blockTimer = 0f;
                return;
            }
            move.Normalize();
            Vector3 vel = m_character.GetVelocity();
            vel.y = 0f;
            if (vel.magnitude < 0.5f && m_character.IsOnGround())
            {
                m_blockTimer += dt;
            }
            else if (vel.magnitude > 1.5f)
            {
                m_blockTimer = 0f;
                m_blockJumps = 0;
            }

            if (Cfg.OpenDoors && DoorAhead(move))
            {
                return;
            }
            if (m_jumpCooldown > 0f || !m_character.IsOnGround() || m_npc.InAttack()
                || m_character.IsSwimming())
            {
                return;
            }
            bool ledge = LedgeAhead(move);
            bool blocked = m_blockTimer > 0.8f && m_blockJumps < 3 && !PersonAhead(move);
            if (!ledge && !blocked)
            {
                return;
            }
            m_character.Jump(false);
            m_jumpCooldown = ledge ? 1.2f : 2f;
            if (blocked)
            {
                m_blockJumps++;
            }
            m_blockTimer = 0f;
        }

        /// <summary>A thigh-high obstacle just ahead with room to step up on top.</summary>
        private bool LedgeAhead(Vector3 move)
        {
            InitMasks();
            Vector3 pos = transform.position;
            if (!Physics.Raycast(pos + Vector3.up * 0.4f, move, out RaycastHit wall,
                0.8f, s_moveMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (wall.normal.y > 0.7f || wall.collider.GetComponentInParent<Door>())
            {
                return false;
            }
            // Head and shoulder room over the ledge too: no jumping into a low ceiling.
            if (Physics.Raycast(pos + Vector3.up * 1.9f, move, 1.2f,
                s_moveMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            Vector3 over = wall.point + move * 0.3f;
            if (!Physics.Raycast(new Vector3(over.x, pos.y + 2.1f, over.z), Vector3.down, out RaycastHit top,
                2f, s_moveMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            float rise = top.point.y - pos.y;
            return rise > 0.5f && rise < 1.5f && top.normal.y > 0.6f;
        }

        /// <summary>
        /// Any player, or any other helper, in front of the walk as Ahead defines it.
        /// </summary>
        private bool PersonAhead(Vector3 move)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (Ahead(p, move))
                {
                    return true;
                }
            }
            foreach (MivoviaNpc h in MivoviaNpc.All)
            {
                if (h && h != m_npc && Ahead(h, move))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Within 1.5 m in height, 1.6 m horizontally, and a direction dot above 0.3, which is
        /// roughly within 72° of the walk.
        /// </summary>
        private bool Ahead(Character c, Vector3 move)
        {
            Vector3 d = c.transform.position - transform.position;
            if (Mathf.Abs(d.y) > 1.5f)
            {
                return false;
            }
            d.y = 0f;
            return d.magnitude < 1.6f && Vector3.Dot(d.normalized, move) > 0.3f;
        }

        // ---- Doors: open shut ones closing in, close after everyone passed ----
        
        private static int DoorState(Door d)
        {
            ZNetView nv = d.GetComponent<ZNetView>();
            return nv && nv.IsValid() ? nv.GetZDO().GetInt(ZDOVars.s_state) : 0;
        }

        /// <summary>
        /// Holds the helper still during a door pause. Otherwise it scans every 0.25 s a 0.9 m
        /// sphere centred 0.8 m ahead and 1 m up. A shut door whose nearest collider point lies
        /// ahead of the walk (or within 0.25 m) is opened unless it needs a key or a ward forbids
        /// it. Returns true when the move step should end here.
        /// </summary>
        private bool DoorAhead(Vector3 move)
        {
            if (m_doorPause > 0f)
            {
                StopMoving();
                return true;
            }
            m_doorScan -= Time.deltaTime;
            if (m_doorScan > 0f)
            {
                return false;
            }
            m_doorScan = 0.25f;
            InitMasks();
            int n = Physics.OverlapSphereNonAlloc(transform.position + Vector3.up + move * 0.8f,
                0.9f, s_near, s_doorMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Door d = s_near[i].GetComponentInParent<Door>();
                if (!d || DoorState(d) != 0)
                {
                    continue;
                }
                // Ahead of the walk: the closest spot on the collider, not its centre.
                Vector3 toDoor = s_near[i].bounds.ClosestPoint(transform.position + Vector3.up)
                    - transform.position;
                toDoor.y = 0f;
                // The nearest point on the collider, not its centre, decides whether the door is
                // ahead.
                if (toDoor.magnitude > 0.25f && Vector3.Dot(toDoor.normalized, move) < 0.4f)
                {
                    continue;
                }
                ZNetView nv = d.GetComponent<ZNetView>();
                if (!nv || !nv.IsValid())
                {
                    continue;
                }
                if (d.m_keyItem != null)
                {
                    // No key, but mention it once in a while.
                    if (Time.time - m_lockedSaid > 90f)
                    {
                        m_lockedSaid = Time.time;
                        m_npc.SayOnce("$mivovia_say_locked", ThreatScanRange);
                    }
                    continue;
                }
                if (d.m_checkGuardStone && !PrivateArea.CheckAccess(d.transform.position, 0f, false, false))
                {
                    continue;
                }
                OpenDoor(d, nv);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the door's UseDoor RPC with a flag chosen by the side the helper stands on, then
        /// pauses 0.7 s facing the door. Unless the door cannot be closed, it remembers the door
        /// and the helper's side, so UpdateDoors can close it behind.
        /// </summary>
        private void OpenDoor(Door door, ZNetView nv)
        {
            Vector3 away = transform.position - door.transform.position;
            away.y = 0f;
            bool forward = Vector3.Dot(door.transform.forward, away.normalized) < 0f;
            nv.InvokeRPC("UseDoor", forward);
            StopMoving();
            LookAt(door.transform.position + Vector3.up);
            m_doorPause = 0.7f;
            m_blockTimer = 0f;
            if (door.m_canNotBeClosed)
            {
                return;
            }
            m_openedDoor = door;
            m_openedSide = Mathf.Sign(Vector3.Dot(door.transform.forward, away));
            m_openedAt = Time.time;
        }

        /// <summary>
        /// Counts down the door pause. It closes the remembered door once the helper is on the
        /// other side and 1.8 to 6 m from it, waiting 1.5 s for the swing. It does not close while
        /// a player or another living helper is within 7 m. A door that is shut again, or older
        /// than 20 s, is forgotten.
        /// </summary>
        private void UpdateDoors(float dt)
        {
            if (m_doorPause > 0f)
            {
                m_doorPause -= dt;
            }
            if (!m_openedDoor)
            {
                return;
            }
            Door d = m_openedDoor;
            if (Time.time - m_openedAt > 20f || DoorState(d) == 0)
            {
                m_openedDoor = null;
                return;
            }
            if (Time.time - m_openedAt < 1.5f)
            {
                return; // let it swing open first
            }
            Vector3 away = transform.position - d.transform.position;
            float side = Mathf.Sign(Vector3.Dot(d.transform.forward, away));
            float dist = Utils.DistanceXZ(transform.position, d.transform.position);
            if (side == m_openedSide || dist < 1.8f)
            {
                return; // helper has not made it through yet
            }
            m_openedDoor = null;
            if (dist > 6f)
            {
                return; // gave up or moved elsewhere
            }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p && Vector3.Distance(p.transform.position, d.transform.position) < 7f)
                {
                    return; // do not shut a door on someone
                }
            }
            foreach (MivoviaNpc h in MivoviaNpc.All)
            {
                if (h && h != m_npc && !h.IsDead()
                    && Vector3.Distance(h.transform.position, d.transform.position) < 7f)
                {
                    return;
                }
            }
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv && nv.IsValid())
            {
                nv.InvokeRPC("UseDoor", true);
            }
        }

        /// <summary>
        /// The agent path finds a route to the area's edge when the real one goes
        /// through a closed door: note a door whose approach point completes the route.
        /// </summary>
        private void CheckPartial(Vector3 point)
        {
            if (!Cfg.OpenDoors || !m_character.InInterior() || m_viaDoor
                || Time.time < m_viaCheck)
            {
                return;
            }
            List<Vector3> path = s_path(this);
            if (path.Count == 0 || Vector3.Distance(path[path.Count - 1], point) < 2.5f)
            {
                return;
            }
            m_viaCheck = Time.time + 1f;
            if (!ReachViaDoor(point, 80f, out Door via, out Vector3 near))
            {
                return;
            }
            m_viaDoor = via;
            m_viaNear = near;
            m_viaTarget = point;
            m_viaUntil = Time.time + 30f;
        }

        /// <summary>
        /// Steer to a noted door while it stays shut, and open it once at the
        /// approach point.
        /// </summary>
        private bool ThroughDoor(ref Vector3 point, ref float dist)
        {
            if (!m_viaDoor)
            {
                return false;
            }
            if (Time.time > m_viaUntil || Vector3.Distance(m_viaTarget, point) > 3f
                || DoorState(m_viaDoor) != 0)
            {
                m_viaDoor = null;
                return false;
            }
            if (Utils.DistanceXZ(m_viaNear, transform.position) > 0.9f)
            {
                point = m_viaNear;
                dist = 0.3f;
                return false;
            }
            ZNetView nv = m_viaDoor.GetComponent<ZNetView>();
            if (nv && nv.IsValid())
            {
                OpenDoor(m_viaDoor, nv);
            }
            m_viaDoor = null;
            return true;
        }

        // ---- Let the player through without shoving ----

        /// <summary>Walk aside along the shortest free sidestep while blocking the player.</summary>
        private bool Yield(float dt)
        {
            if (m_yieldLeft > 0f)
            {
                m_yieldLeft -= dt;
                m_character.SetMoveDir(m_yieldDir);
                m_character.SetRun(false);
                if (m_yieldFrom)
                {
                    LookAt(m_yieldFrom.GetHeadPoint());
                }
                return true;
            }
            m_yieldScan -= dt;
            if (m_yieldScan > 0f)
            {
                return false;
            }
            m_yieldScan = 0.1f;
            if (m_npc.InAttack())
            {
                return false;
            }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead())
                {
                    continue;
                }
                Vector3 d = transform.position - p.transform.position;
                if (Mathf.Abs(d.y) > 1.5f)
                {
                    continue;
                }
                d.y = 0f;
                float dist = d.magnitude;
                if (dist > 1.7f || dist < 0.01f)
                {
                    continue;
                }
                Vector3 push = PushDir(p, dist);
                if (push == Vector3.zero || Vector3.Dot(push, d / dist) < 0.5f)
                {
                    continue; // not walking at us
                }
                // Sustained contact, not one frame.
                m_pushTime += 0.1f;
                if (m_pushTime < 0.3f)
                {
                    return false;
                }
                m_pushTime = 0f;
                // The side of the player's push line the helper stands on. The angles are mirrored
                // to it, so a 90° step moves further out on that side.
                float toSide = Vector3.Dot(Vector3.Cross(Vector3.up, push).normalized, d) >= 0f ? 1f : -1f;
                foreach (float a in s_yieldAngles)
                {
                    Vector3 dir = Quaternion.Euler(0f, a * toSide, 0f) * push;
                    if (FreeStep(dir, 0.9f))
                    {
                        m_yieldDir = dir;
                        m_yieldLeft = 0.8f;
                        m_yieldFrom = p;
                        m_npc.StopEmoteNow();
                        m_character.SetMoveDir(dir);
                        m_character.SetRun(false);
                        return true;
                    }
                }
                return false;
            }
            m_pushTime = 0f;
            return false;
        }

        /// <summary>Walking at this player: own movement, or closing in when barely moving or standing still.</summary>
        private static Vector3 PushDir(Player p, float dist)
        {
            Vector3 dir;
            if (p == Player.m_localPlayer)
            {
                dir = p.GetMoveDir();
            }
            else
            {
                dir = p.GetVelocity();
                dir.y = 0f;
                if (dir.magnitude < 0.7f)
                {
                    dir = dist < 1.1f ? p.transform.forward : Vector3.zero;
                }
            }
            dir.y = 0f;
            return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.zero;
        }

        /// <summary>
        /// A 0.25 m sphere at 1 m height must pass along the step, and there must be ground under
        /// its end at most 1.3 m below the helper's feet.
        /// </summary>
        private bool FreeStep(Vector3 dir, float len)
        {
            InitMasks();
            if (Physics.SphereCast(transform.position + Vector3.up, 0.25f, dir, out _, len,
                s_moveMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The side has to be ground we can walk back onto, not a pit.
            return Physics.Raycast(transform.position + dir * len + Vector3.up, Vector3.down,
                2.3f, s_moveMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// True when a player stands within the radius horizontally and within 2 m in height.
        /// </summary>
        private static bool PlayerOn(Vector3 point, float radius)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p && Utils.DistanceXZ(p.transform.position, point) < radius
                    && Mathf.Abs(p.transform.position.y - point.y) < 2f)
                {
                    return true;
                }
            }
            return false;
        }

        // ---- Getting back after rooftop detours ----

        /// <summary>
        /// Check ~1/s: a helper on top of a dungeon is outside and has to come down.
        /// Mode'd helpers fall back towards the anchor, others follow the player.
        /// </summary>
        private bool CheckLost(float dt, Mode mode, Player leader)
        {
            m_lostCheck -= dt;
            if (m_lostCheck > 0f)
            {
                return false;
            }
            m_lostCheck = 1f;
            if (!m_character.InInterior() || !m_character.IsOnGround())
            {
                m_onRoof = 0;
                return false;
            }
            if (UnderRoof(transform.position))
            {
                m_onRoof = 0;
                return false;
            }
            if (++m_onRoof < 2)
            {
                return false;
            }
            m_onRoof = 0;
            Vector3 anchor = m_npc.GetAnchor();
            Vector3 back;
            if (mode != Mode.Follow && Character.InInterior(anchor) && UnderRoof(anchor))
            {
                back = anchor;
            }
            else if (leader && leader.InInterior())
            {
                back = leader.transform.position;
            }
            else
            {
                return false;
            }
            Plugin.Log.LogInfo(m_npc.GetHelperName() + " got out onto the dungeon roof at "
                + transform.position + ", back to " + back);
            m_npc.TeleportNear(back, null);
            return true;
        }

        /// <summary>
        /// Indoors with the leader, a gap that stays open for a while means the helper
        /// walked around instead of through; teleporting back is nicer than wandering.
        /// </summary>
        private bool CatchUp(Player leader, float d)
        {
            if (!m_character.InInterior() || !leader.InInterior()
                || d < 12f || leader.IsTeleporting())
            {
                m_farSince = -1f;
                return false;
            }
            if (m_farSince < 0f || Time.time - m_lastFollowAt > 1f)
            {
                m_farSince = Time.time;
            }
            m_lastFollowAt = Time.time;
            if (Time.time - m_farSince < 8f)
            {
                return false;
            }
            m_farSince = -1f;
            m_npc.TeleportNear(leader.transform.position, -leader.transform.forward);
            return true;
        }

        // ---- Sea travel: always aboard the leader's boat ----

        private bool UpdateShip(float dt, Mode mode, Player leader)
        {
            if (m_npc.Leaping)
            {
                StopMoving();
                return true;
            }
            m_shipScan -= dt;
            if (m_shipScan <= 0f)
            {
                m_shipScan = 0.5f;
                m_leaderShip = Cfg.BoardShips && leader ? Ships.ShipOf(leader) : null;
            }
            if (m_npc.Riding)
            {
                Ride(dt, mode, leader);
                return true;
            }
            m_goAshoreSince = -1f;
            if (mode == Mode.Wait && Cfg.BoardShips && m_character.InNumShipVolumes > 0 && Reseat())
            {
                return true;
            }
            if (mode != Mode.Follow || !m_leaderShip)
            {
                m_leftBehindSince = -1f;
                return false;
            }
            return GoAboard(dt);
        }

        /// <summary>Get onto the leader's boat: take a free seat when close, otherwise walk to it.</summary>
        private bool GoAboard(float dt)
        {
            Ship ship = m_leaderShip;
            float dist = Ships.DistanceTo(ship, transform.position, out Vector3 near);
            if (m_leftBehindSince < 0f)
            {
                m_leftBehindSince = Time.time;
            }
            bool catchUp = Cfg.ShipCatchUp > 0f && Time.time - m_leftBehindSince > Cfg.ShipCatchUp;
            if (dist <= Cfg.BoardDistance || catchUp)
            {
                if (m_npc.InAttack())
                {
                    return true;
                }
                Ships.Seat seat = Ships.FreeSeat(ship, m_npc, transform.position, false, null);
                if (seat != null)
                {
                    m_leftBehindSince = -1f;
                    // Marking the anchor as aboard keeps AshoreGoal from sending the helper
                    // straight back to an old anchor on land.
                    m_seenAnchor = m_npc.GetAnchor();
                    m_anchorAboard = true;
                    m_npc.CancelDraw();
                    StopMoving();
                    if (dist <= LeapRange)
                    {
                        m_npc.LeapToSeat(seat);
                    }
                    else
                    {
                        m_npc.SitNow(seat);
                    }
                    m_npc.SayOnce("$mivovia_say_aboard", 5f);
                    return true;
                }
                if (Time.time - m_noRoomSaid > 60f)
                {
                    m_noRoomSaid = Time.time;
                    m_npc.SayOnce("$mivovia_say_noroom", 5f);
                }
                m_leftBehindSince = Time.time;
                // No room aboard: wait on dry ground.
                if (!m_character.IsSwimming() && m_character.IsOnGround())
                {
                    m_npc.SetModeLocal(Mode.Wait, transform.position, 0L);
                    return true;
                }
            }
            if (dist > ChaseRange)
            {
                StopMoving();
                return true;
            }
            MoveSmart(dt, near, 0.5f, true);
            return true;
        }

        /// <summary>Waiting on a boat without a seat: take a free one.</summary>
        private bool Reseat()
        {
            if (Time.time < m_reseatCheck)
            {
                return false;
            }
            m_reseatCheck = Time.time + 1f;
            Ship ship = Ships.ShipAt(transform.position);
            if (!ship)
            {
                return false;
            }
            Ships.Seat seat = Ships.FreeSeat(ship, m_npc, transform.position, false, null);
            if (seat == null)
            {
                return false;
            }
            m_seenAnchor = m_npc.GetAnchor();
            m_anchorAboard = true;
            StopMoving();
            m_npc.LeapToSeat(seat);
            return true;
        }

        /// <summary>
        /// While on a boat, in priority order: go ashore, move to the leader's other boat, hand a
        /// seat to a player, man the cannons, fight from the seat. The anchor counts as aboard when
        /// it lies within 6 m of the helper or within 1.5 m of the boat, judged again only when it
        /// changes.
        /// </summary>
        private void Ride(float dt, Mode mode, Player leader)
        {
            StopMoving();
            Ship ship = m_npc.RideShip;
            Vector3 anchor = m_npc.GetAnchor();
            if (anchor != m_seenAnchor)
            {
                m_seenAnchor = anchor;
                m_anchorAboard = Utils.DistanceXZ(anchor, transform.position) < 6f
                    || Ships.DistanceTo(ship, anchor, out _) < 1.5f;
            }
            if (AshoreGoal(mode, leader, ship, out Vector3 goal))
            {
                GoAshore(goal, ship);
                return;
            }
            // The leader is on another boat: move over to it.
            if (mode == Mode.Follow && m_leaderShip && m_leaderShip != ship)
            {
                if (m_leftBehindSince < 0f)
                {
                    m_leftBehindSince = Time.time;
                }
                bool close = Ships.DistanceTo(m_leaderShip, transform.position, out _) <= LeapRange;
                bool catchUp = Cfg.ShipCatchUp > 0f && Time.time - m_leftBehindSince > Cfg.ShipCatchUp;
                Ships.Seat seat = close || catchUp
                    ? Ships.FreeSeat(m_leaderShip, m_npc, transform.position, false, null) : null;
                if (seat != null)
                {
                    m_leftBehindSince = -1f;
                    if (close)
                    {
                        m_npc.LeapToSeat(seat);
                        return;
                    }
                    m_npc.SitNow(seat);
                    return;
                }
            }
            else
            {
                m_leftBehindSince = -1f;
            }
            // A player wants this seat: hand it over.
            Ships.Seat own = m_npc.RideSeat;
            if (own != null && !own.Stand && Ships.PlayerOn(own))
            {
                m_npc.GiveSeat();
                return;
            }
            if (Gunnery(dt, mode, leader, ship))
            {
                return;
            }
            RideFight(dt, mode, leader);
        }

        /// <summary>Join in while the crew sings: stand and emote now and then.</summary>
        private void SingAlong()
        {
            Ships.Seat seat = m_npc.RideSeat;
            if (seat == null || seat.Gun != null || Time.time < m_singNext || m_npc.InAttack()
                || !Ships.Singing(seat.Ship))
            {
                return;
            }
            if (seat.Stand)
            {
                m_singNext = Time.time + Random.Range(5f, 10f);
                m_npc.Emote(s_singStanding[Random.Range(0, s_singStanding.Length)], false);
                return;
            }
            m_singNext = Time.time + Random.Range(14f, 28f);
            m_npc.StandFromSeat();
            m_standUntil = Time.time + 4f;
            m_npc.Emote(s_singSeated[Random.Range(0, s_singSeated.Length)], false);
        }

        /// <summary>Man the boat's cannons against a target in range; true while busy with it.</summary>
        private bool Gunnery(float dt, Mode mode, Player leader, Ship ship)
        {
            Ships.Seat seat = m_npc.RideSeat;
            Cannons.Gun atGun = seat != null ? seat.Gun : null;
            if (!Cfg.UseCannons || !Cannons.Available || Cannons.Of(ship).Count == 0)
            {
                return LeaveGun(atGun, ship, true);
            }
            m_gunThink -= dt;
            if (m_gunThink <= 0f)
            {
                m_gunThink = 0.25f;
                if (!Cannons.HasAmmo(m_npc.Bag))
                {
                    return LeaveGun(atGun, ship, true);
                }
                if (!GunTargetValid(m_gunTarget, ship) || !AnyGunAims(ship, m_gunTarget))
                {
                    m_gunTarget = null;
                }
                UpdateEnemy(0.25f, mode, leader);
                if (m_enemy && m_enemy != m_gunTarget && GunTargetValid(m_enemy, ship)
                    && AnyGunAims(ship, m_enemy))
                {
                    m_gunTarget = m_enemy;
                }
                if (!m_gunTarget)
                {
                    m_gunTarget = FindGunTarget(ship, mode);
                }
                if (m_gunTarget)
                {
                    m_gunLastTarget = Time.time;
                }
            }
            if (!m_gunTarget)
            {
                // A gun is given up immediately when cannons or ammo are unavailable, but only
                // after 5 s without a target, so a target briefly lost does not cost the post.
                return LeaveGun(atGun, ship, Time.time - m_gunLastTarget > 5f);
            }
            m_npc.SetStatus(Status.Fighting);
            m_lastFightTime = Time.time;
            if (atGun != null && atGun.Active && Cannons.FindLoad(atGun, m_npc.Bag, out Cannons.Load load)
                && Cannons.Aim(atGun, m_gunTarget, load, out float yaw, out float pitch))
            {
                LookAt(m_gunTarget.GetCenterPoint());
                if (m_npc.InAttack() || Time.time < atGun.NextShot || !SafeToFire(atGun, m_gunTarget))
                {
                    return true;
                }
                if (Cannons.Fire(atGun, load, yaw, pitch))
                {
                    m_npc.Bag.RemoveItem(load.Item, 1);
                    m_npc.PlayInteract(atGun.Tr.gameObject);
                    atGun.NextShot += Random.Range(0f, 0.8f);
                }
                return true;
            }
            if (Time.time < m_gunMoveAt)
            {
                // Between move attempts, a helper already at a gun keeps the tick.
                return atGun != null;
            }
            // Move to the closest free gun that can reach the target.
            Cannons.Gun best = null;
            float bestDist = float.MaxValue;
            foreach (Cannons.Gun gun in Cannons.Of(ship))
            {
                if (!gun.Active || !gun.Post.Valid)
                {
                    continue;
                }
                if (gun != atGun && !Ships.Free(gun.Post, m_npc))
                {
                    continue;
                }
                if (Cannons.PlayerAt(gun) || !Cannons.FindLoad(gun, m_npc.Bag, out Cannons.Load gunLoad)
                    || !Cannons.Aim(gun, m_gunTarget, gunLoad, out _, out _))
                {
                    continue;
                }
                float d = Vector3.Distance(gun.Post.Point.position, transform.position);
                if (d < bestDist)
                {
                    best = gun;
                    bestDist = d;
                }
            }
            if (best == null || best == atGun)
            {
                return LeaveGun(atGun, ship, false);
            }
            m_gunMoveAt = Time.time + 1.5f;
            m_npc.CancelDraw();
            m_npc.SayOnce("$mivovia_say_cannons", ThreatScanRange);
            // A gun within 1.5 m of the same height and under 14 m away is reached by a leap;
            // otherwise the helper is seated there at once.
            if (Mathf.Abs(best.Post.Point.position.y - transform.position.y) < 1.5f && bestDist < 14f)
            {
                m_npc.LeapToSeat(best.Post);
            }
            else
            {
                m_npc.SitNow(best.Post);
            }
            return true;
        }

        /// <summary>
        /// Returns false when not at a gun, so the caller moves on to other behaviour. When not
        /// asked to leave now, it returns true and the helper keeps the post. Leaving moves the
        /// helper to a free ordinary seat, or returns false if there is none.
        /// </summary>
        private bool LeaveGun(Cannons.Gun atGun, Ship ship, bool now)
        {
            if (atGun == null)
            {
                return false;
            }
            if (!now)
            {
                return true;
            }
            Ships.Seat seat = Ships.FreeSeat(ship, m_npc, transform.position, false, null);
            if (seat == null)
            {
                return false;
            }
            if (Mathf.Abs(seat.Point.position.y - transform.position.y) < 1.5f)
            {
                m_npc.LeapToSeat(seat);
            }
            else
            {
                m_npc.SitNow(seat);
            }
            return true;
        }

        /// <summary>
        /// True when any active gun has a load in the bag and a firing solution for the target.
        /// </summary>
        private bool AnyGunAims(Ship ship, Character target)
        {
            foreach (Cannons.Gun gun in Cannons.Of(ship))
            {
                if (gun.Active && Cannons.FindLoad(gun, m_npc.Bag, out Cannons.Load load)
                    && Cannons.Aim(gun, target, load, out _, out _))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A living, hostile creature that is not a player or helper, within Cfg.CannonRange of the
        /// boat, with a clear line from 4 m above the boat's origin to its centre past terrain,
        /// static geometry and pieces.
        /// </summary>
        private bool GunTargetValid(Character c, Ship ship)
        {
            if (!c || c.IsDead() || !IsEnemy(c) || c.IsPlayer() || c is MivoviaNpc)
            {
                return false;
            }
            if (Vector3.Distance(c.transform.position, ship.transform.position) > Cfg.CannonRange)
            {
                return false;
            }
            if (s_gunLosMask == 0)
            {
                s_gunLosMask = LayerMask.GetMask("terrain", "static_solid", "piece");
            }
            return !Physics.Linecast(ship.transform.position + Vector3.up * 4f, c.GetCenterPoint(),
                s_gunLosMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The nearest creature that passes GunTargetValid and that some gun can aim at. Sleeping
        /// creatures are left alone, and animals are chosen only when they are targeting the
        /// helper, a player or another helper.
        /// </summary>
        private Character FindGunTarget(Ship ship, Mode mode)
        {
            Character best = null;
            float bestDist = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == m_character || c.m_aiSkipTarget || Skipped(c.gameObject)
                    || !MayFight(c, mode))
                {
                    continue;
                }
                BaseAI ai = c.GetBaseAI();
                if (ai && ai.IsSleeping())
                {
                    continue;
                }
                if (Targets.IsHuntable(c))
                {
                    // Animals only when they go for us, a player or a helper.
                    Character target = ai ? ai.GetTargetCreature() : null;
                    if (!target || (target != m_character && !target.IsPlayer() && !(target is MivoviaNpc)))
                    {
                        continue;
                    }
                }
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < bestDist && GunTargetValid(c, ship) && AnyGunAims(ship, c))
                {
                    best = c;
                    bestDist = d;
                }
            }
            return best;
        }

        /// <summary>No friend near the target or in the line of fire.</summary>
        private static bool SafeToFire(Cannons.Gun g, Character target)
        {
            Vector3 muzzle = g.Muzzle.position;
            Vector3 aim = target.GetCenterPoint();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == target || c.IsDead())
                {
                    continue;
                }
                if (!c.IsPlayer() && !(c is MivoviaNpc) && !c.IsTamed())
                {
                    continue;
                }
                Vector3 p = c.GetCenterPoint();
                if (Vector3.Distance(p, aim) < 5f)
                {
                    return false;
                }
                Vector3 line = aim - muzzle;
                float t = Mathf.Clamp01(Vector3.Dot(p - muzzle, line) / Mathf.Max(0.01f, line.sqrMagnitude));
                // The helper firing is itself a MivoviaNpc. It projects near t = 0, which this
                // threshold leaves out.
                if (t > 0.05f && Vector3.Distance(muzzle + line * t, p) < 1.5f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Fight from the boat: stand up to strike or shoot, sit back down when it is over.</summary>
        private void RideFight(float dt, Mode mode, Player leader)
        {
            UpdateEnemy(dt, mode, leader);
            if (!m_enemy)
            {
                SingAlong();
                if (Time.time > m_standUntil)
                {
                    Equip(Role.Combat);
                    m_npc.SitBack();
                    m_npc.SetStatus(Status.None);
                    MarkIdle();
                }
                return;
            }
            m_npc.SetStatus(Status.Fighting);
            m_lastFightTime = Time.time;
            Vector3 ep = m_enemy.transform.position;
            float d = Utils.DistanceXZ(ep, transform.position);
            float reach = Gear.AttackRange(m_npc) + m_enemy.GetRadius();
            ItemDrop.ItemData ranged = Ranged();
            bool melee = d < reach + 0.5f && m_hasMelee;
            if (!melee && ranged == null)
            {
                LookAt(m_enemy.GetCenterPoint());
                return;
            }
            m_npc.StandFromSeat();
            m_standUntil = Time.time + 4f;
            // Just stood up and cannot move yet: wait for the next tick.
            if (!m_character.CanMove())
            {
                return;
            }
            if (melee)
            {
                m_npc.CancelDraw();
                Equip(Role.Combat);
                LookAt(m_enemy.GetCenterPoint());
                if (m_attackCooldown <= 0f && !m_npc.InAttack() && IsLookingAt(ep, 30f)
                    && m_npc.StartAttack(m_enemy, false))
                {
                    m_attackCooldown = Random.Range(0.3f, 0.8f);
                }
                return;
            }
            Equip(Role.Ranged);
            if (d > ShootRange(ranged) + 4f || (d >= 2f && !ClearShot(m_enemy)))
            {
                m_npc.CancelDraw();
                LookAt(m_enemy.GetCenterPoint());
                return;
            }
            Shoot(ranged, ep);
        }

        /// <summary>
        /// Where the mode wants the helper ashore: Follow's leader has feet on solid
        /// ground, Wait/Clear's anchor is ashore. Debounced.
        /// </summary>
        private bool AshoreGoal(Mode mode, Player leader, Ship ship, out Vector3 goal)
        {
            goal = Vector3.zero;
            bool leaderAshore = leader && !m_leaderShip && Ships.OnSolidGround(leader);
            bool hasGoal = false;
            switch (mode)
            {
                case Mode.Follow:
                    if (leaderAshore)
                    {
                        goal = leader.transform.position;
                        hasGoal = true;
                    }
                    break;
                case Mode.Wait:
                    if (!m_anchorAboard)
                    {
                        goal = m_npc.GetAnchor();
                        hasGoal = true;
                    }
                    break;
                default:
                    if (!m_anchorAboard)
                    {
                        goal = m_npc.GetAnchor();
                        hasGoal = true;
                    }
                    else if (leaderAshore)
                    {
                        goal = leader.transform.position;
                        hasGoal = true;
                    }
                    break;
            }
            if (!hasGoal)
            {
                m_goAshoreSince = -1f;
                return false;
            }
            if (m_goAshoreSince < 0f)
            {
                m_goAshoreSince = Time.time;
            }
            return Time.time - m_goAshoreSince > 1.5f;
        }

        /// <summary>
        /// Within 12 m of the goal, the helper leaps to a free spot near it on its own side, if
        /// that spot is dry land. Otherwise it tries points along the direction to the goal from
        /// min(12, distance) down to 3 m in 1.5 m steps and leaps to the first dry one; for a goal
        /// 20 m away that is 12, 10.5, 9 … 3 m. With no dry land found, it jumps into the water 2 m
        /// off the boat's nearest point towards the goal.
        /// </summary>
        private void GoAshore(Vector3 goal, Ship ship)
        {
            m_goAshoreSince = -1f;
            m_npc.CancelDraw();
            float toGoal = Utils.DistanceXZ(goal, transform.position);
            // Close enough: leap right to the goal.
            if (toGoal <= LeapRange)
            {
                Vector3 spot = MivoviaNpc.FreeSpotNear(goal, 1.5f, transform.position - goal);
                if (Ships.IsDryLand(spot))
                {
                    m_npc.LeapTo(spot);
                    m_npc.SayOnce("$mivovia_say_ashore", 5f);
                    return;
                }
            }
            Vector3 shore = goal - transform.position;
            shore.y = 0f;
            shore.Normalize();
            for (float step = Mathf.Min(LeapRange, toGoal); step >= 3f; step -= 1.5f)
            {
                Vector3 spot = transform.position + shore * step;
                spot.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;
                if (Ships.IsDryLand(spot))
                {
                    m_npc.LeapTo(MivoviaNpc.FreeSpotNear(spot, 1f, -shore));
                    m_npc.SayOnce("$mivovia_say_ashore", 5f);
                    return;
                }
            }
            // No dry land in reach: over the side, towards the goal.
            Ships.DistanceTo(ship, goal, out Vector3 near);
            Vector3 dir = goal - near;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = ship.transform.right;
            }
            Vector3 splash = near + dir.normalized * 2f;
            // Half a metre below sea level, or a metre below the boat's edge when no zone system
            // exists.
            splash.y = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel - 0.5f : near.y - 1f;
            m_npc.LeapTo(splash);
        }

        // ---- State ----

        private readonly Dictionary<int, float> m_skip = new Dictionary<int, float>();

        /// <summary>
        /// Starts far in the past so RecentFight is false until the first fight or finished order.
        /// </summary>
        private float m_lastFightTime = -999f;
    }
}

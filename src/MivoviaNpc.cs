/*
 * Turns a Humanoid into a player-owned helper. Its equipment inventory is the same object as a
 * child Container's inventory, and all shared settings (mode, anchor, follow target, filter, name,
 * flags, status, emotes, loaded weapon) live in the networked ZDO. Any client can send commands as
 * RPCs, but only the owning client applies them and runs reload, bow draw and delayed armor
 * equipping each frame. Other clients only mirror emotes, and the recorded master can take
 * ownership back when nearby. Ship seating and arcing leaps are driven from CustomFixedUpdate
 * before the base physics step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Mivovia
{
    public class MivoviaNpc : Humanoid, Interactable, TextReceiver
    {
        /// <summary>
        /// Every live instance: Awake adds it and OnDestroy removes it. Entries can still be
        /// destroyed Unity objects, which is why OnConfigChanged tests each one before use.
        /// </summary>
        public static readonly List<MivoviaNpc> All = new List<MivoviaNpc>();
        /// <summary>
        /// Inventory objects of all bound bags. BindBag adds one and OnDestroy removes it, so
        /// membership means "currently a helper's equipment bag".
        /// </summary>
        internal static readonly HashSet<Inventory> Bags = new HashSet<Inventory>();

        /// <summary>
        /// Reflection handles onto non-public game members, resolved once per type load by
        /// Harmony's AccessTools and shared by every instance.
        /// </summary>
        private static readonly FieldInfo s_inventoryField = AccessTools.Field(typeof(Humanoid), "m_inventory");
        private static readonly FieldInfo s_inventoryNameField = AccessTools.Field(typeof(Inventory), "m_name");
        private static readonly MethodInfo s_containerLoad = AccessTools.Method(typeof(Container), "Load");
        /// <summary>
        /// A by-ref field accessor, so UpdateRide can assign straight into the private ground-touch
        /// timer with Invoke(this) = 0f.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> s_lastGroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

        // Lets Load() through while the bag is deliberately being reloaded.
        internal static bool s_forceBagLoad = false;

        /// <summary>
        /// Static, so the window is shared by all helpers: a token said by one helper also blocks
        /// the same token from any other helper until the window runs out.
        /// </summary>
        private static readonly Dictionary<string, float> s_saidAt = new Dictionary<string, float>();
        internal void SayOnce(string token, float window = 4f)
        {
            // Example: a token said at t=10 with the default 4 s window is dropped at t=13 and
            // goes through at t=14, which also restarts its clock.
            if (s_saidAt.TryGetValue(token, out float at) && Time.time - at < window) { return; }
            s_saidAt[token] = Time.time;
            Say(token);
        }

        // Small talk and observations. One at a time, please.
        // Topics have their OWN clocks, and there's a shared floor so two topics can't pile their remarks
        // on top of each other.
        private float m_chatAt = -999f;
        /// <summary>
        /// Shared by all helpers, so the 12-second floor in Remark spaces out remarks from
        /// different helpers as well.
        /// </summary>
        private static float s_anyChatAt = -999f;
        /// <summary>
        /// Per-helper time of each topic's last remark. A topic not yet in the map only faces the
        /// two general gates.
        /// </summary>
        private readonly Dictionary<string, float> m_chatTopicAt = new Dictionary<string, float>();

        /// <summary>
        /// All three gates must pass: 40 s since this helper last remarked, 12 s since any helper
        /// did, and topicCooldown since this topic. The clocks are stamped only on success, so a
        /// refused call costs nothing. With the -999 starting values, the first remark passes at
        /// once.
        /// </summary>
        internal bool Remark(string topic, int variants, float topicCooldown = 300f)
        {
            float now = Time.time;
            if (now - m_chatAt < 40f || now - s_anyChatAt < 12f) { return false; }
            if (m_chatTopicAt.TryGetValue(topic, out float t) && now - t < topicCooldown) { return false; }
            m_chatAt = s_anyChatAt = now;
            m_chatTopicAt[topic] = now;
            // The integer Random.Range excludes its upper bound, so variants=3 gives a suffix of
            // 1, 2 or 3, never 0.
            Say("$mivovia_chat_" + topic + "_" + UnityEngine.Random.Range(1, variants + 1));
            return true;
        }
        /// <summary>
        /// Hash of the emote animator tag. InEmote uses it to report an emote that is still playing
        /// after m_emoteState was cleared.
        /// </summary>
        private static readonly int s_emoteTag = ZSyncAnimation.GetHash("emote");

        /// <summary>
        /// Null until BindBag has succeeded. After that it is the Container's own inventory object.
        /// </summary>
        public Inventory Bag => m_bound ? GetInventory() : null;
        internal ZNetView NView => m_nview;

        /// <summary>
        /// Starts true, so the owner's first frames run an armor pass as soon as the timer allows.
        /// </summary>
        private bool m_gearDirty = true;
        private bool m_bound;
        private bool m_wasOwner;
        /// <summary>
        /// Counts down in Update and limits armor passes to at most one every half second.
        /// </summary>
        private float m_gearTimer;
        /// <summary>
        /// Counts down on non-owners, so ClaimIfMaster checks its conditions only once per second.
        /// </summary>
        private float m_claimTimer;

        internal Container m_bag;
        internal MivoviaAI m_ai;
        internal int m_lastBagHash;
        /// <summary>
        /// Null at start, so the first bound Update always writes the name into the bag.
        /// </summary>
        private string m_lastBagName;
        /// <summary>
        /// Looping emote this client is currently showing, or "" for none. Only UpdateEmote sets
        /// it, from the ZDO, so it means the same on owner and remote copies.
        /// </summary>
        private string m_emoteState = "";

        /// <summary>
        /// m_filterText and m_filterSet cache GetFilterSet: the set is rebuilt only when the raw
        /// filter string changes.
        /// </summary>
        private string m_filterText;
        private HashSet<string> m_filterSet;
        /// <summary>
        /// Built lazily on the first FreeSpotNear call. Zero means not built yet.
        /// </summary>
        private static int s_spotMask;

        /// <summary>
        /// Last emote counter applied by UpdateEmote. Any change in the ZDO counter triggers a
        /// re-apply.
        /// </summary>
        private int m_emoteId;
        /// <summary>
        /// Owner-side record of which weapon is loaded. Remote copies read the ZDO bool instead.
        /// </summary>
        private ItemDrop.ItemData m_weaponLoaded;
        /// <summary>
        /// Seconds left on the running reload. Any value above zero means a reload is in progress.
        /// </summary>
        private float m_reloadLeft;
        private string m_reloadAnim;
        /// <summary>
        /// Time.time of the last HoldDraw. UpdateDraw cancels the draw if this is not refreshed
        /// within 0.3 s, so a held draw needs repeated calls.
        /// </summary>
        private float m_drawKeep;
        private Ships.Seat m_seat;
        /// <summary>
        /// True while the helper has stood up but still holds its seat.
        /// </summary>
        private bool m_seatUp;
        private bool m_leaping;
        /// <summary>
        /// Leap state: m_leapT is progress from 0 to 1, m_leapTime the duration in seconds,
        /// m_leapHeight the peak of the arc above the straight line.
        /// </summary>
        private float m_leapT, m_leapTime, m_leapHeight;
        private Vector3 m_leapFrom, m_leapLand;
        /// <summary>
        /// Seat reserved as the landing point of a leap in flight, or null for a leap to open
        /// ground.
        /// </summary>
        private Ships.Seat m_leapSeat;

        protected override void Awake()
        {
            // GetComponentInChildren with true also finds a bag on an inactive child. All.Add runs
            // even when the view is invalid, so OnDestroy's removal always has a matching entry.
            base.Awake();
            m_ai = GetComponent<MivoviaAI>();
            m_bag = GetComponentInChildren<Container>(true);
            All.Add(this);

            if (!m_nview.IsValid()) { return; }
            // RPCs are registered only on a valid view. Every handler repeats an ownership check
            // itself, because senders cannot know who the owner is.
            m_nview.Register<int, Vector3, long, string>("Mivovia_Command", RPC_Command);
            m_nview.Register<ZDOID>("Mivovia_Focus", RPC_Focus);
            m_nview.Register<bool>("Mivovia_SetPassive", RPC_SetPassive);
            m_nview.Register<bool>("Mivovia_SetImmortal", RPC_SetImmortal);
            m_nview.Register<string>("Mivovia_SetName", RPC_SetName);
            m_nview.Register<string>("Mivovia_Say", RPC_Say);
            m_nview.Register<Vector3, long>("Mivovia_Teleport", RPC_Teleport);
            m_nview.Register("Mivovia_GiveSeat", RPC_GiveSeat);
        }

        protected override void Start()
        {
            // Binding before base.Start means anything base.Start does with m_inventory already
            // acts on the bag's inventory.
            BindBag();
            base.Start();
            if (m_nview.IsValid() && m_nview.IsOwner()) { ApplyHealthConfig(); }
        }

        protected override void OnDestroy()
        {
            All.Remove(this);
            // Only a bound bag was added to Bags. The m_bag check covers a child container that is
            // already gone.
            if (m_bound && m_bag) { Bags.Remove(m_bag.GetInventory()); }
            // Closes the menu so it does not keep a destroyed helper as its target.
            if (CommandMenu.Target == this) { CommandMenu.Close(); }
            base.OnDestroy();
        }

        // The Humanoid's inventory must literally BE the Container's object, otherwise the bag you open is
        // the one nothing else sees.
        private void BindBag()
        {
            // Idempotent through m_bound. If the container has no inventory yet it returns
            // unbound, and Update retries every frame.
            if (m_bound || !m_bag) { return; }
            Inventory inv = m_bag.GetInventory();
            if (inv == null) { return; }
            // Replaces Humanoid's private inventory with the Container's object via reflection.
            s_inventoryField.SetValue(this, inv);
            Bags.Add(inv);
            // From here on, every bag change runs OnBagChanged so equipment slots stay consistent
            // with the contents.
            inv.m_onChanged += OnBagChanged;
            m_bound = true;
        }

        /// <summary>
        /// Runs on every client in a fixed order: bind, sync the bag name, detect a new ownership,
        /// cancel emotes on movement, apply emote changes. Non-owners then only try to claim, while
        /// owners also advance reload, draw and armor.
        /// </summary>
        private void Update()
        {
            if (!m_nview || !m_nview.IsValid()) { return; }
            if (!m_bound) { BindBag(); }
            if (!m_bound) { return; }

            string wantedName = GetHelperName();
            // The bag's display name follows the helper's name. Both the inventory's private name
            // and the container's name are written, and only when the name changes.
            if (wantedName != m_lastBagName) { m_lastBagName = wantedName; s_inventoryNameField.SetValue(m_bag.GetInventory(), wantedName); m_bag.m_name = wantedName; }

            bool owner = m_nview.IsOwner();
            // Edge detection. m_wasOwner starts false, so a client that already owns the helper on
            // its first bound frame also runs OnBecameOwner.
            if (owner && !m_wasOwner) { OnBecameOwner(); }
            m_wasOwner = owner;

            if (owner)
            {
                // Moving or attacking cancels whatever emote is running, including the bench 'sit'
                // loop.
                if (GetMoveDir() != Vector3.zero || InAttack()) { if (InEmote()) { StopEmote(); } }
            }
            UpdateEmote();

            // Emotes were applied above, so remote copies still animate. Everything below is
            // simulated by the owner only.
            if (!owner) { ClaimIfMaster(); return; }

            UpdateReload(Time.deltaTime);
            UpdateDraw(Time.deltaTime);

            m_gearTimer -= Time.deltaTime;
            // A gear pass needs a pending change, an expired timer and no attack in progress. The
            // flag and timer are reset before equipping, so a burst of bag changes is handled at
            // most once per 0.5 s.
            if (m_gearDirty && m_gearTimer <= 0f && !InAttack())
            {
                m_gearTimer = 0.5f;
                m_gearDirty = false;
                // The bag is marked changed only when EquipArmor reports that it changed
                // something.
                if (Gear.EquipArmor(this)) { Gear.MarkChanged(m_bag.GetInventory()); }
            }
        }

        // The master claims ownership when standing nearby and nobody has the bag open.
        private void ClaimIfMaster()
        {
            m_claimTimer -= Time.deltaTime;
            if (m_claimTimer > 0f) { return; }
            // The timer is rearmed before any test, so a failed check is retried after one second
            // rather than every frame.
            m_claimTimer = 1.0f;
            Player me = Player.m_localPlayer;
            if (!me || me.GetPlayerID() != GetOwnerId()) { return; }
            // The ZDO in-use flag is how a non-owner sees that someone has the bag open. Taking
            // ownership then would pull the inventory out from under that user.
            if (m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) { return; }
            if (Vector3.Distance(me.transform.position, transform.position) > 30f) { return; }
            m_nview.ClaimOwnership();
        }

        private void OnBecameOwner()
        {
            // Clears any chair pose left over from the previous owner's animator state before
            // re-applying local state.
            m_zanim.SetBool("attach_chair", false);
            // The bag is reloaded from the ZDO first, so the local inventory holds what the
            // previous owner saved before equipment is rebuilt from it.
            ForceReloadBag();
            RebindEquipment();
            ApplyHealthConfig();
            m_gearDirty = true;
            if (m_ai) { m_ai.ResetState(); }
        }

        private void ForceReloadBag()
        {
            // The flag is raised only for the duration of this reflective Load call. The finally
            // block lowers it even when Load throws, and a failure is logged as a warning instead
            // of breaking the ownership change.
            s_forceBagLoad = true;
            try { s_containerLoad.Invoke(m_bag, null); }
            catch (Exception e) { Plugin.Log.LogWarning("Bag reload failed: " + e.Message); }
            finally { s_forceBagLoad = false; }
        }

        /// <summary>
        /// After a reload the inventory can hold fresh item objects while the slot fields still
        /// point at old ones. Collecting the flagged items, clearing every flag and slot, then
        /// equipping each again makes the slots reference items that are really in the bag.
        /// </summary>
        private void RebindEquipment()
        {
            Inventory inventory = GetInventory();
            List<ItemDrop.ItemData> previous = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inventory.GetAllItems())
            {
                if (it.m_equipped) { previous.Add(it); }
                it.m_equipped = false;
            }
            m_rightItem = m_leftItem = m_chestItem = m_legItem = m_helmetItem = m_shoulderItem = m_utilityItem = m_trinketItem = m_ammoItem = null;
            foreach (ItemDrop.ItemData it in previous) { EquipItem(it, false); }
            // Refreshes the visible gear for the live body (not a ragdoll) after the slots were
            // rebuilt.
            SetupVisEquipment(m_visEquipment, false);
        }

        private void OnBagChanged()
        {
            // Only the owner reconciles equipment, since only it simulates the helper.
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) { return; }
            Inventory inv = GetInventory();
            // Covers both directions: a slot whose item left the bag is unequipped, and an item
            // still flagged equipped but not held in any slot loses its flag.
            ItemDrop.ItemData[] slots = { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem };
            foreach (ItemDrop.ItemData it in slots)
            {
                if (it != null && !inv.ContainsItem(it)) { UnequipItem(it, false); }
            }
            foreach (ItemDrop.ItemData it in inv.GetAllItems()) { if (it.m_equipped && !IsItemEquiped(it)) { it.m_equipped = false; } }
            // Leaves the actual re-equipping to Update's throttled armor pass.
            m_gearDirty = true;
        }

        public void MarkGearDirty() { m_gearDirty = true; }

        // Health and regen come from the config, so they are re-applied to every instance whenever the
        // config changes.
        private void ApplyHealthConfig()
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner()) { return; }
            // Regen time is always written. Max health changes only when it differs by more than
            // 0.5, so repeated calls leave current health alone.
            m_regenAllHPTime = Cfg.RegenSeconds;
            float max = Cfg.MaxHealth;
            if (Mathf.Abs(GetMaxHealth() - max) > 0.5f)
            {
                // Keeps the health fraction across the change. Example: 300 of 400 is 0.75, and a
                // new max of 200 gives 150 health.
                float ratio = GetHealthPercentage();
                SetMaxHealth(max);
                SetHealth(Mathf.Clamp01(ratio) * max);
            }
        }

        public static void OnConfigChanged()
        {
            foreach (MivoviaNpc npc in All) { if (npc) { npc.ApplyHealthConfig(); } }
        }

        /// <summary>
        /// With an invalid view these fall back to owner 0, name "", Follow mode, and the current
        /// position as anchor (also the anchor default when the key is unset).
        /// </summary>
        public long GetOwnerId() { return m_nview.IsValid() ? m_nview.GetZDO().GetLong(Keys.OwnerId) : 0; }
        public string GetOwnerName() { return m_nview.IsValid() ? m_nview.GetZDO().GetString(Keys.OwnerName) : ""; }
        public Mode GetMode() { return m_nview.IsValid() ? (Mode)m_nview.GetZDO().GetInt(Keys.Mode) : Mode.Follow; }
        public Vector3 GetAnchor() { return m_nview.IsValid() ? m_nview.GetZDO().GetVec3(Keys.Anchor, transform.position) : transform.position; }

        public long GetFollowId()
        {
            long id = m_nview.IsValid() ? m_nview.GetZDO().GetLong(Keys.FollowId) : 0;
            // A stored 0 means "follow the owner". SetModeLocal never writes 0, so a follow target
            // stays until a command with another nonzero id replaces it.
            return id != 0 ? id : GetOwnerId();
        }

        public bool IsPassive() { return m_nview.IsValid() && m_nview.GetZDO().GetBool(Keys.Passive); }

        public string GetFilter() { return m_nview.IsValid() ? m_nview.GetZDO().GetString(Keys.Filter, "") : ""; }

        public HashSet<string> GetFilterSet()
        {
            string f = GetFilter();
            // The parsed set is cached and re-parsed only when the raw filter string differs from
            // the last one seen.
            if (f != m_filterText || m_filterSet == null) { m_filterText = f; m_filterSet = Cfg.ParseSet(f); }
            return m_filterSet;
        }

        // Only honoured while the config allows immortality.
        public bool IsImmortal() { return m_nview.IsValid() && m_nview.GetZDO().GetBool(Keys.Immortal) && Cfg.AllowImmortality; }
        public Status GetStatus() { return m_nview.IsValid() ? (Status)m_nview.GetZDO().GetInt(Keys.Status) : Status.None; }

        public string GetHelperName()
        {
            string custom = m_nview.IsValid() ? m_nview.GetZDO().GetString(Keys.Name) : "";
            // A non-empty custom name wins. Otherwise the localized default token is used.
            return !string.IsNullOrEmpty(custom) ? custom : Localization.instance.Localize("$mivovia_npc");
        }

        /// <summary>
        /// Owner-only, and it skips writing when the value is unchanged to avoid redundant ZDO
        /// updates.
        /// </summary>
        internal void SetStatus(Status s) { if (m_nview.IsOwner() && GetStatus() != s) { m_nview.GetZDO().Set(Keys.Status, (int)s); } }

        /// <summary>
        /// Writes straight to the ZDO without an ownership check, so it must run on the owner, as
        /// RPC_Command ensures. A null filter is stored as "", and a followId of 0 keeps the
        /// previous follow target.
        /// </summary>
        internal void SetModeLocal(Mode mode, Vector3 anchor, long followId, string filter = "")
        {
            m_nview.GetZDO().Set(Keys.Mode, (int)mode);
            m_nview.GetZDO().Set(Keys.Filter, filter ?? "");
            m_nview.GetZDO().Set(Keys.Anchor, anchor);
            if (followId != 0) { m_nview.GetZDO().Set(Keys.FollowId, followId); }
            // The AI restarts from scratch so it does not keep acting on the old mode.
            if (m_ai) { m_ai.ResetState(); }
        }

        public Player FindPlayer(long playerId)
        {
            // A linear scan over loaded players. Id 0 or an absent player gives null.
            if (playerId == 0) { return null; }
            foreach (Player p in Player.GetAllPlayers()) { if (p && p.GetPlayerID() == playerId) { return p; } }
            return null;
        }

        public bool IsBagInUse()
        {
            if (!m_bag) { return false; }
            // The owner asks the container directly. Other clients read the in-use flag the owner
            // publishes in the ZDO.
            return m_nview.IsOwner() ? m_bag.IsInUse() : m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        public bool CanBeCommandedBy(Player p)
        {
            if (!Cfg.OwnerOnly) { return true; }
            // With OwnerOnly off anyone may command. Otherwise a null player or a different id is
            // refused.
            return p && p.GetPlayerID() == GetOwnerId();
        }

        public void SendCommand(Mode mode, string filter = "")
        {
            Player me = Player.m_localPlayer;
            if (!me) { return; }
            // Wait anchors at the helper's own spot, while every other mode anchors at the
            // commanding player. The sender's id travels along and becomes the follow target.
            Vector3 anchor = mode == Mode.Wait ? transform.position : me.transform.position;
            m_nview.InvokeRPC("Mivovia_Command", (int)mode, anchor, me.GetPlayerID(), filter ?? "");
        }

        public void SendCommandAt(Mode mode, Vector3 anchor, string filter = "")
        {
            Player me = Player.m_localPlayer;
            if (!me) { return; }
            m_nview.InvokeRPC("Mivovia_Command", (int)mode, anchor, me.GetPlayerID(), filter ?? "");
        }

        private void RPC_Command(long sender, int mode, Vector3 anchor, long playerId, string filter)
        {
            // Applies the new mode, then clears status and any emote so the helper visibly drops
            // what it was doing.
            if (!m_nview.IsOwner()) { return; }
            SetModeLocal((Mode)mode, anchor, playerId, filter);
            SetStatus(Status.None);
            StopEmote();
        }

        public void SendFocus(ZDOID target) { m_nview.InvokeRPC("Mivovia_Focus", target); }
        private void RPC_Focus(long sender, ZDOID target) { if (m_nview.IsOwner() && m_ai) { m_ai.SetFocus(target); } }

        public void SendPassive(bool on) { m_nview.InvokeRPC("Mivovia_SetPassive", on); }
        private void RPC_SetPassive(long sender, bool on)
        {
            // Stores the flag and resets the AI so the change of behaviour takes effect at once.
            if (!m_nview.IsOwner()) { return; }
            m_nview.GetZDO().Set(Keys.Passive, on);
            if (m_ai) { m_ai.ResetState(); }
        }

        public void SendImmortal(bool on) { m_nview.InvokeRPC("Mivovia_SetImmortal", on); }
        private void RPC_SetImmortal(long sender, bool on) { if (m_nview.IsOwner()) { m_nview.GetZDO().Set(Keys.Immortal, on); } }

        private void RPC_SetName(long sender, string name)
        {
            if (!m_nview.IsOwner()) { return; }
            // Trimmed and capped at 24 characters, matching RequestRename's limit: "  Bob  "
            // becomes "Bob". An empty result is ignored, so this cannot clear a name.
            name = (name ?? "").Trim();
            if (name.Length > 24) { name = name.Substring(0, 24); }
            if (name.Length > 0) { m_nview.GetZDO().Set(Keys.Name, name); }
        }

        /// <summary>
        /// Goes to every client. Each receiver decides in RPC_Say whether to show it.
        /// </summary>
        internal void Say(string token) { m_nview.InvokeRPC(ZNetView.Everybody, "Mivovia_Say", token); }

        // Only for people standing near it — and for its own chatter only if the config allows noise.
        private void RPC_Say(long sender, string token)
        {
            Player me = Player.m_localPlayer;
            // Distance is measured on each receiving client, from the local player to the helper,
            // so only people within 60 m see anything.
            if (!me || Vector3.Distance(me.transform.position, transform.position) > 60f) { return; }
            // Only chatter tokens depend on the Chatter setting. Other tokens always show.
            if (token.StartsWith("$mivovia_chat_") && !Cfg.Chatter) { return; }
            string text = Localization.instance.Localize(token);
            if (Chat.instance)
            {
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 30f, 5f, "", text, false);
            }
            // The follow target or owner also gets a top-left line prefixed with the helper's
            // name, so they notice it when the floating text is off screen.
            if (me.GetPlayerID() == GetFollowId() || me.GetPlayerID() == GetOwnerId())
            {
                me.Message(MessageHud.MessageType.TopLeft, GetHelperName() + ": " + text);
            }
        }

        private void RPC_Teleport(long sender, Vector3 pos, long playerId)
        {
            // The move happens on the owner, which then publishes the new position.
            if (m_nview.IsOwner()) { TeleportNear(pos); }
        }

        // Buildings, fences and boulders all have colliders that would shove it out of a capsule landing.
        internal static Vector3 FreeSpotNear(Vector3 pos, float radius = 1.5f, Vector3? prefer = null)
        {
            // Colliders that could block a landing. Computed once and kept in the static field.
            if (s_spotMask == 0) { s_spotMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); }
            Vector3 from = pos + Vector3.up;
            float baseAngle = UnityEngine.Random.Range(0f, 360f);
            // With a preferred direction, the first candidate faces it within ±20°. Otherwise the
            // start angle is random.
            if (prefer.HasValue && prefer.Value.sqrMagnitude > 0.01f)
            {
                baseAngle = Quaternion.LookRotation(new Vector3(prefer.Value.x, 0f, prefer.Value.z)).eulerAngles.y + UnityEngine.Random.Range(-20f, 20f);
            }
            // Eight directions at 45° steps on the full ring, then on a half-size ring. For radius
            // 1.5 that is up to 16 candidates at 1.5 m and 0.75 m.
            float[] rings = { radius, radius * 0.5f };
            foreach (float ring in rings)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, baseAngle + i * 45f, 0f) * Vector3.forward;
                    Vector3 spot = pos + dir * ring;
                    // The path from 1 m above pos to 1 m above the candidate must be clear, so the
                    // helper is not placed on the other side of a wall.
                    if (!Physics.Linecast(from, spot + Vector3.up * 1f, s_spotMask, QueryTriggerInteraction.Ignore))
                    {
                        if (Physics.Raycast(spot + Vector3.up * 1.2f, Vector3.down, out RaycastHit ground, 3f, s_spotMask, QueryTriggerInteraction.Ignore))
                        {
                            // Ground must be found within 3 m below a point 1.2 m above the
                            // candidate and lie within 1.2 m of pos's height, which rules out
                            // ledges and pits.
                            if (Mathf.Abs(ground.point.y - pos.y) <= 1.2f)
                            {
                                Vector3 p = ground.point + Vector3.up * 0.05f;
                                // A 0.35 m capsule from 0.5 to 1.5 m above the ground must be
                                // empty. The spot is returned raised by 0.05 m.
                                if (!Physics.CheckCapsule(p + Vector3.up * 0.5f, p + Vector3.up * 1.5f, 0.35f, s_spotMask, QueryTriggerInteraction.Ignore)) { return p; }
                            }
                        }
                    }
                }
            }
            // If every candidate fails, the helper lands on pos itself, raised by 0.1 m.
            return pos + Vector3.up * 0.1f;
        }

        internal void TeleportNear(Vector3 pos, Vector3? prefer = null)
        {
            // The ride must end first, or UpdateRide would snap the helper back to its seat on the
            // next physics step.
            EndRide();
            Vector3 spot = FreeSpotNear(pos, 1.5f, prefer);
            transform.position = spot;
            m_body.position = spot;
            m_body.linearVelocity = Vector3.zero;
            // Writing the ZDO position straight away lets other clients see the jump without
            // waiting for normal sync.
            m_nview.GetZDO().SetPosition(spot);
            if (m_ai) { m_ai.ResetState(); }
        }

        public override string GetHoverName() { return GetHelperName(); }

        // Action lines use GUI key names ($KEY_AltPlace + $KEY_Use), resolved by Localize.
        public override string GetHoverText()
        {
            // Every $ token, including the key names, is resolved by the single Localize call at
            // the end.
            if (!m_nview.IsValid()) { return ""; }
            string t = GetHelperName();
            if (IsImmortal()) { t += " <color=#ffd96b>($mivovia_immortal_short)</color>"; }
            if (IsPassive()) { t += " <color=#9fd0ff>($mivovia_passive_short)</color>"; }
            t += "\n<color=#c8c8c8>" + Loc.ModeName(GetMode());
            string filter = Orders.FilterLabel(GetMode(), GetFilter());
            if (filter.Length > 0) { t += ": " + filter; }
            string status = Loc.StatusName(GetStatus());
            if (status.Length > 0) { t += " — " + status; }
            t += "</color>";
            Player me = Player.m_localPlayer;
            // On a ship seat, plain Use gives up the seat for anyone, and only commanders get the
            // command-menu line. Elsewhere only commanders see actions.
            if (me && OnShipSeat(out _))
            {
                t += "\n[<color=yellow><b>$KEY_Use</b></color>] $mivovia_hover_takeseat";
                if (CanBeCommandedBy(me)) { t += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $mivovia_hover_commands"; }
            }
            else if (me && CanBeCommandedBy(me))
            {
                t += "\n[<color=yellow><b>$KEY_Use</b></color>] $mivovia_hover_commands";
                t += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $mivovia_hover_bag";
            }
            return Localization.instance.Localize(t);
        }

        // Plain use gives up the seat when the NPC is sitting on a ship. Otherwise: plain = command menu,
        // alt = bag, both only for those allowed to command it.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-use and a dead helper are ignored, as is any user other than the local player.
            if (hold || IsDead()) { return false; }
            Player p = user as Player;
            if (!p || p != Player.m_localPlayer) { return false; }

            // Seat hand-over: the owner is asked by RPC to vacate, and the local player is
            // attached to the chair at once unless encumbered. Returning false leaves the use
            // unconsumed.
            if (!alt && OnShipSeat(out Chair seat))
            {
                SendGiveSeat();
                if (seat && !p.IsEncumbered()) { p.AttachStart(seat.m_attachPoint, null, false, false, seat.m_inShip, seat.m_attachAnimation, seat.m_detachOffset); }
                return false;
            }

            if (!CanBeCommandedBy(p))
            {
                // A refused player is told who owns the helper, and the use counts as handled.
                p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mivovia_not_yours", GetOwnerName()));
                return true;
            }

            // Alt opens the bag only off a ship seat. Alt on a seat falls through to the command
            // menu, matching the hover text.
            if (alt && !OnShipSeat(out _)) { OpenBag(p); }
            else { CommandMenu.Open(this); }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public void OpenBag(Player p)
        {
            // Nothing opens until BindBag has run, so the player never sees a bag that is not the
            // equipment inventory.
            if (m_bag && m_bound) { m_bag.Interact(p, false, false); }
        }

        public string GetText() { return GetHelperName(); }
        /// <summary>
        /// Called back by the text input. It goes through the RPC so the owner trims and caps the
        /// name.
        /// </summary>
        public void SetText(string text) { m_nview.InvokeRPC("Mivovia_SetName", text); }

        public void RequestRename() { TextInput.instance.RequestText(this, "$mivovia_rename", 24); }

        /// <summary>
        /// God mode follows IsImmortal, so it turns off as soon as the config stops allowing
        /// immortality.
        /// </summary>
        public override bool InGodMode() { return IsImmortal(); }
        /// <summary>
        /// Empty override: the helper's skills never rise from use.
        /// </summary>
        public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

        public override float GetRandomSkillFactor(Skills.SkillType skill)
        {
            // Scales the base random factor by the configured damage multiplier.
            return base.GetRandomSkillFactor(skill) * Cfg.DamageMultiplier;
        }

        /// <summary>
        /// Only the four worn armor slots count. Example: chest 20 and legs 14 with no status mods
        /// and a multiplier of 1.5 give 51.
        /// </summary>
        public override float GetBodyArmor()
        {
            float armor = 0f;
            if (m_chestItem != null) { armor += m_chestItem.GetArmor(); }
            if (m_legItem != null) { armor += m_legItem.GetArmor(); }
            if (m_helmetItem != null) { armor += m_helmetItem.GetArmor(); }
            if (m_shoulderItem != null) { armor += m_shoulderItem.GetArmor(); }
            // Status-effect mods apply before the multiplier, so the multiplier scales them as
            // well.
            m_seman.ApplyArmorMods(ref armor);
            return armor * Cfg.ArmorMultiplier;
        }

        protected override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
        {
            // Uses the same four slots as GetBodyArmor, so resistances come only from worn armor
            // pieces.
            if (m_chestItem != null) { mods.Apply(m_chestItem.m_shared.m_damageModifiers); }
            if (m_legItem != null) { mods.Apply(m_legItem.m_shared.m_damageModifiers); }
            if (m_helmetItem != null) { mods.Apply(m_helmetItem.m_shared.m_damageModifiers); }
            if (m_shoulderItem != null) { mods.Apply(m_shoulderItem.m_shared.m_damageModifiers); }
        }

        protected override void OnDamaged(HitData hit)
        {
            base.OnDamaged(hit);
            // Base damage handling runs first, then the AI hears who attacked.
            if (m_ai) { m_ai.OnHurt(hit.GetAttacker()); }
        }

        protected override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
        {
            base.SetupVisEquipment(visEq, isRagdoll);
            // Appearance is copied from the ZDO only for the ragdoll. The live body keeps just the
            // base setup.
            if (!isRagdoll || !m_nview.IsValid()) { return; }
            ZDO zdo = m_nview.GetZDO();
            visEq.SetModel(zdo.GetInt(ZDOVars.s_modelIndex));
            // Missing colours default to Vector3.one.
            visEq.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            visEq.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
            visEq.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem));
            visEq.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem));
        }

        public override void OnDeath()
        {
            // Ending the ride first releases any seat or leap reservation before the body goes
            // away.
            EndRide();
            // Only the owner closes its UI and spawns the grave, so exactly one grave appears
            // however many clients see the death.
            if (m_nview.IsValid() && m_nview.IsOwner())
            {
                if (CommandMenu.Target == this) { CommandMenu.Close(); }
                if (InventoryGui.instance && InventoryGui.IsVisible()) { InventoryGui.instance.Hide(); }
                MivoviaGrave.SpawnFor(this);
            }
            base.OnDeath();
        }

        internal ItemDrop.ItemData SlotOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return m_helmetItem;
                case ItemDrop.ItemData.ItemType.Chest: return m_chestItem;
                case ItemDrop.ItemData.ItemType.Legs: return m_legItem;
                case ItemDrop.ItemData.ItemType.Shoulder: return m_shoulderItem;
                // The shield slot is the left hand. Types outside these five map to null.
                case ItemDrop.ItemData.ItemType.Shield: return m_leftItem;
                default: return null;
            }
        }

        internal void PlayInteract(GameObject target) { DoInteractAnimation(target); }

        // Asking for a looping emote that's already running is a no-op.
        internal void Emote(string name, bool loop = false)
        {
            // Owner-only, and refused while attacking or dead.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || InAttack() || IsDead()) { return; }
            ZDO zdo = m_nview.GetZDO();
            // Skipped only when both the local state and the ZDO already show this loop. One-shots
            // always replay.
            if (loop && m_emoteState == name && zdo.GetString(ZDOVars.s_emote, "") == name) { return; }
            // Bumping the counter is what UpdateEmote reacts to on every client, so repeating the
            // same name still plays again.
            zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
            zdo.Set(ZDOVars.s_emote, name);
            zdo.Set(ZDOVars.s_emoteOneshot, !loop);
        }

        internal string LoopEmote => m_emoteState;

        protected override void StopEmote()
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner()) { return; }
            ZDO zdo = m_nview.GetZDO();
            // With no emote set, the counter is left alone and clients do nothing.
            if (zdo.GetString(ZDOVars.s_emote, "") == "") { return; }
            // A new id with an empty name makes UpdateEmote on every client drop its loop and fire
            // emote_stop.
            zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
            zdo.Set(ZDOVars.s_emote, "");
        }

        internal void StopEmoteNow() { StopEmote(); }

        /// <summary>
        /// Also true while the emote animation is still playing after the loop state was cleared.
        /// </summary>
        public override bool InEmote() { return m_emoteState.Length > 0 || GetCurrentAnimHash() == s_emoteTag; }

        private void UpdateEmote()
        {
            // Runs on every client and acts only when the ZDO counter moved.
            ZDO zdo = m_nview.GetZDO();
            int id = zdo.GetInt(ZDOVars.s_emoteID, 0);
            if (id == m_emoteId || !m_animator) { return; }
            m_emoteId = id;

            // Always ends the previous loop and fires emote_stop before looking at the new name,
            // so back-to-back emotes do not overlap.
            if (m_emoteState.Length > 0) { m_animator.SetBool("emote_" + m_emoteState, false); }
            m_emoteState = "";
            m_animator.SetTrigger("emote_stop");

            string name = zdo.GetString(ZDOVars.s_emote, "");
            if (string.IsNullOrEmpty(name)) { return; }
            // Clears the stop trigger again so it cannot cancel the emote about to start.
            m_animator.ResetTrigger("emote_stop");

            // A one-shot fires a trigger and leaves m_emoteState empty, so LoopEmote reports only
            // loops.
            if (zdo.GetBool(ZDOVars.s_emoteOneshot))
            {
                m_animator.SetTrigger("emote_" + name);
            }
            else
            {
                m_emoteState = name;
                m_animator.SetBool("emote_" + name, true);
            }
        }

        internal ItemDrop.ItemData Right { get { return m_rightItem; } }
        internal ItemDrop.ItemData Left { get { return m_leftItem; } }
        internal ItemDrop.ItemData Ammo { get { return m_ammoItem; } }

        public override float GetSkillFactor(Skills.SkillType skill)
        {
            // Bow and crossbow skill comes from the config on a 0–100 scale, clamped: 60 gives 0.6
            // and 150 gives 1.
            return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows
                ? Mathf.Clamp01(Cfg.RangedSkill / 100f)
                : base.GetSkillFactor(skill);
        }

        // Our own reload bookkeeping, shared with remote copies through the ZDO.
        public override bool IsWeaponLoaded()
        {
            // An invalid or missing view reports not loaded.
            if (!m_nview || !m_nview.IsValid()) { return false; }
            if (!m_nview.IsOwner()) { return m_nview.GetZDO().GetBool(ZDOVars.s_weaponLoaded, false); }
            return m_weaponLoaded != null;
        }

        public override void ResetLoadedWeapon()
        {
            SetWeaponLoaded(null);
            StopReload();
        }

        public void SetWeaponLoaded(ItemDrop.ItemData weapon)
        {
            // No-op when the value is unchanged. Only the owner publishes the bool to remote
            // copies.
            if (weapon == m_weaponLoaded) { return; }
            m_weaponLoaded = weapon;
            if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) { m_nview.GetZDO().Set(ZDOVars.s_weaponLoaded, weapon != null); }
        }

        /// <summary>
        /// A reload counts as a minor action, so the base class treats the helper as busy.
        /// </summary>
        public override bool InMinorAction() { return m_reloadLeft > 0f; }
        internal bool IsReloading { get { return m_reloadLeft > 0f; } }

        private void UpdateReload(float dt)
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            // A weapon that needs no reload clears all reload state every frame.
            if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload) { SetWeaponLoaded(null); StopReload(); return; }
            // A weapon swap drops the loaded flag, so the new weapon must be loaded on its own.
            if (m_weaponLoaded != null && m_weaponLoaded != weapon) { SetWeaponLoaded(null); }
            if (m_weaponLoaded == weapon) { return; }

            if (m_reloadLeft <= 0f)
            {
                // A reload does not start during an attack or when the bag holds no usable ammo
                // for this weapon.
                if (InAttack() || Gear.BestAmmo(GetInventory(), weapon) == null) { return; }
                Attack attack = weapon.m_shared.m_attack;
                // Higher skill shortens the reload down to half. Example: a 2 s reload time at
                // skill factor 0.6 gives Lerp(2, 1, 0.6) = 1.4 s.
                m_reloadLeft = Mathf.Lerp(attack.m_reloadTime, attack.m_reloadTime * 0.5f, GetSkillFactor(weapon.m_shared.m_skillType));
                m_reloadAnim = string.IsNullOrEmpty(attack.m_reloadAnimation) ? null : attack.m_reloadAnimation;
                if (m_reloadAnim != null) { m_zanim.SetBool(m_reloadAnim, true); }
                return;
            }

            m_reloadLeft -= dt;
            if (m_reloadLeft > 0f) { return; }
            // Ends the animator bool and fires the matching "_done" trigger before marking the
            // weapon loaded.
            if (m_reloadAnim != null) { m_zanim.SetBool(m_reloadAnim, false); m_zanim.SetTrigger(m_reloadAnim + "_done"); }
            m_reloadAnim = null;
            m_reloadLeft = 0f;
            SetWeaponLoaded(weapon);
        }

        private void StopReload()
        {
            // The animator check lets this also run while the helper's components are being torn
            // down.
            if (m_reloadAnim != null && m_zanim) { m_zanim.SetBool(m_reloadAnim, false); }
            m_reloadAnim = null;
            m_reloadLeft = 0f;
        }

        internal bool IsDrawing { get { return m_attackDrawTime > 0f; } }

        internal float DrawPercent { get { return GetAttackDrawPercentage(); } }

        internal bool HoldDraw()
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            // Only bow-draw weapons can be held. Every call refreshes the keep-alive read by
            // UpdateDraw.
            if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw) { return false; }
            m_drawKeep = Time.time;
            if (m_attackDrawTime > 0f) { return true; }
            if (InAttack() || !weapon.m_shared.m_attack.StartDraw(this, weapon)) { return false; }
            // A tiny positive value marks the draw as started, so IsDrawing turns true and
            // UpdateDraw begins accumulating time.
            m_attackDrawTime = 0.0001f;
            weapon.m_shared.m_holdStartEffect.Create(transform.position, Quaternion.identity, transform);
            return true;
        }

        internal bool ReleaseDraw()
        {
            // Tries to fire, then always clears the draw whether or not the shot happened.
            bool shot = StartAttack(null, false);
            CancelDraw();
            return shot;
        }

        internal void CancelDraw()
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            string anim = weapon != null ? weapon.m_shared.m_attack.m_drawAnimationState : null;
            // Turns off the current weapon's draw animation. The draw time is reset in any case.
            if (!string.IsNullOrEmpty(anim) && m_zanim) { m_zanim.SetBool(anim, false); }
            m_attackDrawTime = 0f;
        }

        private void UpdateDraw(float dt)
        {
            if (m_attackDrawTime <= 0f) { return; }
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            // The draw stops when the weapon can no longer draw, HoldDraw has not been called for
            // 0.3 s, or the helper is staggered.
            if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || Time.time - m_drawKeep > 0.3f || IsStaggering())
            {
                CancelDraw();
                return;
            }
            m_attackDrawTime += dt;
            string anim = weapon.m_shared.m_attack.m_drawAnimationState;
            if (!string.IsNullOrEmpty(anim))
            {
                m_zanim.SetBool(anim, true);
                // Feeds the animator the draw percentage computed from the accumulated time.
                m_zanim.SetFloat("drawpercent", GetAttackDrawPercentage());
            }
        }

        /// <summary>
        /// A seat that is no longer valid counts as not riding, even before UpdateRide clears it.
        /// </summary>
        internal bool Riding { get { return m_seat != null && m_seat.Valid; } }
        internal bool Leaping { get { return m_leaping; } }
        internal Ship RideShip { get { return Riding ? m_seat.Ship : null; } }
        internal bool SeatedChair { get { return Riding && m_seat.Chair; } }
        internal Ships.Seat RideSeat { get { return Riding ? m_seat : null; } }

        internal bool OnShipSeat(out Chair chair)
        {
            chair = null;
            if (IsDead()) { return false; }
            // Quick exit when neither in a ship volume nor riding. Otherwise a chair within 0.35 m
            // or the bench 'sit' loop counts as seated.
            if (InNumShipVolumes == 0 && !Riding) { return false; }
            chair = Ships.ChairAt(transform.position, 0.35f);
            return chair || LoopEmote == "sit";
        }

        internal void SendGiveSeat() { m_nview.InvokeRPC("Mivovia_GiveSeat"); }

        private void RPC_GiveSeat(long sender) { if (m_nview.IsOwner()) { GiveSeat(); } }

        internal void GiveSeat()
        {
            // Nothing to give while standing, on a standing-type seat, or in mid-leap.
            if (!Riding || m_seat.Stand || m_leaping) { return; }
            Ships.Seat own = m_seat;
            Ship ship = own.Ship;
            // Tries a second lookup with the other flag value when the first finds no seat,
            // excluding the seat it is leaving.
            Ships.Seat spot = Ships.FreeSeat(ship, this, own.Point.position, true, own)
                           ?? Ships.FreeSeat(ship, this, own.Point.position, false, own);
            // Never onto a chair.
            if (spot != null && spot.Chair) { spot = null; }
            // With no usable seat it leaps to open ground found near its old seat.
            if (spot != null) { LeapToSeat(spot); }
            else { LeapTo(FreeSpotNear(own.Point.position + Vector3.up * 0.2f)); }
        }

        /// <summary>
        /// Being attached makes the base physics step skip its own movement, which is why
        /// UpdateRide moves the body itself.
        /// </summary>
        public override bool IsAttached() { return Riding || m_leaping || base.IsAttached(); }
        public override bool IsAttachedToShip() { return Riding; }

        public override void CustomFixedUpdate(float fixedDeltaTime)
        {
            // Character.FixedUpdate does nothing at all while IsAttached() — no movement, no
            // sleep timer, no ground check — so the ship move has to happen before jumping over it.
            if (m_nview.IsValid()) { UpdateRide(fixedDeltaTime); }

            // The base step runs after the ride update has positioned the body.
            base.CustomFixedUpdate(fixedDeltaTime);
        }

        internal void LeapToSeat(Ships.Seat seat)
        {
            if (!m_nview.IsOwner() || seat == null || !seat.Valid) { return; }
            // The old seat is released and the target reserved before the leap, so another helper
            // cannot claim it in flight.
            DropSeat();
            Ships.Reserve(seat, this);
            m_leapSeat = seat;
            StartLeap(seat.Point.position);
        }

        internal void LeapTo(Vector3 land)
        {
            if (!m_nview.IsOwner()) { return; }
            DropSeat();
            m_leapSeat = null;
            StartLeap(land);
        }

        internal void SitNow(Ships.Seat seat)
        {
            if (!m_nview.IsOwner() || seat == null || !seat.Valid) { return; }
            DropSeat();
            m_leaping = false;
            // Places the helper on the seat at once, with no leap.
            Place(seat.Point.position);
            Sit(seat);
        }

        internal void StandFromSeat()
        {
            // Only the pose changes; the seat stays reserved.
            if (!Riding || m_seatUp) { return; }
            m_seatUp = true;
            SetSeatPose(false);
        }

        internal void SitBack()
        {
            // Sitting back down waits until any attack has finished.
            if (!Riding || !m_seatUp || InAttack()) { return; }
            m_seatUp = false;
            SetSeatPose(true);
        }

        internal void EndRide()
        {
            // Can be called in any state: each step checks its own state, and gravity is always
            // restored at the end.
            DropSeat();
            if (m_leaping)
            {
                m_leaping = false;
                Ships.Release(m_leapSeat, this);
                m_leapSeat = null;
            }
            if (m_body) { m_body.useGravity = true; }
        }

        private void StartLeap(Vector3 to)
        {
            m_leaping = true;
            m_leapT = 0f;
            m_leapFrom = transform.position;
            m_leapLand = to;
            float dist = Vector3.Distance(m_leapFrom, to);
            // Leap duration grows with distance and is clamped to 0.45–1.2 s. Example: 5 m gives
            // 0.35 + 0.3 = 0.65 s.
            m_leapTime = Mathf.Clamp(0.35f + dist * 0.06f, 0.45f, 1.2f);
            // Arc height grows with distance and with any climb, clamped to 1–2.2 m. Example: 5 m
            // with a 1 m rise gives 0.8 + 0.6 + 0.4 = 1.8 m.
            m_leapHeight = Mathf.Clamp(0.8f + dist * 0.12f + Mathf.Max(0f, to.y - m_leapFrom.y) * 0.4f, 1.0f, 2.2f);
            StopEmote();
            // Gravity stays off for the whole leap because UpdateRide moves the body along the
            // arc.
            m_body.useGravity = false;
            m_zanim.SetTrigger("jump");
            m_jumpEffects.Create(transform.position, transform.rotation, transform, 1f, -1, GetZDOID());
            Vector3 face = to - m_leapFrom; face.y = 0f;
            if (face.sqrMagnitude > 0.01f) { SetLookDir(face.normalized); }
        }

        private void Sit(Ships.Seat seat)
        {
            // Gravity off and the seat reserved: from here UpdateRide pins the body to the seat
            // point every physics step.
            m_seat = seat;
            m_seatUp = false;
            Ships.Reserve(seat, this);
            m_body.useGravity = false;
            SetSeatPose(true);
        }

        // Chairs use their own animator bool; benches use the looping 'sit' emote.
        private void SetSeatPose(bool down)
        {
            // Standing-type seats have no seated pose.
            if (m_seat == null || m_seat.Stand) { return; }
            if (m_seat.Chair) { m_zanim.SetBool(m_seat.Anim, down); return; }
            if (down) { Emote("sit", true); } else if (LoopEmote == "sit") { StopEmote(); }
        }

        private void DropSeat()
        {
            if (m_seat == null) { return; }
            // Only the owner changes animator or emote state. The reservation is released on any
            // client.
            if (m_nview.IsValid() && m_nview.IsOwner())
            {
                if (m_seat.Chair) { m_zanim.SetBool(m_seat.Anim, false); }
                else if (LoopEmote == "sit") { StopEmote(); }
            }
            Ships.Release(m_seat, this);
            m_seat = null;
            m_seatUp = false;
        }

        private void Place(Vector3 p)
        {
            transform.position = p;
            m_body.position = p;
            m_body.linearVelocity = Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
        }

        private void UpdateRide(float dt)
        {
            if (m_seat == null && !m_leaping) { return; }
            // Only the owner keeps riding. Losing ownership or dying ends the ride locally.
            if (!m_nview.IsOwner() || IsDead()) { EndRide(); return; }

            if (m_leaping)
            {
                bool toSeat = m_leapSeat != null;
                if (toSeat && !m_leapSeat.Valid) { EndRide(); return; } // the ship came apart mid-jump
                // A seat landing follows the seat's current position, so a moving ship does not
                // leave the helper behind.
                Vector3 target = toSeat ? m_leapSeat.Point.position : m_leapLand;
                m_leapT = Mathf.Min(1f, m_leapT + dt / m_leapTime);
                // The parabolic offset 4·h·t·(1−t) is 0 at both ends and h at t=0.5. Example:
                // h=1.8 at t=0.25 gives 1.35 m above the straight line.
                Vector3 p = Vector3.Lerp(m_leapFrom, target, m_leapT) + Vector3.up * (4f * m_leapHeight * m_leapT * (1f - m_leapT));
                Place(p);
                if (m_leapT < 1f) { return; }
                m_leaping = false;
                if (toSeat)
                {
                    Ships.Seat landed = m_leapSeat;
                    m_leapSeat = null;
                    Sit(landed);
                }
                else
                {
                    // A ground landing gets gravity back and publishes its position straight away.
                    m_body.useGravity = true;
                    m_nview.GetZDO().SetPosition(p);
                    return;
                }
            }

            // A seat landing falls through to here, so the helper is pinned on the same physics
            // step it arrives.
            if (!m_seat.Valid) { EndRide(); return; }
            Transform seat = m_seat.Point;
            transform.position = seat.position;
            m_body.position = seat.position;
            // The body takes the velocity of the ship point it sits on, so it moves with the ship
            // instead of lagging behind.
            m_body.linearVelocity = m_seat.Body ? m_seat.Body.GetPointVelocity(seat.position) : Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
            m_body.useGravity = false;
            // The ground-touch timer is held at zero while seated.
            s_lastGroundTouch.Invoke(this) = 0f;
            if (m_seatUp || m_seat.Stand)
            {
                // Free look — the body only turns with the look direction while standing.
                Vector3 look = GetLookDir(); look.y = 0f;
                // Only the horizontal part of the look direction turns the body. A near-vertical
                // look leaves it as it was.
                if (look.sqrMagnitude > 0.01f) { transform.rotation = Quaternion.LookRotation(look.normalized); }
            }
            else
            {
                // Seated: face the chair's forward (or the ship's on a bench) and aim the look there too.
                Vector3 fwd = m_seat.Chair ? seat.forward : m_seat.Ship.transform.forward;
                // Flattened so the helper never tilts with the ship's pitch.
                fwd.y = 0f;
                if (fwd.sqrMagnitude > 0.01f) { transform.rotation = Quaternion.LookRotation(fwd.normalized); SetLookDir(fwd.normalized); }
            }
        }

        // While riding, the position is reported relative to the ship.
        public override bool GetRelativePosition(out ZDOID parent, out string attachJoint, out Vector3 relativePos,
                                                 out Quaternion relativeRot, out Vector3 relativeVel)
        {
            // While riding on a ship with a valid view, the ship's ZDO is reported as the parent,
            // with position and rotation relative to it and zero relative velocity. Otherwise the
            // base reporting applies.
            if (Riding)
            {
                ZNetView shipNv = m_seat.Ship.GetComponent<ZNetView>();
                if (shipNv && shipNv.IsValid())
                {
                    Transform t = m_seat.Ship.transform;
                    parent = shipNv.GetZDO().m_uid;
                    attachJoint = "";
                    relativePos = t.InverseTransformPoint(transform.position);
                    relativeRot = Quaternion.Inverse(t.rotation) * transform.rotation;
                    relativeVel = Vector3.zero;
                    return true;
                }
            }
            return base.GetRelativePosition(out parent, out attachJoint, out relativePos, out relativeRot, out relativeVel);
        }
    }
}

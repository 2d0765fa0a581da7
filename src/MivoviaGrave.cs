/*
 * Marks where a dead helper fell and handles bringing that helper back. SpawnFor copies the
 * helper's record from the NPC's ZDO onto a new grave and broadcasts the death. Hovering shows the
 * helper's name and the configured revive cost. Interact checks the local player's inventory, then
 * sends an RPC that only the grave's owner acts on: the owner spawns the helper, reports back, and
 * destroys the grave. The items are taken later, in OnRevived, not when the player interacts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Mivovia
{
    /// <summary>
    /// A tombstone left where a dead helper fell. Interact to pay the revive cost
    /// and resurrect them.
    /// </summary>
    public class MivoviaGrave : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Awake adds each grave here and OnDestroy removes it, so the list holds every live grave
        /// instance, even one whose network view is invalid.
        /// </summary>
        public static readonly List<MivoviaGrave> All = new List<MivoviaGrave>();

        private ZNetView m_nview;
        private TMPro.TMP_Text m_text;
        /// <summary>
        /// Set only inside RPC_Revive on the owner, so a second revive request that arrives before
        /// the destroy takes effect is ignored.
        /// </summary>
        private bool m_reviving;

        internal ZNetView NView => m_nview;

        private void Awake()
        {
            All.Add(this);
            m_nview = GetComponent<ZNetView>();
            m_text = GetComponentInChildren<TMPro.TMP_Text>(true);

            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb)
            {
                // Caps how fast physics pushes the grave out of overlapping colliders and gives
                // the solver more iterations for its contacts.
                rb.maxDepenetrationVelocity = 1f;
                rb.solverIterations = 10;
            }

            // A grave without a valid view never registers the revive RPC, so it cannot be
            // revived.
            if (!m_nview || !m_nview.IsValid())
                return;
            m_nview.Register<long>("Mivovia_Revive", RPC_Revive);
        }

        private void Start()
        {
            UpdateText();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        public void UpdateText()
        {
            if (m_text && m_nview && m_nview.IsValid())
                m_text.text = GetHelperName();
        }

        private string GetHelperName()
        {
            string name = m_nview.GetZDO().GetString(Keys.Name, "");
            // A grave with no stored name shows the localized generic helper label instead.
            return string.IsNullOrEmpty(name) ? Localization.instance.Localize("$mivovia_npc") : name;
        }

        public static void SpawnFor(MivoviaNpc npc)
        {
            HelperRecord rec = HelperRecord.FromZdo(npc.NView.GetZDO());
            Vector3 pos = npc.transform.position + Vector3.up * 0.6f;
            GameObject o = UnityEngine.Object.Instantiate(Prefabs.Grave, pos, npc.transform.rotation);
            ZDO zdo = o.GetComponent<ZNetView>().GetZDO();
            // The grave keeps the full helper record, so a revive restores that same helper.
            rec.ToZdo(zdo);
            o.GetComponent<MivoviaGrave>().UpdateText();
            Net.BroadcastDeath(rec.OwnerId, rec.Name, pos);
            Plugin.Log.LogInfo($"Helper {rec.Name} died at {pos}; grave created");
        }

        // ---- Hoverable / Interactable --------------------------------------

        public string GetHoverText()
        {
            if (!m_nview || !m_nview.IsValid())
                return "";
            string text = "$mivovia_grave " + GetHelperName();
            string cost = CostText();
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] $mivovia_revive";
            // With a cost of wood 5 and stone 2, this appends "(wood x5, stone x2)" in grey. The
            // Localize call then resolves the item-name tokens.
            if (cost.Length > 0)
                text += " <color=#c8c8c8>(" + cost + ")</color>";
            return Localization.instance.Localize(text);
        }

        public string GetHoverName() => GetHelperName();
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || m_reviving)
                return false;
            Player p = user as Player;
            // Only the local player may interact, because the cost is checked against and later
            // taken from this client's inventory.
            if (!p || p != Player.m_localPlayer)
                return false;
            if (!CanPay(p, out var missing))
            {
                p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mivovia_revive_need", missing));
                // Returns true so the interaction counts as handled, even though no revive
                // happens.
                return true;
            }

            // No items are removed here. Payment waits until the owner confirms the revive.
            m_nview.InvokeRPC("Mivovia_Revive", p.GetPlayerID());
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Runs on the grave's owner (whoever currently simulates it): resurrects
        /// the helper and removes the grave.
        /// </summary>
        private void RPC_Revive(long sender, long reviverId)
        {
            if (!m_nview.IsOwner() || m_reviving)
                return;
            m_reviving = true;

            HelperRecord rec = HelperRecord.FromZdo(m_nview.GetZDO());
            // Lift the spawn a touch off the ground.
            Vector3 pos = transform.position;
            // Searches for the floor starting one unit above the grave. If a floor is found, the
            // helper spawns 0.1 above it; otherwise it spawns at the grave's own position.
            if (ZoneSystem.instance.FindFloor(pos + Vector3.up, out float floor))
                pos.y = floor + 0.1f;

            Spawner.SpawnHelper(rec, pos, transform.rotation, reviverId, ZDOMan.GetSessionID());
            // Passes the grave's original position, which OnRevived uses to remove a map pin
            // within 4 units.
            Net.SendRevived(sender, GetHelperName(), transform.position);
            m_nview.Destroy();
        }

        /// <summary>Client side of a successful revive: pays the player's cost.</summary>
        public static void OnRevived(string name, Vector3 pos)
        {
            Player p = Player.m_localPlayer;
            if (!p)
                return;
            Pay(p);
            p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mivovia_revived", name));
            if (Minimap.instance)
                Minimap.instance.RemovePin(pos, 4f);
        }

        // ---- Cost ----------------------------------------------------------

        private static List<KeyValuePair<ItemDrop, int>> Cost()
        {
            var list = new List<KeyValuePair<ItemDrop, int>>();
            if (!ObjectDB.instance)
                return list;
            // Item names that ObjectDB does not know are skipped. An empty config therefore gives
            // no cost, an empty CostText, and a CanPay that always succeeds.
            foreach (KeyValuePair<string, int> e in Cfg.ParseItems(Cfg.ReviveCost))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(e.Key);
                if (prefab)
                    list.Add(new KeyValuePair<ItemDrop, int>(prefab.GetComponent<ItemDrop>(), e.Value));
            }
            return list;
        }

        private static string CostText()
        {
            var parts = new List<string>();
            foreach (var item in Cost())
                parts.Add(item.Key.m_itemData.m_shared.m_name + " x" + item.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(", ", parts);
        }

        private static bool CanPay(Player p, out string missing)
        {
            var lacking = new List<string>();
            foreach (var item in Cost())
            {
                // Counts by the shared item name, so every stack of that item in the inventory
                // counts.
                int have = p.GetInventory().CountItems(item.Key.m_itemData.m_shared.m_name);
                if (have < item.Value)
                    lacking.Add(item.Key.m_itemData.m_shared.m_name + " x" + (item.Value - have)
                        .ToString(CultureInfo.InvariantCulture));
            }
            missing = Localization.instance.Localize(string.Join(", ", lacking));
            return lacking.Count == 0;
        }

        private static void Pay(Player p)
        {
            // The cost is read from config again at payment time, so a config change between
            // interaction and confirmation changes what is taken.
            foreach (var item in Cost())
                p.GetInventory().RemoveItem(item.Key.m_itemData.m_shared.m_name, item.Value);
        }
    }
}

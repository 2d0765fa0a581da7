/*
 * Harmony patches that fit the helper NPCs into the game's own classes. They register the mod's
 * prefabs when the scene and item database wake, turn use of the horn item into a network request,
 * and block game input while mod menus are open. They also throttle reloads of a helper's bag, aim
 * helpers' projectiles and carry following helpers through portals. Portal travel is split over
 * two patches that share s_portalFollowers: TeleportTo records nearby followers, and
 * UpdateTeleport moves them once the local player's teleport has finished. The resource-damage
 * patches all pass into NotifyHit so the attacking helper's AI learns its hit landed.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static ItemDrop.ItemData;

namespace Mivovia;

internal static class Patches
{
    /// <summary>
    /// Handles to private game fields, resolved once at class load; s_currentContainer is read by
    /// reflection in HelperBagOpen, and the three Attack field refs are used by the projectile-aim
    /// patch.
    /// </summary>
    private static readonly FieldInfo s_currentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly AccessTools.FieldRef<Attack, Humanoid> s_attackCharacter =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_attackAmmo =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");
    private static readonly AccessTools.FieldRef<Attack, float> s_attackDraw =
        AccessTools.FieldRefAccess<Attack, float>("m_attackDrawPercentage");
    /// <summary>
    /// Filled by Player_TeleportTo and drained by Player_UpdateTeleport; both clear it, so a list
    /// from one trip never carries into the next.
    /// </summary>
    private static readonly List<ZDOID> s_portalFollowers = new();

    /// <summary>
    /// Hash of a container's stored item bytes, used by Container_Load to tell whether a helper's
    /// bag changed; a null array gives 0.
    /// </summary>
    private static int Hash(byte[] data)
    {
        if (data == null) return 0;

        unchecked
        {
            // FNV-1a over each byte, in unchecked arithmetic so the multiply wraps instead of
            // throwing on overflow.
            int hash = (int)2166136261;
            foreach (byte b in data) hash = (hash ^ b) * 16777619;

            // Mixing in the length separates arrays whose byte hash alone would match.
            return hash ^ data.Length;
        }
    }

    /// <summary>
    /// True only when the inventory screen is shown and its current container's root network view
    /// carries a MivoviaNpc, meaning a helper's bag is open.
    /// </summary>
    private static bool HelperBagOpen()
    {
        if (!InventoryGui.instance || !InventoryGui.IsVisible()) return false;

        Container container = s_currentContainer.GetValue(InventoryGui.instance) as Container;
        return container && container.m_rootObjectOverride &&
               container.m_rootObjectOverride.GetComponent<MivoviaNpc>();
    }

    private static bool IsHelper(Character character)
    {
        return character is MivoviaNpc;
    }

    /// <summary>
    /// Tells the attacking helper's AI that a resource hit landed; hits from anyone else, or from a
    /// helper without an AI, are ignored.
    /// </summary>
    private static void NotifyHit(HitData hit)
    {
        if (hit == null) return;

        if (hit.GetAttacker() is MivoviaNpc helper && helper.m_ai) helper.m_ai.OnResourceHit();
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class ZNetScene_Awake
    {
        /// <summary>
        /// Runs on every ZNetScene wake; RegisterInScene builds only prefabs not yet made and
        /// re-adds all of them to the new scene.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            Prefabs.RegisterInScene(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class ObjectDB_Awake
    {
        private static void Postfix(ObjectDB __instance)
        {
            Prefabs.RegisterInObjectDB(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class ObjectDB_CopyOtherDB
    {
        // The non-host client's ObjectDB is copied from the server's with its own item and
        // recipe collections.
        private static void Postfix(ObjectDB __instance)
        {
            Prefabs.RegisterInObjectDB(__instance);
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static class Game_Start
    {
        private static void Postfix()
        {
            // Network handlers are registered once the game has started.
            Net.Register();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    private static class Humanoid_UseItem
    {
        /// <summary>
        /// Items other than the horn run the game's UseItem as usual; for the horn the original is
        /// always skipped, and only the local player sends a request, so another humanoid using one
        /// does nothing.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared.m_name != Prefabs.HornToken) return true;
            if (__instance != Player.m_localPlayer) return false;

            Net.RequestHorn();

            return false;
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
    private static class StoreGui_IsVisible
    {
        // StoreGui is the cheapest game-native "block everything while a mod UI is open" hook.
        private static void Postfix(ref bool __result)
        {
            // ORing keeps the game's own true result and adds the mod's menus and input guard as
            // extra reasons to block input.
            __result |= CommandMenu.IsOpen || CommandWheel.IsOpen || InputGuard.Active;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    private static class ZInput_GetMouseScrollWheel
    {
        private static void Postfix(ref float __result)
        {
            // A zero scroll passes straight through; otherwise CommandWheel.EatScroll decides
            // whether the wheel swallows it.
            if (__result == 0f) return;
            if (CommandWheel.EatScroll()) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    private static class Container_Load
    {
        // The helper's bag is only reloaded on a non-owner when its stored items actually change,
        // which a hash of the stored bytes tells.
        private static bool Prefix(Container __instance, ref bool __result)
        {
            // Containers not rooted at a helper's network view load through the game's normal
            // path.
            ZNetView view = __instance.m_rootObjectOverride;
            if (!view) return true;

            MivoviaNpc helper = view.GetComponent<MivoviaNpc>();
            if (!helper) return true;

            // With no valid view there is nothing to read, so the load is skipped and reported as
            // false.
            if (!view.IsValid())
            {
                __result = false;
                return false;
            }

            // The force flag bypasses every check below and always lets the game load.
            if (MivoviaNpc.s_forceBagLoad) return true;

            // The owner never reloads its helper's bag here; only non-owners read it back.
            if (view.IsOwner())
            {
                __result = false;
                return false;
            }

            // Same bytes give the same hash, so a second call with unchanged items is skipped; the
            // stored hash is updated only when a load goes ahead.
            int hash = Hash(view.GetZDO().GetByteArray(ZDOVars.s_items));
            if (hash == helper.m_lastBagHash)
            {
                __result = false;
                return false;
            }

            helper.m_lastBagHash = hash;

            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    private static class Inventory_Changed
    {
        // While a helper's bag is open, items the player does not actually have equipped
        // lose their equipped flag.
        private static void Postfix(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            // Only the local player's own inventory is touched, and only while a helper's bag is
            // open.
            if (!player || __instance != player.GetInventory() || !HelperBagOpen()) return;

            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
            {
                if (item.m_equipped && !player.IsItemEquiped(item)) item.m_equipped = false;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.TopFirst))]
    private static class Inventory_TopFirst
    {
        // Let item transfer treat our bag like one of the player's own.
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            // Only turns false into true, and only for inventories listed in MivoviaNpc.Bags.
            if (!__result && MivoviaNpc.Bags.Contains(__instance)) __result = true;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class Character_RPC_Damage
    {
        // The owner applies the helper's body armor to incoming hits.
        private static void Prefix(Character __instance, HitData hit)
        {
            if (__instance is not MivoviaNpc helper) return;
            // Armor is applied to the hit before the original method runs, and only on the machine
            // that owns the helper.
            if (!helper.NView.IsValid() || !helper.NView.IsOwner()) return;

            hit.ApplyArmor(helper.GetBodyArmor());
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    private static class WearNTear_Damage
    {
        private static bool Prefix(HitData hit)
        {
            // Skips damage to building pieces when a helper is the attacker; with any other or no
            // attacker the original runs.
            return !IsHelper(hit.GetAttacker());
        }
    }

    [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
    private static class Attack_SpawnOnHitTerrain
    {
        private static bool Prefix(Character character, ref GameObject __result)
        {
            // A helper's attack spawns nothing on terrain; the method reports null instead.
            if (!IsHelper(character)) return true;

            __result = null;

            return false;
        }
    }

    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
    private static class TreeBase_Damage
    {
        /// <summary>
        /// Postfixes, so NotifyHit runs after the game has handled the damage; there is one each
        /// for trees, logs, two rock types and destructibles.
        /// </summary>
        private static void Postfix(HitData hit) { NotifyHit(hit); }
    }

    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
    private static class TreeLog_Damage
    {
        private static void Postfix(HitData hit) { NotifyHit(hit); }
    }

    [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
    private static class MineRock_Damage
    {
        private static void Postfix(HitData hit) { NotifyHit(hit); }
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    private static class MineRock5_Damage
    {
        private static void Postfix(HitData hit) { NotifyHit(hit); }
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    private static class Destructible_Damage
    {
        private static void Postfix(HitData hit) { NotifyHit(hit); }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
    private static class Attack_GetProjectileSpawnPoint
    {
        // Point a helper's projectiles at its AI's shot target, allowing for projectile speed
        // and gravity, instead of rewriting the launch.
        private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            // Only a helper with an AI and a shot target changes the aim; everyone else keeps the
            // game's direction.
            if (s_attackCharacter(__instance) is not MivoviaNpc helper || !helper.m_ai) return;

            Character target = helper.m_ai.ShotTarget;
            if (!target) return;

            ItemDrop.ItemData ammo = s_attackAmmo(__instance);
            // The ammo's attack is used only if the ammo has its own projectile, which then
            // replaces the weapon's for speed, curve and gravity.
            Attack ammoAttack = ammo != null && ammo.m_shared.m_attack.m_attackProjectile
                ? ammo.m_shared.m_attack
                : null;
            GameObject projectile = ammoAttack != null
                ? ammoAttack.m_attackProjectile
                : __instance.m_attackProjectile;
            // Speeds add up, for example a weapon velocity of 50 plus ammo velocity of 10 gives
            // 60.
            float speed = __instance.m_projectileVel + (ammoAttack?.m_projectileVel ?? 0f);
            if (__instance.m_bowDraw)
            {
                float min = __instance.m_projectileVelMin + (ammoAttack?.m_projectileVelMin ?? 0f);
                AnimationCurve curve = ammoAttack != null ? ammoAttack.m_drawVelocityCurve : __instance.m_drawVelocityCurve;
                // With a bow draw, speed runs from the minimum to full by the curve at the draw
                // percentage; a minimum of 2, full 60 and curve value 0.5 give 31.
                speed = Mathf.Lerp(min, speed, curve.Evaluate(s_attackDraw(__instance)));
            }

            Projectile missile = projectile ? projectile.GetComponent<Projectile>() : null;
            // A projectile without a Projectile component is treated as having no gravity.
            float gravity = missile ? missile.m_gravity : 0f;

            // Speed is held to at least 1 so the ballistic solver never gets zero or negative
            // speed.
            aimDir = Ballistics.Aim(spawnPoint, target, Mathf.Max(speed, 1f), gravity);
            // The weapon's launch angle is reapplied as a rotation about the horizontal axis
            // across the aim direction.
            if (__instance.m_launchAngle != 0f)
            {
                aimDir = Quaternion.AngleAxis(-__instance.m_launchAngle, Vector3.Cross(Vector3.up, aimDir)) *
                         aimDir;
            }
        }
    }

    [HarmonyPatch(typeof(WeaponLoadState), nameof(WeaponLoadState.Update))]
    private static class WeaponLoadState_Update
    {
        // A helper's weapon shows its loaded or unloaded model by the helper's own state.
        private static void Postfix(WeaponLoadState __instance)
        {
            // Both models are needed to swap between them.
            if (!__instance.m_loaded || !__instance.m_unloaded) return;

            MivoviaNpc helper = __instance.GetComponentInParent<MivoviaNpc>();
            if (!helper) return;

            bool loaded = helper.IsWeaponLoaded();
            // SetActive is called only when the state differs, so a steady state costs nothing
            // each frame.
            if (__instance.m_loaded.activeSelf != loaded) __instance.m_loaded.SetActive(loaded);

            // The unloaded model is always the opposite of the loaded one.
            if (__instance.m_unloaded.activeSelf == loaded) __instance.m_unloaded.SetActive(!loaded);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    private static class Player_TeleportTo
    {
        // Followers close to the player go through the portal too; those this client does not
        // own are moved over the network.
        private static void Postfix(Player __instance, bool __result)
        {
            // Only a successful teleport of the local player gathers followers.
            if (!__result || __instance != Player.m_localPlayer) return;

            s_portalFollowers.Clear();
            long playerId = __instance.GetPlayerID();

            foreach (MivoviaNpc helper in MivoviaNpc.All)
            {
                // A helper goes along only if it is valid and alive, in Follow mode following this
                // player, and within 40 units.
                if (!helper || !helper.NView.IsValid() || helper.IsDead()) continue;
                if (helper.GetMode() != Mode.Follow || helper.GetFollowId() != playerId) continue;
                if ((helper.transform.position - __instance.transform.position).magnitude > 40f) continue;

                s_portalFollowers.Add(helper.GetZDOID());
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    private static class Player_UpdateTeleport
    {
        private static void Postfix(Player __instance)
        {
            if (s_portalFollowers.Count == 0) return;
            // Waits until the local player has finished teleporting, so the arrival point is the
            // player's final position.
            if (__instance != Player.m_localPlayer || __instance.IsTeleporting()) return;

            Vector3 point = __instance.transform.position;
            List<ZDOID> remote = new();

            foreach (ZDOID id in s_portalFollowers)
            {
                GameObject go = ZNetScene.instance.FindInstance(id);
                MivoviaNpc helper = go ? go.GetComponent<MivoviaNpc>() : null;

                // Owned helpers are moved here, placed near the player on the side opposite its
                // facing.
                if (helper && helper.NView.IsOwner())
                {
                    helper.TeleportNear(point, -__instance.transform.forward);
                }
                else
                {
                    // Helpers not found in the scene or owned by another client are sent over the
                    // network instead.
                    remote.Add(id);
                }
            }

            // Cleared after one pass, so followers are moved once per trip.
            s_portalFollowers.Clear();
            if (remote.Count > 0) Net.SendTeleport(remote, point);
        }
    }

    [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
    private static class Chair_Interact
    {
        private static void Prefix(Chair __instance, Humanoid human, bool hold)
        {
            // Only a player's tap on a chair with an attach point is handled; holding does nothing
            // here.
            if (hold || human is not Player || !__instance.m_attachPoint) return;

            Vector3 seat = __instance.m_attachPoint.position;
            foreach (MivoviaNpc helper in MivoviaNpc.All)
            {
                if (!helper || !helper.NView.IsValid() || helper.IsDead()) continue;
                // Any helper within 0.35 units of the seat is asked to give it up before the game
                // seats the player.
                if (Vector3.Distance(helper.transform.position, seat) >= 0.35f) continue;

                helper.SendGiveSeat();
            }
        }
    }
}

/*
 * Lets crew members find, load, aim and fire ship cannons by calling, through reflection, cannon
 * types that another mod adds, and turns itself off when those types or their members are not
 * found. The first read of Available runs Init once and binds the members. Of then builds each
 * ship's gun list, with a standing seat behind each gun, and caches it. A shot is meant to go
 * FindLoad, then Aim, then Fire: Aim takes the Load's speed, gravity and barrel pitch, and Fire
 * sends its profile index. The gun cache, the projectile gravity cache and the deck layer mask are
 * static and shared by every caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Mivovia;

/// <summary>
/// Ship cannons left to Mivovias.
///
/// Artisan Mastery already knows everything a gun crew needs: where the
/// muzzle is, which directions are legal, which ammo fits and how a ball
/// flies. Its interacts are found as components that carry a CannonFireRoot,
/// so Mivovia.Cannons drives them reflectively and degrades to nothing when
/// the mod is missing or not the shape it expects.
///
/// Mivovias man the cannons of their own crewed ships, standing on the deck
/// behind the gun. Ammo comes out of the mivovia's own pack.
/// </summary>
internal static class Cannons
{
    /// <summary>
    /// One cannon found on a ship. Its Post seat points back to this Gun, and NextShot is the
    /// Time.time before which Fire refuses to shoot.
    /// </summary>
    internal class Gun
    {
        public Ship Ship;
        public Component Interact;
        public Component Root;
        public string Name;
        public Transform Tr;
        public Transform Muzzle;
        public Ships.Seat Post;
        public float NextShot;

        /// <summary>
        /// Uses Unity's object truth test, so this is false once the gun, its muzzle or its root is
        /// destroyed, or while the gun's object is inactive.
        /// </summary>
        public bool Active =>
            Tr && Muzzle && Root && Tr.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Ammo chosen for one gun. Profile is the index into that gun's AmmoProfiles list and is
    /// handed straight to RequestFire.
    /// </summary>
    internal struct Load
    {
        public ItemDrop.ItemData Item;
        public int Profile;
        public float Speed;
        public float Pitch;
        public float Gravity;
    }

    /// <summary>
    /// Set at the very start of Init, so Init runs only once even when it fails, and a failure
    /// leaves Available false for the rest of the session.
    /// </summary>
    private static bool s_init;
    private static Type s_interactType;
    private static FieldInfo s_interactRoot;
    private static FieldInfo s_interactName;
    private static MethodInfo s_findMuzzle;
    private static MethodInfo s_direction;
    private static MethodInfo s_limits;
    private static MethodInfo s_requestFire;
    private static MethodInfo s_ensureAmmo;
    private static FieldInfo s_profiles;
    private static FieldInfo s_cooldown;
    private static FieldInfo s_profAmmo;
    private static FieldInfo s_profProjectile;
    private static FieldInfo s_profSpeed;
    private static FieldInfo s_profPitch;
    private static PropertyInfo s_aimActive;

    /// <summary>
    /// One list per ship, built once and never rebuilt. Entries for destroyed ships go only when
    /// Prune runs.
    /// </summary>
    private static readonly Dictionary<Ship, List<Gun>> s_guns = new();
    /// <summary>
    /// Projectile gravity by prefab name. A result of 0 is cached too.
    /// </summary>
    private static readonly Dictionary<string, float> s_gravity = new();
    private static int s_deckMask;

    /// Best shot first.
    private static readonly string[] AmmoOrder =
    {
        "CannonballBlackmetal_DO",
        "CannonballIron_DO",
        "CannonballGrausten_DO",
        "CannonballStone_DO",
        "CannonballBomb_DO",
    };

    /// <summary>
    /// Shared list handed out when cannons are unavailable, so callers must not add to it.
    /// </summary>
    private static readonly List<Gun> Empty = new();

    internal static bool Available
    {
        get
        {
            if (!s_init)
            {
                Init();
            }
            return s_interactType != null;
        }
    }

    /// <summary>
    /// Binds each required member or gives up. s_interactType is assigned last and is the only flag
    /// Available checks, so a partial bind still leaves cannons unavailable.
    /// </summary>
    private static void Init()
    {
        s_init = true;
        try
        {
            var interactType = AccessTools.TypeByName("Artisan_Mastery.CannonFireInteract");
            var rootType = AccessTools.TypeByName("Artisan_Mastery.CannonFireRoot");
            var profileType = AccessTools.TypeByName("Artisan_Mastery.AmmoProfile");
            var aimType = AccessTools.TypeByName("Artisan_Mastery.CannonAimController");
            if (interactType == null || rootType == null || profileType == null)
            {
                return;
            }
            s_interactRoot = AccessTools.Field(interactType, "Root");
            s_interactName = AccessTools.Field(interactType, "CannonName");
            s_findMuzzle = AccessTools.Method(rootType, "FindMuzzle", new[] { typeof(Transform) });
            s_direction = AccessTools.Method(
                rootType,
                "ComputeWorldDirection",
                new[] { typeof(Transform), typeof(string), typeof(float), typeof(float) });
            s_limits = AccessTools.Method(rootType, "GetAimLimits");
            s_requestFire = AccessTools.Method(
                rootType,
                "RequestFire",
                new[] { typeof(string), typeof(int), typeof(long), typeof(float), typeof(float) });
            s_ensureAmmo = AccessTools.Method(rootType, "EnsureDefaultAmmoProfiles");
            s_profiles = AccessTools.Field(rootType, "AmmoProfiles");
            s_cooldown = AccessTools.Field(rootType, "CooldownSeconds");
            s_profAmmo = AccessTools.Field(profileType, "AmmoItemPrefabName");
            s_profProjectile = AccessTools.Field(profileType, "ProjectilePrefabName");
            s_profSpeed = AccessTools.Field(profileType, "Speed");
            s_profPitch = AccessTools.Field(profileType, "PitchDegrees");
            s_aimActive = aimType != null ? AccessTools.Property(aimType, "ActiveInteract") : null;
            // The ammo setup method, the cooldown field and the aim property are left out of this
            // check on purpose: every place that uses them first checks for null.
            if (s_interactRoot == null
                || s_interactName == null
                || s_findMuzzle == null
                || s_direction == null
                || s_limits == null
                || s_requestFire == null
                || s_profiles == null
                || s_profAmmo == null
                || s_profProjectile == null
                || s_profSpeed == null
                || s_profPitch == null)
            {
                Plugin.Log.LogWarning(
                    "Artisan Mastery cannons found, but not the way Mivovia knows them: mivovias will not man them");
                return;
            }
            s_interactType = interactType;
            Plugin.Log.LogInfo("Artisan Mastery found: mivovias man ship cannons");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Artisan Mastery cannons: " + e.Message);
            s_interactType = null;
        }
    }

    /// <summary>
    /// Searches inactive children too, so guns on disabled parts are found. An interact is skipped
    /// when it has no root, no name or no muzzle. An exception skips only that one gun. An empty
    /// list is cached as well, so a ship without guns is not searched again.
    /// </summary>
    internal static List<Gun> Of(Ship ship)
    {
        if (!Available || !ship)
        {
            return Empty;
        }
        if (s_guns.TryGetValue(ship, out var cached))
        {
            return cached;
        }
        // Dead ships are removed only when a new ship is about to be added and more than 16 are
        // already cached.
        if (s_guns.Count > 16)
        {
            Prune();
        }
        var guns = new List<Gun>();
        var body = ship.GetComponent<Rigidbody>();
        foreach (Component component in ship.GetComponentsInChildren(s_interactType, true))
        {
            try
            {
                var g = new Gun
                {
                    Ship = ship,
                    Interact = component,
                    Root = s_interactRoot.GetValue(component) as Component,
                    Name = s_interactName.GetValue(component) as string,
                    Tr = component.transform,
                };
                if (!g.Root || string.IsNullOrEmpty(g.Name))
                {
                    continue;
                }
                g.Muzzle = s_findMuzzle.Invoke(g.Root, new object[] { g.Tr }) as Transform;
                if (!g.Muzzle)
                {
                    continue;
                }
                // The post is found in world space and stored in the ship's local space, so it
                // moves with the ship.
                Vector3 post = PostFor(g);
                g.Post = new Ships.Seat
                {
                    Ship = ship,
                    Point = Ships.LocalPoint(ship, ship.transform.InverseTransformPoint(post), "mivovia_gunpost"),
                    Body = body,
                    Stand = true,
                    Gun = g,
                };
                guns.Add(g);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Cannon skipped: " + e.Message);
            }
        }
        s_guns[ship] = guns;
        if (guns.Count > 0)
        {
            Plugin.Log.LogInfo($"{Utils.GetPrefabName(ship.gameObject)}: {guns.Count} cannons for mivovia gunners");
        }
        return guns;
    }

    private static void Prune()
    {
        var stale = new List<Ship>();
        foreach (var ship in s_guns.Keys)
        {
            if (!ship)
            {
                stale.Add(ship);
            }
        }
        foreach (var ship in stale)
        {
            s_guns.Remove(ship);
        }
    }

    /// The standing spot: astern of the gun, on whatever deck of the same ship
    /// a ground cast finds there, with a fixed offset only as a last resort.
    private static Vector3 PostFor(Gun g)
    {
        if (s_deckMask == 0)
        {
            s_deckMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
        }
        Vector3 facing = Direction(g, 0f, 0f);
        facing.y = 0f;
        facing = facing.sqrMagnitude > 0.01f ? facing.normalized : g.Ship.transform.right;
        float gunHeight = g.Tr.position.y;
        foreach (float behind in new[] { 1.3f, 1.0f, 1.6f })
        {
            var hits = Physics.RaycastAll(g.Tr.position - facing * behind + Vector3.up * 1.2f, Vector3.down, 3f, s_deckMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.GetComponentInParent<Ship>() != g.Ship)
                {
                    continue;
                }
                if (hit.normal.y < 0.8f || hit.point.y > g.Tr.position.y + 0.6f)
                {
                    continue;
                }
                return hit.point + Vector3.up * 0.05f;
            }
        }
        // With no deck found, the post is 1.3 m astern at the gun's own height.
        Vector3 fallback = g.Tr.position - facing * 1.3f;
        fallback.y = gunHeight;
        return fallback;
    }

    /// <summary>
    /// Pitch and yaw of zero give the gun's resting direction in world space.
    /// </summary>
    private static Vector3 Direction(Gun g, float pitch, float yaw)
    {
        return (Vector3)s_direction.Invoke(g.Root, new object[] { g.Tr, g.Name, pitch, yaw });
    }

    /// The best ammo in the bag that this gun's profiles actually use.
    internal static bool FindLoad(Gun g, Inventory bag, out Load load)
    {
        load = default;
        if (bag == null || !g.Root)
        {
            return false;
        }
        // Runs on every call, when the method exists, before the profiles are read.
        s_ensureAmmo?.Invoke(g.Root, null);
        var profiles = s_profiles.GetValue(g.Root) as IList;
        if (profiles == null)
        {
            return false;
        }
        foreach (string ammo in AmmoOrder)
        {
            for (int i = 0; i < profiles.Count; i++)
            {
                var profile = profiles[i];
                if (profile == null || (string)s_profAmmo.GetValue(profile) != ammo)
                {
                    continue;
                }
                ItemDrop.ItemData item = ItemByPrefab(bag, ammo);
                if (item == null)
                {
                    break;
                }
                load = new Load
                {
                    Item = item,
                    Profile = i,
                    Speed = Mathf.Max(0.1f, (float)s_profSpeed.GetValue(profile)),
                    Pitch = (float)s_profPitch.GetValue(profile),
                    Gravity = GravityOf((string)s_profProjectile.GetValue(profile)),
                };
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks the bag against the whole list, not against any gun's profiles, so true does not mean
    /// FindLoad will find a load.
    /// </summary>
    internal static bool HasAmmo(Inventory bag)
    {
        if (bag == null)
        {
            return false;
        }
        foreach (string ammo in AmmoOrder)
        {
            if (ItemByPrefab(bag, ammo) != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first stack whose drop prefab has this name. The stack size is not checked.
    /// </summary>
    private static ItemDrop.ItemData ItemByPrefab(Inventory bag, string prefab)
    {
        foreach (ItemDrop.ItemData item in bag.GetAllItems())
        {
            if (item.m_dropPrefab && item.m_dropPrefab.name == prefab)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// An empty name, a missing scene or prefab, or a prefab with no Projectile all give 0.
    /// </summary>
    private static float GravityOf(string projectile)
    {
        if (string.IsNullOrEmpty(projectile))
        {
            return 0f;
        }
        if (s_gravity.TryGetValue(projectile, out float g))
        {
            return g;
        }
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(projectile) : null;
        var projectileComponent = prefab ? prefab.GetComponentInChildren<Projectile>(true) : null;
        g = projectileComponent ? projectileComponent.m_gravity : 0f;
        s_gravity[projectile] = g;
        return g;
    }

    /// Ballistic answer for one shot, or false if the gun's own limits refuse
    /// it: yaw and pitch are taken relative to the gun's resting direction,
    /// less the load's barrel pitch. Either the hit is honest or it's not tried.
    internal static bool Aim(Gun g, Character target, Load load, out float yaw, out float pitch)
    {
        yaw = pitch = 0f;
        if (!g.Active || !target)
        {
            return false;
        }
        Vector3 aim = Ballistics.Aim(g.Muzzle.position, target, load.Speed, load.Gravity);
        Vector3 rest = Direction(g, 0f, 0f);
        var flatAim = new Vector3(aim.x, 0f, aim.z);
        var flatRest = new Vector3(rest.x, 0f, rest.z);
        // An aim or rest direction that is straight up or down has no heading, so no yaw can be
        // measured.
        if (flatAim.sqrMagnitude < 0.0001f || flatRest.sqrMagnitude < 0.0001f)
        {
            return false;
        }
        // Measured around world up: with the resting direction along +z and the aim along +x, yaw is +90.
        yaw = Vector3.SignedAngle(flatRest, flatAim, Vector3.up);
        float wanted = Mathf.Asin(Mathf.Clamp(aim.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        float restPitch = Mathf.Asin(Mathf.Clamp(rest.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        pitch = wanted - restPitch - load.Pitch;
        // GetAimLimits fills its outputs through this array, so the limits are read back from
        // slots 1 to 4 after the call.
        var args = new object[] { g.Name, 0f, 0f, 0f, 0f };
        s_limits.Invoke(g.Root, args);
        float yawMin = (float)args[1], yawMax = (float)args[2];
        float pitchMin = (float)args[3], pitchMax = (float)args[4];
        return yaw >= yawMin && yaw <= yawMax && pitch >= pitchMin && pitch <= pitchMax;
    }

    /// One shot. This plays the gun's cooldown clock on its own side instead
    /// of firing what the gun would refuse.
    internal static bool Fire(Gun g, Load load, float yaw, float pitch)
    {
        if (!g.Active || Time.time < g.NextShot)
        {
            return false;
        }
        float cooldown = s_cooldown != null ? (float)s_cooldown.GetValue(g.Root) : 3f;
        g.NextShot = Time.time + Mathf.Max(0.5f, cooldown) + 0.1f;
        s_requestFire.Invoke(g.Root, new object[] { g.Name, load.Profile, 0L, yaw, pitch });
        return true;
    }

    /// <summary>
    /// Uses the same 3 s default as Fire, but without Fire's 0.5 s floor or its extra 0.1 s.
    /// </summary>
    internal static float Cooldown(Gun g)
    {
        return s_cooldown != null && g.Root ? (float)s_cooldown.GetValue(g.Root) : 3f;
    }

    /// Is a player at this gun: aiming it, or standing right next to it.
    internal static bool PlayerAt(Gun g)
    {
        if (s_aimActive != null && (UnityEngine.Object)s_aimActive.GetValue(null) == g.Interact)
        {
            return true;
        }
        Vector3 at = g.Tr.position;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player && Vector3.Distance(player.transform.position, at) < 1.5f)
            {
                return true;
            }
        }
        return false;
    }
}

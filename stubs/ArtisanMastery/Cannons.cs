// Stand-in for the cannon mod's types that the helpers drive by name: cannon roots, their guns, ammo profiles and the aim controller.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery;

[Serializable]
public class AmmoProfile
{
    public string AmmoItemPrefabName;
    public string ProjectilePrefabName;
    public float Speed;
    public float PitchDegrees;
}

// One gun's traverse, in degrees from its resting direction.
[Serializable]
public class AimLimits
{
    public string CannonName;
    public float YawMin;
    public float YawMax;
    public float PitchMin;
    public float PitchMax;
}

// Holds the guns of one ship: their limits, the ammo they take and their reload clocks.
public class CannonFireRoot : MonoBehaviour
{
    public List<AmmoProfile> AmmoProfiles = new List<AmmoProfile>();
    public List<AimLimits> Limits = new List<AimLimits>();
    public float CooldownSeconds = 4f;

    // Made in Awake so copies of a ship never share reload clocks with the prefab or each other.
    private Dictionary<string, float> m_nextFire;

    private void Awake()
    {
        m_nextFire = new Dictionary<string, float>();
    }

    public Transform FindMuzzle(Transform cannon)
    {
        foreach (Transform child in cannon.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == "muzzle")
            {
                return child;
            }
        }

        // A gun without a muzzle fires from its own origin.
        return cannon;
    }

    // Pitch turns about the muzzle's own right axis (up is positive), then yaw about world up, so
    // a yaw of +90 turns a gun pointing along +z to +x.
    public Vector3 ComputeWorldDirection(Transform cannon, string cannonName, float pitch, float yaw)
    {
        Transform muzzle = FindMuzzle(cannon);
        Vector3 raised = Quaternion.AngleAxis(-pitch, muzzle.right) * muzzle.forward;
        return (Quaternion.AngleAxis(yaw, Vector3.up) * raised).normalized;
    }

    public void GetAimLimits(string cannonName, out float yawMin, out float yawMax, out float pitchMin, out float pitchMax)
    {
        yawMin = yawMax = pitchMin = pitchMax = 0f;
        foreach (AimLimits limits in Limits)
        {
            if (limits.CannonName == cannonName)
            {
                yawMin = limits.YawMin;
                yawMax = limits.YawMax;
                pitchMin = limits.PitchMin;
                pitchMax = limits.PitchMax;
                return;
            }
        }
    }

    // Fires one ball unless the gun is still reloading; aim outside the gun's limits is held at the limit.
    public bool RequestFire(string cannonName, int profileIndex, long shooter, float yaw, float pitch)
    {
        EnsureDefaultAmmoProfiles();
        CannonFireInteract cannon = Cannon(cannonName);
        if (!cannon || profileIndex < 0 || profileIndex >= AmmoProfiles.Count || AmmoProfiles[profileIndex] == null)
        {
            return false;
        }

        if (m_nextFire.TryGetValue(cannonName, out float next) && Time.time < next)
        {
            return false;
        }

        AmmoProfile profile = AmmoProfiles[profileIndex];
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(profile.ProjectilePrefabName) : null;
        if (!prefab)
        {
            return false;
        }

        GetAimLimits(cannonName, out float yawMin, out float yawMax, out float pitchMin, out float pitchMax);
        yaw = Mathf.Clamp(yaw, yawMin, yawMax);
        pitch = Mathf.Clamp(pitch, pitchMin, pitchMax);
        m_nextFire[cannonName] = Time.time + CooldownSeconds;

        Transform muzzle = FindMuzzle(cannon.transform);
        Vector3 direction = ComputeWorldDirection(cannon.transform, cannonName, pitch + profile.PitchDegrees, yaw);
        GameObject ball = UnityEngine.Object.Instantiate(prefab, muzzle.position, Quaternion.LookRotation(direction));
        // The ball hits as hard as the ammo item says.
        GameObject ammo = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(profile.AmmoItemPrefabName) : null;
        ItemDrop item = ammo ? ammo.GetComponent<ItemDrop>() : null;
        var hit = new HitData { m_damage = item ? item.m_itemData.GetDamage() : default };
        Projectile projectile = ball.GetComponent<Projectile>();
        if (projectile)
        {
            projectile.Setup(null, direction * profile.Speed, hit);
        }

        return true;
    }

    // Guns take every cannonball, heavier shot flying faster and flatter; the bomb is lobbed.
    public void EnsureDefaultAmmoProfiles()
    {
        if (AmmoProfiles != null && AmmoProfiles.Count > 0)
        {
            return;
        }

        // A new list, never the (possibly shared) one a copy came with.
        AmmoProfiles = new List<AmmoProfile>
        {
            Profile("CannonballBlackmetal", 70f, 0f),
            Profile("CannonballIron", 60f, 0f),
            Profile("CannonballGrausten", 55f, 0f),
            Profile("CannonballStone", 50f, 1f),
            Profile("CannonballBomb", 35f, 5f),
        };
    }

    // Ammo item "<name>_DO" fires the game's one cannonball projectile; the item sets how hard it hits.
    private static AmmoProfile Profile(string name, float speed, float pitch) => new AmmoProfile
    {
        AmmoItemPrefabName = name + "_DO",
        ProjectilePrefabName = "Cannonball_projectile",
        Speed = speed,
        PitchDegrees = pitch,
    };

    private CannonFireInteract Cannon(string cannonName)
    {
        foreach (CannonFireInteract cannon in GetComponentsInChildren<CannonFireInteract>(true))
        {
            if (cannon.CannonName == cannonName && cannon.Root == this)
            {
                return cannon;
            }
        }

        return null;
    }
}

// The part of a gun a player uses: using it takes the gun (it becomes the aim controller's
// active one), using it again or walking away lets go.
public class CannonFireInteract : MonoBehaviour, Interactable
{
    public CannonFireRoot Root;
    public string CannonName;

    private Humanoid m_user;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }

        bool taking = CannonAimController.ActiveInteract != this;
        CannonAimController.ActiveInteract = taking ? this : null;
        m_user = taking ? user : null;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void Update()
    {
        if (CannonAimController.ActiveInteract == this
            && (!m_user || Vector3.Distance(m_user.transform.position, transform.position) > 3f))
        {
            CannonAimController.ActiveInteract = null;
            m_user = null;
        }
    }
}

public static class CannonAimController
{
    // The gun a player is aiming right now, or null.
    public static CannonFireInteract ActiveInteract { get; internal set; }
}

// Stand-in for the cannon mod's plug-in: arms every ship prefab with a gun on each side once the scene's prefabs exist.
using BepInEx;
using UnityEngine;

namespace Artisan_Mastery;

[BepInPlugin(Guid, "Artisan Mastery", "1.0.0")]
public class ArtisanPlugin : BaseUnityPlugin
{
    public const string Guid = "artisan.mastery.cannons";

    private ZNetScene m_armed;

    private void Update()
    {
        // Once per scene: later ship copies then come with their guns.
        ZNetScene scene = ZNetScene.instance;
        if (!scene || scene == m_armed)
        {
            return;
        }

        m_armed = scene;
        foreach (GameObject prefab in scene.m_prefabs)
        {
            Ship ship = prefab ? prefab.GetComponent<Ship>() : null;
            if (ship && !prefab.GetComponentInChildren<CannonFireRoot>(true))
            {
                Arm(ship);
            }
        }
    }

    // Two guns amidships, one pointing out of each side, a little above the middle of the float box.
    public static void Arm(Ship ship)
    {
        Transform shipT = ship.transform;
        BoxCollider box = ship.m_floatCollider;
        Vector3 center = box ? box.center : Vector3.zero;
        float halfWidth = box ? box.size.x * 0.5f - 0.5f : 1.2f;

        CannonFireRoot root = Child(shipT, "artisan_cannons", Vector3.zero, Quaternion.identity).AddComponent<CannonFireRoot>();
        foreach (float side in new[] { -1f, 1f })
        {
            Vector3 at = new Vector3(center.x + side * halfWidth, center.y + 1f, center.z);
            if (box)
            {
                at = shipT.InverseTransformPoint(box.transform.TransformPoint(at));
            }

            string name = side < 0f ? "port" : "starboard";
            GameObject gun = Child(root.transform, "cannon_" + name, at, Quaternion.Euler(0f, 90f * side, 0f));
            Child(gun.transform, "muzzle", Vector3.forward * 0.8f, Quaternion.identity);
            CannonFireInteract interact = gun.AddComponent<CannonFireInteract>();
            interact.Root = root;
            interact.CannonName = name;
            root.Limits.Add(new AimLimits { CannonName = name, YawMin = -45f, YawMax = 45f, PitchMin = -5f, PitchMax = 20f });
        }
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPosition, Quaternion localRotation)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.transform.localRotation = localRotation;
        return go;
    }
}

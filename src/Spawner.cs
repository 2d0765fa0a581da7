using UnityEngine;

namespace Mivovia;

internal static class Spawner
{
    // Runs where the helper is made (the server for the horn, the grave's owner for a revive).
    // Everything the helper is goes onto its ZDO before anyone else sees it, so every peer that
    // loads it reads the same name, look, owner and bag.
    public static GameObject SpawnHelper(HelperRecord rec, Vector3 pos, Quaternion rot, long playerId, long ownerPeer)
    {
        // The prefab is missing only when building it failed at scene start, which was logged.
        if (!Prefabs.Helper) return null;
        GameObject go = Object.Instantiate(Prefabs.Helper, pos, rot);
        ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        rec.ToZdo(zdo);
        // A new or revived helper always starts by following whoever called it up.
        zdo.Set(Keys.Mode, (int)Mode.Follow);
        zdo.Set(Keys.FollowId, playerId);
        zdo.Set(Keys.Anchor, pos);
        // The peer of the player it follows simulates it, so it keeps up without network lag.
        zdo.SetOwner(ownerPeer);
        return go;
    }
}

// Stand-in for the game's ZDOMan: every ZDO this peer knows, by id; makes, finds, destroys, saves and loads them.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    // Made by ZNet.Awake with this peer's uid.
    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance.m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefab, position, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    // Under an id another process gave it (the server's mirror of a joined player's character), owned by that process.
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefab)
    {
        var zdo = new ZDO(uid, prefab, position, uid.UserID);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.Invalidate();
        m_objectsByID.Remove(zdo.m_uid);
    }

    public void ForceSendZDO(long peer, ZDOID id)
    {
        // Nothing to push: ZDOs are not synced between peers here (only routed RPCs cross), and this peer already has it.
    }

    // The world save: persistent ZDOs only, so passing objects (players, effects) do not come back.
    public void Save(ZPackage package)
    {
        var saved = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.m_persistent) saved.Add(zdo);
        }
        package.Write(saved.Count);
        foreach (ZDO zdo in saved) zdo.Save(package);
    }

    // Loaded ZDOs get their objects from ZNetScene.CreateObject.
    public List<ZDO> Load(ZPackage package)
    {
        var loaded = new List<ZDO>();
        for (int n = package.ReadInt(); n > 0; n--)
        {
            ZDO zdo = ZDO.Load(package, m_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
            loaded.Add(zdo);
            // A world saved under this same uid must not have its ids handed out again.
            if (zdo.m_uid.UserID == m_sessionID && zdo.m_uid.ID >= m_nextUid) m_nextUid = zdo.m_uid.ID + 1;
        }
        return loaded;
    }
}

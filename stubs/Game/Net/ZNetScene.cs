// Stand-in for the game's ZNetScene: the networked prefabs by name hash, and the live instance of each ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // Filled by the content before this component wakes.
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view ? view.gameObject : null;
    }

    // The object for a ZDO that exists without one (a loaded world): its view takes that ZDO in Awake.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.s_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        return go;
    }

    // Removes a networked object for good: its ZDO goes with it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
    }
}

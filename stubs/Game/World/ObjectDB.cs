// Stand-in for the game's ObjectDB: every item prefab and recipe, items also by name hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A client's database is a copy of another's, with lists of its own.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (GameObject go in m_items)
        {
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            if (drop && drop.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith)) list.Add(drop);
        }
        return list;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        }
        return null;
    }
}

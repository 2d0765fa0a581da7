// Stand-in for the game's Inventory: a width x height grid of item stacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds item stacks in a list, each with a grid position, in a grid of width × height slots, and
/// keeps a cached total weight. AddItem first tops up stacks that share the item's name and quality
/// and whose maximum stack size is over 1. It then places what is left in empty slots, scanning
/// from row 0 when TopFirst is true and otherwise from row 1. Each successful change ends in
/// Changed, which recounts the weight, sorts the list row by row and invokes m_onChanged. Save and
/// Load write and read the same fields in the same order, and Load rebuilds each item from the
/// ObjectDB prefab with the saved name.
/// </summary>
public class Inventory
{
    private const int Version = 1;

    private string m_name;
    private int m_width;
    private int m_height;
    private float m_totalWeight;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool HaveItem(string name) => CountItems(name) > 0;

    public ItemDrop.ItemData GetItem(string name)
    {
        return m_inventory.Find(i => i.m_shared.m_name == name);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) n += item.m_stack;
        }
        return n;
    }

    // Stacks merge by item name and quality, never past the item's stack size.
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (Stacks(other, item)) room += Mathf.Max(0, max - other.m_stack);
        }
        return room >= stack;
    }

    // Whether new stacks of this item fill the grid from the top row: the top row is kept for
    // things that are equipped, so materials start one row lower.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public bool TopFirst(ItemDrop.ItemData item)
    {
        return item.IsEquipable();
    }

    private bool FindEmptySlot(bool topFirst, out Vector2i slot)
    {
        int first = topFirst || m_height == 1 ? 0 : 1;
        for (int i = 0; i < m_height; i++)
        {
            int y = (first + i) % m_height;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) != null) continue;
                slot = new Vector2i(x, y);
                return true;
            }
        }
        slot = default;
        return false;
    }

    // The item object itself goes into the grid (split into more stacks when it is too big),
    // after topping up stacks of the same item.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left == 0) break;
            if (!Stacks(other, item)) continue;
            int n = Mathf.Min(left, max - other.m_stack);
            if (n <= 0) continue;
            other.m_stack += n;
            left -= n;
        }
        bool top = TopFirst(item);
        while (left > max)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            FindEmptySlot(top, out part.m_gridPos);
            m_inventory.Add(part);
            left -= max;
        }
        if (left > 0)
        {
            item.m_stack = left;
            FindEmptySlot(top, out item.m_gridPos);
            m_inventory.Add(item);
        }
        Changed(false, false);
        return true;
    }

    // Adds a fresh stack of the prefab's item (what crafting, picking and the host's "give" make).
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    // Takes from the smallest stacks first, so full stacks stay whole.
    public void RemoveItem(string name, int amount)
    {
        var stacks = m_inventory.FindAll(i => i.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in stacks)
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item) || !fromInventory.ContainsItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(false, false);
    }

    // Recounts the weight; unless keepOrder, puts the list in grid order (row by row); unless
    // silent, tells the listeners.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void Changed(bool keepOrder, bool silent)
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
        if (!keepOrder)
        {
            m_inventory.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
                ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        }
        if (!silent) m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    // Items whose prefab is unknown to the ObjectDB are dropped from the load.
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++) custom[pkg.ReadString()] = pkg.ReadString();

            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed(false, false);
    }
}

// A grid position in an inventory.
[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

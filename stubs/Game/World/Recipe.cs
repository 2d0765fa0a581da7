// Stand-in for the game's Recipe: an item made from resources, maybe at a station.
using System;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();

    // Why crafting here is refused, as a message token; null when it can be crafted.
    public string CheckCraft(Inventory inventory, Vector3 point)
    {
        if (!m_enabled || !m_item) return "$msg_cantcraft";
        if (m_craftingStation)
        {
            CraftingStation station = CraftingStation.HaveBuildStationInRange(m_craftingStation.m_name, point);
            if (!station || station.GetLevel() < m_minStationLevel) return "$msg_missingstation";
        }
        foreach (Piece.Requirement req in m_resources)
        {
            if (req.m_resItem && inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
                return "$msg_missingrequirement";
        }
        if (!inventory.CanAddItem(m_item.m_itemData, m_amount)) return "$inventory_full";
        return null;
    }

    // Takes the resources and adds the made item; false when CheckCraft refuses.
    public bool Craft(Inventory inventory, Vector3 point)
    {
        if (CheckCraft(inventory, point) != null) return false;
        foreach (Piece.Requirement req in m_resources)
        {
            if (req.m_resItem) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
        return inventory.AddItem(m_item.gameObject, m_amount);
    }
}

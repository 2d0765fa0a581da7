// Stand-in for the game's TombStone: the grave a dead player leaves, holding their items.
using UnityEngine;

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";

    private static readonly int s_ownerName = "ownerName".GetStableHashCode();
    private static readonly int s_owner = "owner".GetStableHashCode();

    private ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    // An emptied grave goes away.
    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && m_container.GetInventory().NrOfItems() == 0 && GetOwner() != 0L)
            m_nview.Destroy();
    }

    public void Setup(string ownerName, long ownerId)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_ownerName, ownerName);
        zdo.Set(s_owner, ownerId);
    }

    public long GetOwner() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_owner) : 0L;
    public string GetOwnerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString(s_ownerName, "") : "";

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_text + " " + GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => GetOwnerName();

    // The owner takes back everything that fits; anyone else looks inside.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = user as Player;
        if (player && player.GetPlayerID() == GetOwner())
        {
            Inventory from = m_container.GetInventory();
            Inventory to = user.GetInventory();
            foreach (ItemDrop.ItemData item in new System.Collections.Generic.List<ItemDrop.ItemData>(from.GetAllItems()))
                to.MoveItemToThis(from, item);
            return true;
        }
        return m_container.Interact(user, false, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Stand-in for the game's Container: a chest whose inventory is kept in its root view's ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chest";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    // Loot a dungeon chest is filled with the first time its owner wakes it.
    public DropTable m_defaultItems = new DropTable();
    // The view whose ZDO holds the items, when it is not on this object (a bag on a character).
    public ZNetView m_rootObjectOverride;

    private static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (!m_nview || !m_nview.IsValid()) return;

        Load();
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && !zdo.GetBool(s_addedDefaultItems))
        {
            zdo.Set(s_addedDefaultItems, true);
            foreach (var drop in m_defaultItems.GetDropList())
                m_inventory.AddItem(drop.Key, drop.Value);
        }
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsInUse() => m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    // Built by a player, as opposed to one that came with the world (a dungeon chest).
    public bool IsPlacedByPlayer() => m_piece && m_piece.IsPlacedByPlayer();

    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    // Reads the items back from the ZDO; true when a stored inventory was loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public bool Load()
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null) return false;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(data));
        }
        finally
        {
            m_loading = false;
        }
        return true;
    }

    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    // Only the local player opens a chest; one that is open elsewhere stays shut.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || !player || player != Player.m_localPlayer) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (IsInUse())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        m_nview.ClaimOwnership();
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }
}

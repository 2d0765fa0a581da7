// Stand-in for the game's InventoryGui: the inventory screen, with the container opened beside the player's bag.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    // The player's grid on the left, the container's on the right, one square slot per grid cell (GUI pixels).
    private const float Slot = 60f, Top = 80f, PlayerLeft = 100f, ContainerLeft = 700f;

    public static InventoryGui instance;

    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    // A null container shows only the player's own bag.
    public void Show(Container container)
    {
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_visible = true;
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    // Host: what the screen shows beside the player's bag.
    public Container GetCurrentContainer() => m_currentContainer;

    private void Update()
    {
        if (!m_visible)
        {
            // The inventory key opens the player's own bag, unless a text box or the pause menu has the keyboard.
            if (ZInput.GetKeyDown(KeyCode.Tab) && Player.m_localPlayer && !TextInput.IsVisible() && !Menu.IsVisible()) Show(null);
            return;
        }
        // A container destroyed while open (its owner died, a chest broke) takes the screen with it.
        if (!ReferenceEquals(m_currentContainer, null) && !m_currentContainer) Hide();
        else if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab) || !Player.m_localPlayer) Hide();
        else if (ZInput.GetMouseButtonDown(0) && m_currentContainer) QuickMove();
    }

    // A click on a stack moves it whole into the other grid, where it goes as any item added there would.
    private void QuickMove()
    {
        Player player = Player.m_localPlayer;
        Vector3 m = Input.mousePosition;
        var pointer = new Vector2(m.x, Screen.height - m.y);
        Inventory mine = player.GetInventory(), theirs = m_currentContainer.GetInventory();
        ItemDrop.ItemData item = At(mine, PlayerLeft, pointer);
        Inventory from = mine, to = theirs;
        if (item == null)
        {
            item = At(theirs, ContainerLeft, pointer);
            from = theirs;
            to = mine;
        }
        if (item == null || !to.CanAddItem(item)) return;
        // What the player wears comes off before it leaves the player's bag.
        if (from == mine && player.IsItemEquiped(item)) player.UnequipItem(item);
        to.MoveItemToThis(from, item);
    }

    private static Rect SlotRect(float left, Vector2i pos) => new Rect(left + pos.x * Slot, Top + pos.y * Slot, Slot - 4f, Slot - 4f);

    private static ItemDrop.ItemData At(Inventory inventory, float left, Vector2 pointer) =>
        inventory.GetAllItems().Find(i => SlotRect(left, i.m_gridPos).Contains(pointer));

    // Each grid's name over it and every stack in its slot, with the game's mark on what is worn.
    private void OnGUI()
    {
        if (!m_visible || !Player.m_localPlayer) return;
        Draw(Player.m_localPlayer.GetInventory(), PlayerLeft);
        if (m_currentContainer) Draw(m_currentContainer.GetInventory(), ContainerLeft);
    }

    private static void Draw(Inventory inventory, float left)
    {
        GUI.Label(new Rect(left, Top - 40f, inventory.GetWidth() * Slot, 32f), Localization.instance.Localize(inventory.GetName()));
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            string text = Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
            GUI.Box(SlotRect(left, item.m_gridPos), item.m_equipped ? text + " (equipped)" : text);
        }
    }
}

// Stand-in for the game's InventoryGui: the inventory screen, with the container opened beside the player's bag.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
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
        if (!m_visible) return;
        // A container destroyed while open (its owner died, a chest broke) takes the screen with it.
        if (!ReferenceEquals(m_currentContainer, null) && !m_currentContainer) Hide();
        else if (ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }
}

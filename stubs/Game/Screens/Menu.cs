// Stand-in for the game's Menu: the pause menu, open or shut.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    // Host: opens the menu (the game does it on Escape when nothing else is open).
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;

    private void Update()
    {
        if (m_visible && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }
}
